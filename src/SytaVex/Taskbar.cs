using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using System.Windows.Forms.VisualStyles;

namespace SytaVex {

public sealed class Taskbar {
    /// <summary>
    /// The taskbar's class name.
    /// </summary>
    const string ClassName = "Shell_TrayWnd";

    /// <summary>
    /// Gets the bounds of the taskbar.
    /// </summary>
    public Rectangle Bounds {
        get;
        private set;
    }
    /// <summary>
    /// Gets the position of the taskbar.
    /// </summary>
    public TaskbarPosition Position {
        get;
        private set;
    }
    /// <summary>
    /// Gets the location of the taskbar.
    /// </summary>
    public Point Location {
        get { return Bounds.Location; }
    }
    /// <summary>
    /// Gets the size of the taskbar.
    /// </summary>
    public Size Size {
        get { return Bounds.Size; }
    }
    /// <summary>
    /// Gets whether the taskbar is always on top of other windows.
    /// </summary>
    public bool AlwaysOnTop {
        get;
        private set;
    }
    /// <summary>
    /// Gets whether the taskbar auto hides.
    /// </summary>
    public bool AutoHide {
        get;
        private set;
    }

    public Taskbar() {
        IntPtr taskbarHandle = User32.FindWindow(ClassName, null);

        APPBARDATA data = new APPBARDATA();
        data.cbSize = (uint)Marshal.SizeOf(typeof(APPBARDATA));
        data.hWnd = taskbarHandle;
        IntPtr result = Shell32.SHAppBarMessage(ABM.GetTaskbarPos, ref data);
        // Couldn't find the taskbar
        if (result == IntPtr.Zero) {
            Position = TaskbarPosition.Bottom;
            return;
        }
        Position = (TaskbarPosition)data.uEdge;
        Bounds = Rectangle.FromLTRB(data.rc.left, data.rc.top, data.rc.right, data.rc.bottom);

        data.cbSize = (uint)Marshal.SizeOf(typeof(APPBARDATA));
        result = Shell32.SHAppBarMessage(ABM.GetState, ref data);
        int state = result.ToInt32();
        AlwaysOnTop = (state & 0x00000002) == 0x00000002;
        AutoHide = (state & 0x00000001) == 0x00000001;
    }
}
}
