/*
 * Closes unwanted system popups by polling top-level windows once a second with a
 * System.Timers.Timer and sending WM_CLOSE to the first match. One mode walks a fixed list of
 * titles and window-class checks, with different lists for Windows XP and later systems. The other
 * mode closes windows with one caller-given title and stops itself once none is found. Both modes
 * share mWindowCheckTimer, so whichever start call runs first decides which handler is attached.
 * An optional second timer ends the general mode after a set number of milliseconds. Every failure
 * is logged to the PasswordPrompt log and swallowed, so a failed tick does not stop later ticks.
 */
using System;
using System.Threading;
using System.Windows.Threading;
using System.Windows;
using System.Timers;
using System.Text;
using BackupUtilities;

public class CloseAutoPlay
{
    /// <summary>
    /// The one polling timer for both modes; null means no polling is running. The start methods
    /// create it only while it is null, and the stop paths set it back to null.
    /// </summary>
    private static System.Timers.Timer mWindowCheckTimer;
    /// <summary>
    /// One-shot-by-code timer that ends the general polling mode; it stops and clears itself on its
    /// first tick.
    /// </summary>
    private static System.Timers.Timer mIntervalTimer;
    /// <summary>
    /// Exact window title matched by CloseSinglePopupWindow; it is read on every tick.
    /// </summary>
    private static String mSingleWindowToClose = String.Empty;

    /// <summary>
    /// Starts the general mode, then schedules it to stop after interval milliseconds.
    /// </summary>
    public static void StartClosePopupThread(int interval)
    {
        try
        {
            StartClosePopupThread();

            // If an interval timer already exists, the earlier deadline stands and the new
            // interval is ignored.
            if (mIntervalTimer == null)
            {
                mIntervalTimer = new System.Timers.Timer(interval);
                mIntervalTimer.Elapsed += new System.Timers.ElapsedEventHandler(CloseAutoPlay.ClosePopupThreadAfterInterval);
                mIntervalTimer.Enabled = true;
            }
        }
        catch (Exception ex)
        {
            new Logging(Logging.LogFile.PasswordPrompt).LogError("StartClosePopupThread (interval): Exception error=" + ex.Message);
        }
    }

    public static void StartClosePopupThread()
    {
        try
        {
            // Repeated calls while polling runs add no second timer or handler. If the
            // single-window mode started first, its handler stays attached.
            if (mWindowCheckTimer == null)
            {
                // AutoReset is left at its default of true, so Elapsed fires every 1000 ms on a
                // thread-pool thread until Stop is called.
                mWindowCheckTimer = new System.Timers.Timer(1000);
                mWindowCheckTimer.Elapsed += new System.Timers.ElapsedEventHandler(CloseAutoPlay.ClosePopups);
                mWindowCheckTimer.Enabled = true;
                if (Logging.IsDetailedLogging)
                {
                    new Logging(Logging.LogFile.PasswordPrompt).LogText("StartClosePopupThread: Auto-close popups STARTED!");
                }
            }
        }
        catch (Exception ex)
        {
            new Logging(Logging.LogFile.PasswordPrompt).LogError("StartClosePopupThread: Exception error=" + ex.Message);
        }
    }

    public static void StartCloseSinglePopupThread(String window)
    {
        // The title is stored even when a timer already exists, so a running single-window poll
        // picks up the new title on its next tick.
        mSingleWindowToClose = window;
        try
        {
            if (mWindowCheckTimer == null)
            {
                mWindowCheckTimer = new System.Timers.Timer(1000);
                mWindowCheckTimer.Elapsed += new System.Timers.ElapsedEventHandler(CloseAutoPlay.CloseSinglePopupWindow);
                mWindowCheckTimer.Enabled = true;
                if (Logging.IsDetailedLogging)
                {
                    new Logging(Logging.LogFile.PasswordPrompt).LogText("StartCloseSinglePopupThread: Auto-close popups STARTED!");
                }
            }
        }
        catch (Exception ex)
        {
            new Logging(Logging.LogFile.PasswordPrompt).LogError("StartCloseSinglePopupThread: Exception error=" + ex.Message);
        }
    }

    /// <summary>
    /// Fires once, interval ms after StartClosePopupThread(int). It stops the polling and then
    /// clears itself so that a later call can schedule a new deadline.
    /// </summary>
    private static void ClosePopupThreadAfterInterval(Object source, ElapsedEventArgs e)
    {
        try
        {
            // Polling is stopped first, so the general mode ends even if clearing the interval
            // timer fails.
            StopClosePopupThread();

            if (mIntervalTimer != null)
            {
                mIntervalTimer.Stop();
                mIntervalTimer = null;
            }
        }
        catch (Exception ex)
        {
            new Logging(Logging.LogFile.PasswordPrompt).LogError("ClosePopupThreadAfterInterval: Exception error=" + ex.Message);
        }
    }

    public static void StopClosePopupThread()
    {
        try
        {
            if (mWindowCheckTimer != null)
            {
                mWindowCheckTimer.Stop();
                // Setting the field to null is what lets a later start call create a fresh timer.
                mWindowCheckTimer = null;
                if (Logging.IsDetailedLogging)
                {
                    new Logging(Logging.LogFile.PasswordPrompt).LogText("StopClosePopupThread: Auto-close popups STOPPED!");
                }
            }
        }
        catch (Exception ex)
        {
            new Logging(Logging.LogFile.PasswordPrompt).LogError("StopClosePopupThread: Exception error=" + ex.Message);
        }
    }

    /// <summary>
    /// The timer handler for the general mode. Invoke blocks this thread-pool thread until
    /// ClosePopupWindows has run on the WPF dispatcher thread. It needs Application.Current; any
    /// exception is logged.
    /// </summary>
    public static void ClosePopups(Object source, ElapsedEventArgs e)
    {
        try
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                new ThreadStart(delegate
                {
                    CloseAutoPlay.ClosePopupWindows(source, e);
                    return;
                }));
        }
        catch (Exception ex)
        {
            new Logging(Logging.LogFile.PasswordPrompt).LogError("ClosePopups: Exception error=" + ex.Message);
        }
    }

    /// <summary>
    /// Closes at most one window per call: the title checks run in order and stop at the first hit.
    /// A popup left open is caught on a later tick.
    /// </summary>
    public static void ClosePopupWindows(Object source, System.Timers.ElapsedEventArgs e)
    {
        try
        {
            // Win XP - 32/64 same
            if (OSVersionInfo.IsWinXp32or64)
            {
                IntPtr hWnd = IntPtr.Zero;

                // FindWindow matches the whole title exactly, so a window whose title only
                // contains one of these strings is not found here.
                hWnd = NativeMethods.FindWindow(IntPtr.Zero, "Autoplay");   // English
                if (hWnd == IntPtr.Zero) hWnd = NativeMethods.FindWindow(IntPtr.Zero, "自動再生");     // Japanese
                if (hWnd == IntPtr.Zero) hWnd = NativeMethods.FindWindow(IntPtr.Zero, "Mixed Content");  // English
                if (hWnd == IntPtr.Zero) hWnd = NativeMethods.FindWindow(IntPtr.Zero, "混在したコンテンツ");  // Japanese
                if (hWnd == IntPtr.Zero) hWnd = NativeMethods.FindWindow(IntPtr.Zero, "Microsoft Windows");  // For Format of disk - English
                if (hWnd == IntPtr.Zero) hWnd = NativeMethods.FindWindow(IntPtr.Zero, "Recycle Bin");  // Empty Recycle Bin - English

                // On XP a match is minimized first and then closed. SendMessage waits until the
                // window has handled WM_CLOSE.
                if (hWnd != IntPtr.Zero)
                {
                    NativeMethods.ShowWindow(hWnd, NativeMethods.ShowWindowCommand.SW_MINIMIZE);
                    NativeMethods.SendMessage(hWnd, NativeMethods.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                }
                else
                {
                    // This is used only when no title matched, and only the first window of this
                    // class is checked.
                    hWnd = NativeMethods.FindWindowByClass("#32770", null);
                    if (hWnd != IntPtr.Zero)
                    {
                        // GetWindowText copies at most 299 characters plus the terminator, so
                        // longer titles are cut before the Contains checks.
                        StringBuilder title = new StringBuilder(300);
                        NativeMethods.GetWindowText(hWnd, title, 300);
                        // Closes titles holding a drive-style ":)" (for example "Data (E:)")
                        // unless they also contain "Format".
                        if (title.ToString().Contains(":)") && !title.ToString().Contains("Format"))
                        {
                            NativeMethods.ShowWindow(hWnd, NativeMethods.ShowWindowCommand.SW_MINIMIZE);
                            NativeMethods.SendMessage(hWnd, NativeMethods.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                        }
                    }
                }
            }
            else
            {
                IntPtr hWnd = IntPtr.Zero;

                // Later systems use "AutoPlay" with a capital P and check more titles than XP.
                hWnd = NativeMethods.FindWindow(IntPtr.Zero, "AutoPlay");   // English
                if (hWnd == IntPtr.Zero) hWnd = NativeMethods.FindWindow(IntPtr.Zero, "自動再生");     // Japanese
                if (hWnd == IntPtr.Zero) hWnd = NativeMethods.FindWindow(IntPtr.Zero, "混在したコンテンツ");  // Japanese
                if (hWnd == IntPtr.Zero) hWnd = NativeMethods.FindWindow(IntPtr.Zero, "Microsoft Windows");  // For Format of disk - English
                if (hWnd == IntPtr.Zero) hWnd = NativeMethods.FindWindow(IntPtr.Zero, "Recycle Bin");  // Empty Recycle Bin - English
                if (hWnd == IntPtr.Zero) hWnd = NativeMethods.FindWindow(IntPtr.Zero, "Location is not available");  // Empty Recycle Bin - English
                if (hWnd == IntPtr.Zero) hWnd = NativeMethods.FindWindow(IntPtr.Zero, "場所が利用できません");  // Empty Recycle Bin - Japanese

                if (hWnd == IntPtr.Zero)
                {
                    // Only the first Explorer window found is examined. A title that doesn't match
                    // is left open and goes on to the BitLocker check below.
                    hWnd = NativeMethods.FindWindowByClass("CabinetWClass", null);
                    if (hWnd != IntPtr.Zero)
                    {
                        StringBuilder title = new StringBuilder(300);
                        NativeMethods.GetWindowText(hWnd, title, 300);
                        // Closes drive windows, either labelled "Data (E:)" or showing a bare root
                        // such as "E:\", plus "Location is not available" windows. Any other
                        // Explorer window is kept by clearing hWnd.
                        if (title.ToString().Contains(":)") || title.ToString().EndsWith(":\\") || title.ToString().Contains("Location is not available"))
                        {
                            // Drive window, format or empty recycle bin popup - needs to be closed
                        }
                        else
                        {
                            hWnd = IntPtr.Zero;  // Don't close it...
                        }
                    }
                }

                if (hWnd != IntPtr.Zero)
                {
                    new Logging(Logging.LogFile.PasswordPrompt).LogText("ClosePopupWindows: Found Window to Close");
                    // Here the window is hidden rather than minimized before WM_CLOSE, so it
                    // disappears at once.
                    NativeMethods.ShowWindow(hWnd, NativeMethods.ShowWindowCommand.SW_HIDE);
                    NativeMethods.SendMessage(hWnd, NativeMethods.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                }
                else
                {
                    // BitLocker drive window popup
                    if (OSVersionInfo.IsWin7)  // 32/64
                    {
                        // This runs only on Windows 7, and only when nothing above was closed in
                        // this tick.
                        hWnd = NativeMethods.FindWindowByClass("CabinetWClass", null);
                        if (hWnd != IntPtr.Zero)
                        {
                            StringBuilder title = new StringBuilder(300);
                            NativeMethods.GetWindowText(hWnd, title, 300);
                            // Matches a substring, so any title containing this text is closed.
                            if (title.ToString().Contains("BitLocker Drive Encryption"))
                            {
                                new Logging(Logging.LogFile.PasswordPrompt).LogText("ClosePopupWindows: Found Window to Close");
                                NativeMethods.ShowWindow(hWnd, NativeMethods.ShowWindowCommand.SW_HIDE);
                                NativeMethods.SendMessage(hWnd, NativeMethods.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                            }
                        }
                    }
                }

            }
        }
        catch (Exception ex)
        {
            new Logging(Logging.LogFile.PasswordPrompt).LogError("ClosePopupWindows: Exception error=" + ex.Message);
        }
    }

    /// <summary>
    /// The timer handler for the single-window mode. It runs on the thread-pool thread, not the
    /// dispatcher. Each tick closes one matching window and returns, keeping the timer alive. For
    /// example, tick 1 finds the window and closes it; tick 2 finds nothing and stops polling.
    /// </summary>
    public static void CloseSinglePopupWindow(Object source, System.Timers.ElapsedEventArgs e)
    {
        try
        {
            IntPtr hWnd = IntPtr.Zero;

            // An exact title match on mSingleWindowToClose; this is the first choice.
            hWnd = NativeMethods.FindWindow(IntPtr.Zero, CloseAutoPlay.mSingleWindowToClose);

            // The drive-window check from ClosePopupWindows also runs in this mode.
            if (hWnd == IntPtr.Zero)
            {
                hWnd = NativeMethods.FindWindowByClass("CabinetWClass", null);
                if (hWnd != IntPtr.Zero)
                {
                    StringBuilder title = new StringBuilder(300);
                    NativeMethods.GetWindowText(hWnd, title, 300);
                    if (title.ToString().Contains(":)") || title.ToString().EndsWith(":\\") || title.ToString().Contains("Location is not available"))
                    {
                        // Drive window, format or empty recycle bin popup - needs to be closed
                    }
                    else
                    {
                        hWnd = IntPtr.Zero;  // Don't close it...
                    }
                }
            }

            if (hWnd != IntPtr.Zero)
            {
                 new Logging(Logging.LogFile.PasswordPrompt).LogText("CloseSinglePopupWindow: Found Window to Close");
                NativeMethods.ShowWindow(hWnd, NativeMethods.ShowWindowCommand.SW_HIDE);
                NativeMethods.SendMessage(hWnd, NativeMethods.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                // Returning here skips the stop block below, so polling goes on while matching
                // windows keep appearing.
                return;
            }
        }
        catch (Exception ex)
        {
            new Logging(Logging.LogFile.PasswordPrompt).LogError("CloseSinglePopupWindow: Exception error=" + ex.Message);
        }

        // Reached when no window matched or when the lookup threw. Either way the single-window
        // mode ends itself.
        try
        {
            if (mWindowCheckTimer != null)
            {
                mWindowCheckTimer.Stop();
                mWindowCheckTimer = null;
                if (Logging.IsDetailedLogging)
                {
                    new Logging(Logging.LogFile.PasswordPrompt).LogText("CloseSinglePopupWindow: Auto-close popups STOPPED!");
                }
            }
        }
        catch (Exception ex)
        {
            new Logging(Logging.LogFile.PasswordPrompt).LogError("CloseSinglePopupWindow: Exception error=" + ex.Message);
        }
    }

}
