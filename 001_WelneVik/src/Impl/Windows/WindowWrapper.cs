using System;
using System.Windows.Forms;

namespace WelneVik.Impl.Windows
{
    /// <summary>
    /// Lets a native window handle, such as Outlook's window, own a WinForms dialog.
    /// </summary>
    public class WindowWrapper : IWin32Window
    {
        private readonly IntPtr _hwnd;

        public WindowWrapper(IntPtr handle)
        {
            _hwnd = handle;
        }

        public IntPtr Handle
        {
            get { return _hwnd; }
        }
    }
}
