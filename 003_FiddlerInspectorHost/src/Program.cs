using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace Fiddler.InspectorHost;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Runs before any other code so later native loads use the restricted search path.
        NativeMethods.TryHardenDllSearchPath();

        var pipeName = ParsePipeNameArgument(args);
        if (string.IsNullOrEmpty(pipeName))
        {
            Console.Error.WriteLine("Fiddler.InspectorHost: missing required --pipe <name> argument.");
            // Exit code 2 marks a missing or empty pipe name; no window is created.
            Environment.Exit(2);
            return;
        }

        var isSimulation = false;

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        var window = new InspectorHostWindow();

        // Force the native HWND to exist on the UI thread now. BackendConnection.Start
        // immediately posts to this window with window.Invoke, so the handle must not
        // be created inside that cross-thread marshal.
        _ = window.Handle;

        var connection = new BackendConnection(pipeName, window, isSimulation);

        // An absent or non-numeric --parent-pid leaves no watchdog, so the window then closes only
        // by itself.
        var parentPid = ParseParentProcessIdArgument(args);
        if (parentPid is { } parent)
        {
            WatchParentProcess(parent, window);
        }

        CloseReason closeReason = CloseReason.None;
        // Recorded because only a user close is reported back; closes from Application.Exit or the
        // watchdog are not.
        window.FormClosed += (_, e) => closeReason = e.CloseReason;

        connection.Start();
        Application.Run(window);

        if (closeReason == CloseReason.UserClosing)
        {
            // Blocks on the UI thread after the message loop has ended, which is why a synchronous
            // wait is used here.
            connection.NotifyHostClosedAsync().GetAwaiter().GetResult();
        }
    }

    static string ParsePipeNameArgument(string[] args)
    {
        // Stops one short of the end so a trailing "--pipe" with no value yields null instead of
        // going out of range.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], "--pipe", StringComparison.OrdinalIgnoreCase))
            {
                return args[i + 1];
            }
        }

        return null;
    }

    static int? ParseParentProcessIdArgument(string[] args)
    {
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (!string.Equals(args[i], "--parent-pid", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A bad value does not end the search; a later valid --parent-pid pair is still used.
            if (!int.TryParse(args[i + 1], out var pid))
            {
                continue;
            }

            return pid;
        }

        return null;
    }

    // Last-resort cleanup: if the main application exits without closing this
    // window gracefully, close ourselves so we never outlive it.
    static void WatchParentProcess(int parentProcessId, Form ownerWindow)
    {
        var thread = new Thread(() =>
        {
            try
            {
                var parent = Process.GetProcessById(parentProcessId);
                parent.WaitForExit();
                // Mono's WaitForExit returns at once for a process that is not its child, so the
                // exit is also polled.
                while (!parent.HasExited)
                {
                    Thread.Sleep(500);
                }
            }
            catch
            {
                // Parent may have already exited or the pid could be invalid.
            }

            try
            {
                if (!ownerWindow.IsDisposed)
                {
                    // Exit is marshalled to the UI thread so the form closes through its own
                    // message loop.
                    ownerWindow.Invoke(new Action(Application.Exit));
                }
            }
            catch
            {
                // If the UI thread is gone/disconnected, exit hard as the last resort.
                Environment.Exit(0);
            }
        })
        {
            // A background thread does not keep the process alive after the window closes
            // normally.
            IsBackground = true,
            Name = "ParentWatchdog",
        };
        thread.Start();
    }
}
