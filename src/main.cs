/*
 * Starts the SyncBox Windows Forms program as a single instance. It sends UI-thread and
 * domain-wide unhandled exceptions to a timestamped debug log in SyncBoxLog.txt, and reads a
 * one-time-sync mode from the first argument before creating the main form. DEBUG is defined so
 * that the Debug calls doing the logging are compiled in. The message loop runs without a form and
 * is ended from the main form's FormClosed handler. DynamicTimer grows its interval on each tick
 * while its multiply factor is above 1, up to a ceiling, and restores the starting interval when
 * the factor returns to 1.
 */
#define DEBUG
using System;

class Program {
    internal static void OnMainFormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e) {
        // Application.Run was started without a form, so closing the main form does not end the
        // loop by itself; this call does.
        System.Windows.Forms.Application.ExitThread();
    }

    internal static void LogUnhandledException(string msg) {
        SyncBoxLog.Message("Unhandled exception: " + msg);
        SyncBoxLog.Message("SyncBox terminating");
    }

    internal static void OnThreadException(object sender, System.Threading.ThreadExceptionEventArgs e) {
        LogUnhandledException(e.Exception.Message);
    }

    internal static void OnUnhandledException(System.Object sender, System.UnhandledExceptionEventArgs pArgs) {
        // ExceptionObject is typed as object and may not be an Exception, in which case an empty
        // message is logged.
        System.Exception e = pArgs.ExceptionObject as System.Exception;
        if (e != null) {
            LogUnhandledException(e.Message);
        } else {
            LogUnhandledException("");
        }
    }

    [STAThread]
    internal static int Main(string[] args) {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        SingleAppInstanceGuard.Create("SyncBoxCLR", "{A0D39473-699D-4f81-ACAF-BABEF6516E8F}");
        if (SingleAppInstanceGuard.IsTheOnlyInstance) {
            System.Windows.Forms.Application.ThreadException += OnThreadException;
            // This mode must be set before any window is created, which is why it comes ahead of
            // constructing MainForm.
            System.Windows.Forms.Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.CatchException);
            System.AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            // The relative path puts the log in the current directory. With AutoFlush each line is
            // written at once, so the log keeps what came before a crash.
            System.Diagnostics.Debug.Listeners.Add(new System.Diagnostics.TextWriterTraceListener("SyncBoxLog.txt"));
            System.Diagnostics.Debug.AutoFlush = true;
            SyncBoxLog.Message("======================================================================");
            SyncBoxLog.Message(System.String.Format("{0} started ({1:D})", SyncBoxVersion.AppNameWithVersion, System.DateTime.Now));
            bool oneSync = false;
            bool reportAfterSync = false;
            // Only the first argument is read, compared case-insensitively. Any other value leaves
            // both flags false and starts the normal mode.
            if (args != null && args.Length > 0) {
                if (System.String.Compare(args[0], "/onetimesync", true) == 0) {
                    oneSync = true;
                    reportAfterSync = false;
                }
                if (System.String.Compare(args[0], "/OneTimeSyncWithReport", true) == 0) {
                    oneSync = true;
                    reportAfterSync = true;
                }
            }
            var mainForm = new SyncBoxCLR.MainForm(oneSync, reportAfterSync);
            mainForm.FormClosed += OnMainFormClosed;
            // Blocks until ExitThread is called from OnMainFormClosed. Main returns 0 after a
            // normal run and 1 when another instance is already running.
            System.Windows.Forms.Application.Run();
            return 0;
        } else {
            System.Windows.Forms.MessageBox.Show(SyncBoxVersion.AppName + " is already running.", SyncBoxVersion.AppNameWithVersion, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
            return 1;
        }
    }
}

class SyncBoxVersion
{
    public static string AppName { get { return m_AppName; } }
    public static string AppNameWithVersion { get { return m_AppNameWithVersion; } }

    public SyncBoxVersion()
    {
    }

    private static string m_AppName = "SyncBox";
    private static string m_AppNameWithVersion = "SyncBox 0.7.2";
}

class SyncBoxLog
{
    public static void Message(String logMessage)
    {
        System.Diagnostics.Debug.WriteLine(String.Format("{0:T}: {1}", System.DateTime.Now, logMessage));
    }
}
class DynamicTimer : System.Windows.Forms.Timer
{
    public int IntervalMultiplyFactor
    {
        get
        {
            return m_IntervalMultiplyFactor;
        }
        set
        {
            // A factor of 1 means a fixed interval. Raising it above 1 records the interval in
            // force at that moment, only if none is recorded yet. Setting it back to 1 reapplies
            // that interval and clears the record. Example: Interval 1000 with factor 2 gives
            // 2000, 4000, 8000 on successive ticks, and factor 1 restores 1000.
            if (value < 1)
            {
                throw new ArgumentException("IntervalMultiplyFactor must be >= 1");
            }
            else if (value == 1)
            {
                if (m_OriginalInterval > 0)
                {
                    applyTimer(m_OriginalInterval);
                }
                m_OriginalInterval = 0;
                m_IntervalMultiplyFactor = value;
            }
            else
            {
                if (m_OriginalInterval == 0)
                {
                    m_OriginalInterval = this.Interval;
                }
                m_IntervalMultiplyFactor = value;
            }
        }
    }

    public int MaxInterval
    {
        get { return m_MaxInterval; }
        set { m_MaxInterval = value; }
    }

    public DynamicTimer()
    {
        m_IntervalMultiplyFactor = 1;
        m_OriginalInterval = 0;

        // If subscribing fails, the half-built timer is disposed before the exception leaves the
        // constructor.
        bool success = false;
        try
        {
            MaxInterval = 60 * 60 * 1000;   // 1 hour
            this.Tick += new EventHandler(onTick);
            success = true;
        }
        finally
        {
            if (!success) Dispose(true);
        }
    }

    public event EventHandler IntervalAutoChanged;

    protected void OnIntervalAutoChanged(object sender, EventArgs e)
    {
        // Copying the delegate means a handler removed between the null check and the call cannot
        // cause a null invocation.
        EventHandler copy = IntervalAutoChanged;
        if (copy != null)
            copy(sender, e);
    }

    private void applyTimer(int newInterval)
    {
        // Caps growth at MaxInterval, so 1000 doubling stops at 3,600,000. The event fires only
        // when the value actually changes, so later ticks at the cap raise nothing.
        int actualInterval = Math.Min(MaxInterval, newInterval);
        if (Interval != actualInterval)
        {
            bool wasEnabled = Enabled;
            // Disabling and then restoring the previous Enabled state keeps a stopped timer
            // stopped.
            Enabled = false;
            Interval = actualInterval;
            Enabled = wasEnabled;

            OnIntervalAutoChanged(this, EventArgs.Empty);
        }
    }

    private void onTick(object sender, System.EventArgs e)
    {
        // Each tick multiplies the current interval rather than the original, so the growth is
        // geometric.
        if (IntervalMultiplyFactor != 1)
        {
            applyTimer(IntervalMultiplyFactor * Interval);
        }
    }
    private int m_MaxInterval;

    private int m_IntervalMultiplyFactor;
    private int m_OriginalInterval;
}
