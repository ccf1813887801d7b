/*
 * Closes windows by title through Xlib P/Invoke. It opens the default display, walks the direct
 * children of the root window, reads each one's name with XFetchName, and sends each match a
 * WM_PROTOCOLS client message carrying WM_DELETE_WINDOW. Only direct children of the root are
 * checked, so a window that the window manager has reparented into a frame is not found there. The
 * display is closed in finally even when a call throws.
 */
using System;
using System.Runtime.InteropServices;

namespace InspectorHostTests
{
    /// <summary>
    /// Asks the host's top-level X11 window to close, as a window manager does when the user
    /// clicks its close button (WM_DELETE_WINDOW).
    /// </summary>
    internal static class X11WindowCloser
    {
        private const string X11 = "libX11.so.6";
        /// <summary>
        /// The X11 event type code for ClientMessage.
        /// </summary>
        private const int ClientMessageType = 33;

        /// <summary>
        /// The fields follow XClientMessageEvent on a 64-bit system, where C long and pointers
        /// match IntPtr, and Size 192 pads the struct to the full XEvent union of 24 longs.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 192)]
        private struct ClientMessageEvent
        {
            public int Type;
            public IntPtr Serial;
            public int SendEvent;
            public IntPtr Display;
            public IntPtr Window;
            public IntPtr MessageType;
            public int Format;
            public IntPtr Data0;
            public IntPtr Data1;
        }

        /// <summary>
        /// Passing IntPtr.Zero as the name makes Xlib use the DISPLAY environment variable.
        /// </summary>
        [DllImport(X11)] private static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport(X11)] private static extern int XCloseDisplay(IntPtr display);
        [DllImport(X11)] private static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport(X11)] private static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
        [DllImport(X11)] private static extern int XFetchName(IntPtr display, IntPtr window, out IntPtr name);
        [DllImport(X11)] private static extern int XFree(IntPtr data);
        /// <summary>
        /// With onlyIfExists false, the atom is created if the server does not have it yet.
        /// </summary>
        [DllImport(X11)] private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [DllImport(X11)] private static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, ref ClientMessageEvent message);
        [DllImport(X11)] private static extern int XFlush(IntPtr display);

        /// <summary>
        /// Returns how many top-level windows whose title starts with the prefix were asked to close.
        /// </summary>
        public static int Close(string titlePrefix)
        {
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            int closed = 0;
            try
            {
                // children is an Xlib-owned array of count window IDs, freed with XFree after the
                // loop.
                XQueryTree(display, XDefaultRootWindow(display), out _, out _, out IntPtr children, out int count);
                for (int i = 0; i < count; i++)
                {
                    // Each window ID is pointer-sized, so entry i sits at offset i * IntPtr.Size.
                    IntPtr window = Marshal.ReadIntPtr(children, i * IntPtr.Size);
                    // A zero return or a null name means the window has no title, and it is
                    // skipped.
                    if (XFetchName(display, window, out IntPtr name) == 0 || name == IntPtr.Zero)
                    {
                        continue;
                    }
                    // The name is copied into a managed string before XFree, and then compared
                    // ordinally as a prefix.
                    bool matches = Marshal.PtrToStringAnsi(name).StartsWith(titlePrefix, StringComparison.Ordinal);
                    XFree(name);
                    if (matches)
                    {
                        // Format 32 makes the receiver read the data as longs, with Data0 holding
                        // the WM_DELETE_WINDOW atom; Serial, SendEvent and Display are left at
                        // zero.
                        var message = new ClientMessageEvent
                        {
                            Type = ClientMessageType,
                            Window = window,
                            MessageType = XInternAtom(display, "WM_PROTOCOLS", false),
                            Format = 32,
                            Data0 = XInternAtom(display, "WM_DELETE_WINDOW", false)
                        };
                        // With propagate false and an empty event mask, Xlib delivers the event to
                        // the client that created the window.
                        XSendEvent(display, window, false, IntPtr.Zero, ref message);
                        closed++;
                    }
                }
                XFree(children);
                // Pushes the queued requests to the server before the display is closed.
                XFlush(display);
            }
            finally
            {
                XCloseDisplay(display);
            }
            return closed;
        }
    }
}
