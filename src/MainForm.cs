/*
 * Builds the sync app's main window in code and connects it to a background sync worker, two
 * timers, a check-in window and one file watcher per folder, with settings read from the
 * executable's config file. Worker and watcher callbacks come in on other threads and reach the
 * window through runOnWindow. The constructor queues an Update and then a CheckIn. In one-time
 * mode it asks the worker to stop right away, so those two jobs run, WorkerStopped fires and the
 * window closes itself. Otherwise the sync timer keeps queuing updates, and watched changes feed
 * the check-in window, which queues check-ins. A close is cancelled until the worker has stopped,
 * and only then are the window's place and size saved.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SyncBoxCLR
{
    /// <summary>
    /// The main window: shows the log lines and the status, keeps the tray icon and joins the
    /// worker to the sync timer, the check-in window and the folder watchers.
    /// </summary>
    class MainForm : Form, ISyncClient
    {
        #region Variables declaration go here.
        /// <summary>
        /// The worker runs its jobs one at a time on its own thread, so an Update and a CheckIn
        /// queued together never overlap.
        /// </summary>
        ISyncWorker m_Worker;
        /// <summary>
        /// Takes the status text and icon changes, and remembers the window's last seen place,
        /// which onFormClosed writes back.
        /// </summary>
        GuiState m_GuiState;
        TextBox m_OutputWindow;
        NotifyIcon m_NotifyIcon;
        /// <summary>
        /// Each tick only queues an Update; onJobFinished sets its multiply factor to 2 while the
        /// connection is broken and back to 1 after.
        /// </summary>
        DynamicTimer m_SyncTimer;
        /// <summary>
        /// Watched changes add requests here, and its expiry queues a CheckIn, so a burst of saves
        /// can lead to one check-in.
        /// </summary>
        RequestTimeWindow m_CheckInWindow;
        /// <summary>
        /// Kept only so onFormClosed can dispose every watcher.
        /// </summary>
        List<FileSystemWatcher> m_Watchers = new List<FileSystemWatcher>();

        /// <summary>
        /// SyncBox.exe.config: the folders, the intervals and the window's last place.
        /// </summary>
        Configuration m_Config;
        /// <summary>
        /// The appSettings section of m_Config; writeSetting changes it in memory, and nothing
        /// reaches the file until m_Config.Save.
        /// </summary>
        KeyValueConfigurationCollection m_Settings;

        bool m_ReportAfterSync;
        /// <summary>
        /// Set only by onWorkerStopped; until then onFormClosing cancels every close.
        /// </summary>
        bool m_WorkerStopped;

        /// <summary>
        /// The last finished jobs, for the report after a one-time sync.
        /// </summary>
        SyncWorkerUpdateEventArgs m_LastUpdate;
        /// <summary>
        /// Holds the last finished check-in; together with m_LastUpdate it feeds syncReport.
        /// </summary>
        SyncWorkerEventArgs m_LastCheckIn;
        #endregion

        public MainForm(bool oneSync, bool reportAfterSync)
        {
            m_ReportAfterSync = reportAfterSync;
            // Given the assembly path, this opens the config file named after it with ".config"
            // added.
            m_Config = ConfigurationManager.OpenExeConfiguration(typeof(MainForm).Assembly.Location);
            m_Settings = m_Config.AppSettings.Settings;

            Text = SyncBoxVersion.AppNameWithVersion;
            ClientSize = new Size(560, 320);
            m_OutputWindow = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
            ToolStripStatusLabel statusLabel = new ToolStripStatusLabel();
            ToolStripProgressBar statusProgressBar = new ToolStripProgressBar();
            StatusStrip statusStrip = new StatusStrip();
            statusStrip.Items.AddRange(new ToolStripItem[] { statusLabel, statusProgressBar });
            Controls.Add(m_OutputWindow);
            Controls.Add(statusStrip);

            m_NotifyIcon = new NotifyIcon { Text = SyncBoxVersion.AppName };
            m_NotifyIcon.Click += onNotifyIconClick;

            // Missing or unreadable setting gives a period of 1 minute.
            m_CheckInWindow = new RequestTimeWindow { Period = readSetting("CheckInWindowMinutes", 1) };
            m_CheckInWindow.TimeWindowExpired += onTimeWindowExpired;

            // Eight frames from the resources Working0.ico to Working7.ico; GuiState moves through
            // them on the animation ticks.
            Icon[] workingAnimationIcons = new Icon[8];
            for (int i = 0; i < workingAnimationIcons.Length; i++)
            {
                workingAnimationIcons[i] = loadIcon("Working" + i);
            }
            Icon = loadIcon("Normal");
            m_NotifyIcon.Icon = Icon;
            m_NotifyIcon.Visible = true;
            // GuiState gets the three state icons and the frames up front; the form and tray icons
            // are changed only through it.
            m_GuiState = new GuiState(this, m_NotifyIcon, statusLabel, statusProgressBar, m_CheckInWindow,
                Icon, loadIcon("Dirty"), loadIcon("PendingCheckin"), workingAnimationIcons);
            // Init comes before the animation timer starts, because each tick calls
            // m_GuiState.TimerTick.
            m_GuiState.Init();

            // A Windows Forms timer ticks on the UI thread, so its handler calls GuiState
            // directly; 250 ms gives four frames a second.
            Timer animationTimer = new Timer { Interval = 250 };
            animationTimer.Tick += onAnimationTimerTick;
            animationTimer.Start();

            // The setting is in seconds and the timer in milliseconds: the default 300 gives
            // 300000.
            m_SyncTimer = new DynamicTimer { Interval = readSetting("SyncIntervalSeconds", 300) * 1000 };
            m_SyncTimer.Tick += onSyncTimerTick;
            m_SyncTimer.IntervalAutoChanged += onSyncIntervalAutoChanged;

            m_Worker = new SyncWorker();
            // The client must be set before the first job is queued, since each job asks it for
            // the folders.
            m_Worker.SetClient(this);
            m_Worker.UpdateStarted += onUpdateStarted;
            m_Worker.UpdateFinished += onUpdateFinished;
            m_Worker.CheckInStarted += onCheckInStarted;
            m_Worker.CheckInFinished += onCheckInFinished;
            m_Worker.ConnectionErrorOccurred += onConnectionErrorOccurred;
            m_Worker.WorkerStopped += onWorkerStopped;

            // Watchers are built once from the folders at start, while each job rereads the
            // setting.
            foreach (string folder in GetSourceControlledFolders())
            {
                FileSystemWatcher watcher = new FileSystemWatcher(folder) { IncludeSubdirectories = true };
                watcher.Changed += onFolderChanged;
                watcher.Created += onFolderChanged;
                watcher.Deleted += onFolderChanged;
                watcher.Renamed += onFolderChanged;
                watcher.EnableRaisingEvents = true;
                m_Watchers.Add(watcher);
            }

            // A width of 0, whether missing or unreadable, means no saved place, and the system's
            // default start position is kept.
            int width = readSetting("MainFormWidth", 0);
            if (width > 0)
            {
                StartPosition = FormStartPosition.Manual;
                Bounds = new Rectangle(readSetting("MainFormLeft", 0), readSetting("MainFormTop", 0), width, readSetting("MainFormHeight", 0));
                if (readSetting("MainFormMaximized", 0) == 1)
                {
                    WindowState = FormWindowState.Maximized;
                }
            }
            FormClosing += onFormClosing;
            FormClosed += onFormClosed;

            // Queued in this order, the single worker thread runs the update before the check-in.
            m_Worker.Update();
            m_Worker.CheckIn();
            if (oneSync)
            {
                // Hidden, with the tray icon only; the handle lets the worker's events arrive.
                CreateHandle();
                // Stopping with finishAllJobsFirst true keeps both queued jobs, but any job queued
                // after this is refused.
                m_Worker.RequestWorkerStop(true);
            }
            else
            {
                // The sync timer runs only in the normal, shown mode.
                m_SyncTimer.Start();
                Show();
            }
        }

        #region ISyncClient
        /// <summary>
        /// Splits the setting on ';', trims, and drops blank parts: " C:\a ; ;D:\b" gives "C:\a"
        /// and "D:\b", and a missing setting gives an empty list. The worker calls this on its own
        /// thread at the start of each job.
        /// </summary>
        public List<string> GetSourceControlledFolders()
        {
            List<string> folders = new List<string>();
            foreach (string folder in readSetting("SourceControlledFolders").Split(';'))
            {
                if (folder.Trim() != "")
                {
                    folders.Add(folder.Trim());
                }
            }
            return folders;
        }

        public void LogAction(string msg, ISyncClient.LogActionDestination logDestination)
        {
            // The destination is tested bit by bit, so a value with both bits set writes to both
            // places.
            if ((logDestination & ISyncClient.LogActionDestination.LogToFile) != 0)
            {
                SyncBoxLog.Message(msg);
            }
            if ((logDestination & ISyncClient.LogActionDestination.LogToOutputWindow) != 0)
            {
                // The time uses the culture's long time pattern, as in "14:05:09: Updated:
                // C:\w\a.txt".
                string line = String.Format("{0:T}: {1}{2}", DateTime.Now, msg, Environment.NewLine);
                // The line is built before the hand-off, so its time is when LogAction was called,
                // not when the window appends it.
                runOnWindow(delegate { m_OutputWindow.AppendText(line); });
            }
        }

        public void LogAction(string msg)
        {
            LogAction(msg, ISyncClient.LogActionDestination.LogToAllDestinations);
        }
        #endregion

        #region Settings and icons
        string readSetting(string key)
        {
            // A missing key reads as "", which the int overload turns into its default.
            KeyValueConfigurationElement setting = m_Settings[key];
            return setting == null ? "" : setting.Value;
        }

        int readSetting(string key, int defaultValue)
        {
            int value;
            // Any text that does not parse, such as "abc" or "", gives the default; "0" gives 0.
            return int.TryParse(readSetting(key), out value) ? value : defaultValue;
        }

        void writeSetting(string key, int value)
        {
            // Removing first makes Add replace a value already there.
            m_Settings.Remove(key);
            m_Settings.Add(key, value.ToString());
        }

        static Icon loadIcon(string name)
        {
            // The resource name is the icon name plus ".ico", such as "Dirty.ico".
            return new Icon(typeof(MainForm).Assembly.GetManifestResourceStream(name + ".ico"));
        }
        #endregion

        /// <summary>
        /// Worker, watcher and timer events come on other threads and are handed to the window.
        /// </summary>
        void runOnWindow(MethodInvoker action)
        {
            if (InvokeRequired)
            {
                // BeginInvoke returns at once, so the worker thread moves on to its next job while
                // the window catches up. It needs the window handle, which is why one-time mode
                // creates it.
                BeginInvoke(action);
            }
            else
            {
                action();
            }
        }

        #region Worker events
        void onUpdateStarted(object sender, SyncWorkerUpdateEventArgs e)
        {
            runOnWindow(delegate { m_GuiState.SetStatus("Updating...", true, null); });
        }

        void onUpdateFinished(object sender, SyncWorkerUpdateEventArgs e)
        {
            runOnWindow(delegate
            {
                // Stored on the UI thread, where syncReport later reads it.
                m_LastUpdate = e;
                logFiles("Updated: ", e.files);
                logFiles("Potential conflict: ", e.potentialConflictFiles);
                onJobFinished(e);
            });
        }

        void onCheckInStarted(object sender, SyncWorkerEventArgs e)
        {
            runOnWindow(delegate { m_GuiState.SetStatus("Checking in...", true, null); });
        }

        void onCheckInFinished(object sender, SyncWorkerEventArgs e)
        {
            runOnWindow(delegate
            {
                m_LastCheckIn = e;
                logFiles("Checked in: ", e.files);
                onJobFinished(e);
            });
        }

        void onConnectionErrorOccurred(object sender, EventArgs e)
        {
            // The worker raises this before the job's finished event, so the error is shown first
            // and onJobFinished then leaves it in place.
            runOnWindow(delegate { m_GuiState.SetStatus("Connection error (see the output window)", false, true); });
        }

        /// <summary>
        /// A job that failed left the error shown; while it is, the sync timer backs off.
        /// </summary>
        void onJobFinished(SyncWorkerEventArgs e)
        {
            // A failed job keeps the error status until a later job ends without one.
            if (!e.connectionError)
            {
                m_GuiState.SetStatus("Ready", false, false);
            }
            // IsConnectionBroken is read after the status change above, so one good job brings the
            // factor back to 1.
            m_SyncTimer.IntervalMultiplyFactor = m_GuiState.IsConnectionBroken ? 2 : 1;
        }

        void logFiles(string prefix, List<string> files)
        {
            foreach (string file in files)
            {
                LogAction(prefix + file);
            }
        }

        void onWorkerStopped(object sender, EventArgs e)
        {
            runOnWindow(delegate
            {
                // Set before Close, so onFormClosing lets this close through.
                m_WorkerStopped = true;
                if (m_ReportAfterSync)
                {
                    // The report box is modal, so the window closes only after the user dismisses
                    // it.
                    MessageBox.Show(syncReport(), SyncBoxVersion.AppNameWithVersion);
                }
                Close();
            });
        }

        string syncReport()
        {
            // {3} twice puts a blank line between the three sections.
            string report = String.Format("Files updated: {0}{3}{3}Files checked in: {1}{3}{3}Potential conflicts: {2}",
                fileList(m_LastUpdate.files), fileList(m_LastCheckIn.files), fileList(m_LastUpdate.potentialConflictFiles), Environment.NewLine);
            if (m_LastUpdate.connectionError || m_LastCheckIn.connectionError)
            {
                report += Environment.NewLine + Environment.NewLine + "The sync failed: svn could not reach the repository (its message is in SyncBoxLog.txt).";
            }
            return report;
        }

        static string fileList(List<string> files)
        {
            // Two files give "2", then each path on its own line; none gives "none".
            return files.Count == 0 ? "none" : files.Count + Environment.NewLine + String.Join(Environment.NewLine, files);
        }
        #endregion

        #region Timers, watchers and the window
        void onAnimationTimerTick(object sender, EventArgs e)
        {
            m_GuiState.TimerTick();
        }

        void onSyncTimerTick(object sender, EventArgs e)
        {
            // Once a stop has been requested, Update refuses the job and returns false, which is
            // ignored here.
            m_Worker.Update();
        }

        void onSyncIntervalAutoChanged(object sender, EventArgs e)
        {
            // Integer division: an interval of 2000 ms is logged as "2 s".
            LogAction(String.Format("Sync interval changed to {0} s", m_SyncTimer.Interval / 1000));
        }

        void onTimeWindowExpired(object sender, EventArgs e)
        {
            m_Worker.CheckIn();
        }

        void onFolderChanged(object sender, FileSystemEventArgs e)
        {
            // Any path part equal to ".svn" skips the event, so svn's own writes during an update
            // or commit do not start a check-in: "C:\w\.svn\wc.db" is skipped, "C:\w\a.svn" is
            // not.
            bool inSvnAdminArea = Array.IndexOf(e.FullPath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), ".svn") >= 0;
            // Runs "svn status" on the file on the watcher's thread; only files svn lists as
            // changed add a request, so a file saved back to its committed content adds none.
            if (!inSvnAdminArea && m_Worker.IsFileModifiedImmediately(e.FullPath))
            {
                m_CheckInWindow.AddRequest();
            }
        }

        void onNotifyIconClick(object sender, EventArgs e)
        {
            // The tray icon brings the window back through GuiState.
            m_GuiState.MainFormVisibility = true;
        }

        /// <summary>
        /// Closing waits for the worker to finish its queued jobs; its WorkerStopped closes the
        /// window again.
        /// </summary>
        void onFormClosing(object sender, FormClosingEventArgs e)
        {
            if (!m_WorkerStopped)
            {
                e.Cancel = true;
                // The worker keeps its queued jobs, and its WorkerStopped handler closes the
                // window again.
                m_Worker.RequestWorkerStop(true);
            }
        }

        void onFormClosed(object sender, FormClosedEventArgs e)
        {
            // Disposed first, so no watcher event comes in after the close.
            foreach (FileSystemWatcher watcher in m_Watchers)
            {
                watcher.Dispose();
            }
            m_NotifyIcon.Dispose();
            // A size of Size.Empty means GuiState has no recorded place, and the saved one is left
            // as it was.
            if (m_GuiState.MainFormLastSeenSize != Size.Empty)
            {
                writeSetting("MainFormLeft", m_GuiState.MainFormLastSeenPosition.X);
                writeSetting("MainFormTop", m_GuiState.MainFormLastSeenPosition.Y);
                writeSetting("MainFormWidth", m_GuiState.MainFormLastSeenSize.Width);
                writeSetting("MainFormHeight", m_GuiState.MainFormLastSeenSize.Height);
                writeSetting("MainFormMaximized", m_GuiState.MainFormLastSeenMaximized ? 1 : 0);
                // Writes the values back into the config file that the constructor reads at the
                // next start.
                m_Config.Save();
            }
        }
        #endregion
    }
}
