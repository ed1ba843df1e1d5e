// Stand-in for MetroFramework's MetroForm: a plain Form that keeps the styling it is given.
using System.Windows.Forms;

namespace MetroFramework.Forms
{
    public enum ShadowType
    {
        None,
        Flat,
        DropShadow,
        SystemShadow,
        AeroShadow
    }

    public class MetroForm : Form
    {
        public ShadowType ShadowType { get; set; }
        public bool Resizable { get; set; }
    }
}
