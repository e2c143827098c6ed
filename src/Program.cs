namespace Patcher;

internal static class Program
{
    /// <summary>
    /// The "Local\" prefix scopes the name to the current Windows session, so each signed-in user
    /// has their own single instance.
    /// </summary>
    private const string InstanceMutexName = "Local\\SeldatiaDesktopLauncher.SingleInstance";
    // A named event lets a second launch ask the running instance to show its window.
    private const string ShowWindowEventName = "Local\\SeldatiaDesktopLauncher.ShowWindow";

    // Best effort: where the other running copy was started from, shown in the
    // "already running" dialog.
    private static string? RunningInstancePath()
    {
        try
        {
            // Environment.ProcessPath can be null, which leaves the name empty and ends the search
            // with null.
            var name = System.IO.Path.GetFileNameWithoutExtension(Environment.ProcessPath);
            if (string.IsNullOrWhiteSpace(name))
                return null;
            var currentPid = Environment.ProcessId;
            var candidates = System.Diagnostics.Process.GetProcessesByName(name);
            foreach (var candidate in candidates)
            {
                // Every Process returned must be disposed, including our own and any that are
                // skipped.
                using (candidate)
                {
                    if (candidate.Id == currentPid)
                        continue;
                    try
                    {
                        // MainModule can throw for a process this one cannot inspect; that
                        // candidate is skipped and the next is tried.
                        var path = candidate.MainModule?.FileName;
                        // Returning leaves the rest of the array undisposed, so they go here.
                        foreach (var rest in candidates)
                            rest.Dispose();
                        return path;
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Patcher.Services.ErrorLogger.Log("Couldn't identify the running patcher instance.", ex);
        }
        return null;
    }

    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // The flag is matched case-insensitively, so "--Background" also starts the form
        // minimized.
        var startMinimized = args.Any(arg => string.Equals(arg, "--background", StringComparison.OrdinalIgnoreCase));
        // Requesting initial ownership and holding the mutex until Main returns is what marks this
        // copy as the only one; createdNew is false when another copy holds the name.
        using var mutex = new Mutex(true, InstanceMutexName, out var createdNew);
        if (!createdNew)
        {
            if (startMinimized)
            {
                // A background (startup) launch never shows a dialog.
                return;
            }
            // The dialog appears only when the running instance could not be signalled.
            if (SignalRunningInstance())
                return;

            var runningPath = RunningInstancePath();
            var location = string.IsNullOrWhiteSpace(runningPath) ? string.Empty : "\n\nAlready running from:\n" + runningPath;
            MessageBox.Show(
                "SeldaTia Patcher is already running, but its window could not be opened." + location +
                "\n\nUse the SeldaTia icon in the system tray (bottom-right, next to the clock) to open it, or right-click it and choose Exit before starting this one.",
                "SeldaTia Patcher",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        // This is created early so a second launch can find it; SignalRunningInstance keeps
        // retrying for up to 3 s in case it does not exist yet.
        using var showWindowEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowWindowEventName);
        var form = new MainForm(startMinimized);

        // This starts set if the handle already exists, because HandleCreated will not fire again.
        using var formReady = new ManualResetEventSlim(form.IsHandleCreated);
        void OnHandleCreated(object? _, EventArgs __) => formReady.Set();
        form.HandleCreated += OnHandleCreated;

        using var listenerCts = new CancellationTokenSource();
        // Waits for a second launch's signal and restores the window once it has a handle.
        var listener = new Thread(() =>
        {
            var waits = new[] { showWindowEvent, listenerCts.Token.WaitHandle };
            var formWaits = new[] { formReady.WaitHandle, listenerCts.Token.WaitHandle };
            while (true)
            {
                // Index 0 is the show-window event; any other index is cancellation.
                if (WaitHandle.WaitAny(waits) != 0)
                    return;
                // This blocks until the form has a handle, because BeginInvoke throws without one.
                if (WaitHandle.WaitAny(formWaits) != 0)
                    return;
                try
                {
                    if (!form.IsDisposed)
                        form.BeginInvoke((Action)form.RestoreFromTrayExternal);
                }
                catch (ObjectDisposedException)
                {
                    // The form is gone, so the listener stops.
                    break;
                }
                catch (InvalidOperationException) { break; }
            }
        })
        { IsBackground = true, Name = "SeldatiaPatcher.ShowWindowListener" };
        listener.Start();

        try
        {
            Application.Run(form);
        }
        finally
        {
            // Cancel wakes whichever WaitAny the listener is blocked on. The Join is bounded, and
            // the thread is a background thread, so exit is never held up.
            listenerCts.Cancel();
            _ = listener.Join(TimeSpan.FromSeconds(2));
        }
    }

    /// <summary>
    /// Asks the already-running instance to show its window. Returns false if its
    /// event could not be found or opened.
    /// </summary>
    private static bool SignalRunningInstance()
    {
        // A 3000 ms window with 50 ms sleeps allows about 60 attempts.
        var deadline = Environment.TickCount64 + 3000;
        do
        {
            try
            {
                if (EventWaitHandle.TryOpenExisting(ShowWindowEventName, out var showWindowEvent))
                {
                    using (showWindowEvent)
                        return showWindowEvent.Set();
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // Retrying won't grant access, so give up at once.
                Patcher.Services.ErrorLogger.Log("Couldn't signal the running patcher instance.", ex);
                return false;
            }
            // The running instance may not have created the event yet, so retry briefly.
            Thread.Sleep(50);
        } while (Environment.TickCount64 < deadline);

        Patcher.Services.ErrorLogger.Log("Couldn't find the running patcher's window activation event.", null);
        return false;
    }
}
