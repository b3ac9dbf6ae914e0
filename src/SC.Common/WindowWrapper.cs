using System;
using System.Windows.Forms;

namespace SC.Common
{
    /// <summary>
    /// Wraps a native window handle so it can own message boxes and dialogs.
    /// </summary>
    public class WindowWrapper : IWin32Window
    {
        public WindowWrapper(IntPtr handle)
        {
            this.Handle = handle;
        }

        public IntPtr Handle { get; private set; }
    }
}
