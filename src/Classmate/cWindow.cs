using System;

namespace Classmate
{
    /// <summary>The base of all windows: it holds the window's native handle.</summary>
    public class cBaseWindow
    {
        protected IntPtr hWnd;

        /// <summary>The window's native handle, whatever the handle type asked for.</summary>
        public virtual IntPtr Handle(uint nHandleType)
        {
            return this.hWnd;
        }
    }

    /// <summary>A window around an existing native window handle.</summary>
    public class cWindow : cBaseWindow
    {
        public cWindow(IntPtr hWnd)
        {
            this.hWnd = hWnd;
        }
    }
}
