/*
 * Builds a fixed dialog of caption and value labels from a FileInfo for the given path: captions
 * at x 12, values at x 90, one row every 28 pixels. When the file does not exist, size and date
 * stay blank, while name and folder still come from the path.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Stronglib
{
    /// <summary>The properties of a file on a drive: its name, folder, size and last change.</summary>
    public class PropertiesDialog : Form
    {
        private Bridge.SytaVex _sytavex;

        public PropertiesDialog(string filename, Bridge.SytaVex sytavex)
        {
            _sytavex = sytavex;
            var file = new FileInfo(filename);
            Text = file.Name + " Properties";
            ClientSize = new Size(420, 140);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            var rows = new[] {
                new[] { "Name:", file.Name },
                new[] { "Folder:", file.DirectoryName },
                new[] { "Size:", file.Exists ? file.Length.ToString("N0") + " bytes" : "" },
                new[] { "Modified:", file.Exists ? file.LastWriteTime.ToString() : "" },
            };
            for (int i = 0; i < rows.Length; i++)
            {
                Controls.Add(new Label { Text = rows[i][0], Location = new Point(12, 14 + i * 28), AutoSize = true });
                // Each value label is named after its caption without the colon (Name, Folder,
                // Size, Modified), so callers can find it in Controls by that key.
                Controls.Add(new Label { Name = rows[i][0].TrimEnd(':'), Text = rows[i][1], Location = new Point(90, 14 + i * 28), Size = new Size(320, 20) });
            }
        }
    }
}
