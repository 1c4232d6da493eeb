using Microsoft.UI.Xaml;

namespace GarleTec;

public partial class App : Application
{
    /// <summary>
    /// Stays null in a second launch, which exits before creating a window.
    /// </summary>
    public static MainWindow? Main;

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern nint FindWindow(string? cls, string title);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool SetForegroundWindow(nint h);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool ShowWindow(nint h, int cmd);

    // Records the last thing that went wrong in our code where there is no
    // real terminal to read. Best effort: never throws.
    public static void Log(string what, Exception? e)
    {
        try
        {
            string d = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarleTec");
            System.IO.Directory.CreateDirectory(d);
            System.IO.File.AppendAllText(System.IO.Path.Combine(d, "crash.txt"),
                $"{DateTime.Now:u} {what}\n{e}\n\n");
        }
        catch { }
    }

    // Writes to trace.txt next to the exe (and to %LOCALAPPDATA%).
    // Best effort: must never throw.
    public static void Trace(string what)
    {
        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.CurrentManagedThreadId}] {what}\n";
        // Each folder gets its own try, so a failed write next to the exe still leaves the copy in
        // LocalAppData.
        foreach (string d in new[] {
            AppContext.BaseDirectory,
            System.IO.Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "GarleTec") })
        {
            try
            {
                System.IO.Directory.CreateDirectory(d);
                System.IO.File.AppendAllText(System.IO.Path.Combine(d, "trace.txt"), line);
            }
            catch { }
        }
    }

    /// <summary>
    /// Kept in a static field so the mutex lives for the whole run. If it were a local, it could be
    /// collected and released, and a later launch would no longer see this copy as open.
    /// </summary>
    static System.Threading.Mutex? one;

    public App()
    {
        // Without this an exception on a background thread ends the app silently,
        // with no crash.txt and nothing visible on screen.
        AppDomain.CurrentDomain.UnhandledException += (s, a) =>
        {
            Log("UnhandledException", a.ExceptionObject as Exception);
        };
        UnhandledException += (s, a) =>
        {
            Log("XAML UnhandledException: " + a.Message, a.Exception);
        };
        try
        {
            InitializeComponent();
            // Apply the saved theme right at startup.
            string theme = Store.LoadPrefs().theme;
            // Any other stored value keeps the system theme.
            if (theme == "light") RequestedTheme = ApplicationTheme.Light;
            else if (theme == "dark") RequestedTheme = ApplicationTheme.Dark;
        }
        catch (Exception e)
        {
            Log("App start", e);
            // Rethrown after logging so a failed start still ends the app.
            throw;
        }
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Local\ limits the name to the current user session, so another session can run its own
        // copy.
        one = new System.Threading.Mutex(true, @"Local\GarleTec.Windows", out bool first);
        if (!first)
        {
            Trace("already open - bringing it to the front");
            // Raise the window of the instance that is already running.
            nint h = FindWindow(null, "GarleTec");
            // This only finds the running copy if its window title is exactly GarleTec. The 9
            // restores a minimized window before it is raised.
            if (h != 0) { ShowWindow(h, 9); SetForegroundWindow(h); }
            Exit();
            return;
        }

        try
        {
            Trace("launch 0.3.16");
            Main = new MainWindow();
            Main.Activate();
            Trace("window activated");
        }
        catch (Exception e)
        {
            Log("Main window", e);
            throw;
        }
    }
}
