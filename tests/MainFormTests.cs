/*
 * xUnit tests for the main window, its GUI state, the backing-off timer, the single-instance guard
 * and a one-time sync in a separate process. startForm writes folders and intervals into the
 * config file the window reads, and then builds the window. pumpUntil runs the message loop,
 * because the worker's events reach the window through BeginInvoke and only run while messages are
 * pumped. The svn tests work on real working copies made by TestRepository and check the outcome
 * with "svn status".
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SyncBoxCLR;
using Xunit;

public class MainFormTests
{
    /// <summary>
    /// Writes the settings into the SyncBox.exe.config beside the tests and starts the window.
    /// </summary>
    static MainForm startForm(string folders, int syncIntervalSeconds)
    {
        // The window opens this same file in its constructor, so these values are what it reads.
        Configuration config = ConfigurationManager.OpenExeConfiguration(typeof(MainForm).Assembly.Location);
        // The keys have to be in the config file already, because the indexer's result is used
        // without a null check.
        config.AppSettings.Settings["SourceControlledFolders"].Value = folders;
        config.AppSettings.Settings["SyncIntervalSeconds"].Value = syncIntervalSeconds.ToString();
        // Gives the check-in window a period of 0 minutes instead of the default 1, so a check-in
        // can come within pumpUntil's 30 seconds.
        config.AppSettings.Settings["CheckInWindowMinutes"].Value = "0";
        config.Save();
        // Normal mode: the window is shown, the sync timer runs, and no report is shown on exit.
        return new MainForm(false, false);
    }

    /// <summary>
    /// Pumps messages every 20 ms for up to 30 seconds; the final assert fails the test if the
    /// condition still does not hold.
    /// </summary>
    static void pumpUntil(Func<bool> condition)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition() && watch.Elapsed.TotalSeconds < 30)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        Assert.True(condition());
    }

    static void close(MainForm form)
    {
        form.Close();
        // The first close is cancelled while the worker finishes its jobs; pumping lets
        // WorkerStopped's queued Close run, and that close disposes the form.
        pumpUntil(() => form.IsDisposed);
    }

    static string status(MainForm form)
    {
        // Item 0 is the status label, which the constructor adds before the progress bar.
        return form.Controls.OfType<StatusStrip>().Single().Items[0].Text;
    }

    static string output(MainForm form)
    {
        return form.Controls.OfType<TextBox>().Single().Text;
    }

    static Color colour(Icon icon)
    {
        // The pixel at (8, 8) is taken as the icon's colour.
        return icon.ToBitmap().GetPixel(8, 8);
    }

    [Fact]
    public void Start_ShowsTheWindowReadyWithTheNormalIcon()
    {
        MainForm form = startForm("", 300);
        Assert.True(form.Visible);
        // With no folders, the start's update and check-in finish at once with no error, and the
        // status turns to "Ready".
        pumpUntil(() => status(form) == "Ready" && colour(form.Icon) == Color.FromArgb(0x2e, 0x9e, 0x3e));
        close(form);
    }

    [Fact]
    public void SecondInstance_IsRefused()
    {
        // A new guid keeps this guard from meeting one made by another run.
        string guid = Guid.NewGuid().ToString();
        SingleAppInstanceGuard.Create("SyncBoxTest", guid);
        Assert.True(SingleAppInstanceGuard.IsTheOnlyInstance);
        SingleAppInstanceGuard.Create("SyncBoxTest", guid);
        Assert.False(SingleAppInstanceGuard.IsTheOnlyInstance);
    }

    [Fact]
    public void LogAction_WritesWhereItsFlagsSay()
    {
        // Collects whatever reaches Debug's listeners during the four calls.
        StringWriter file = new StringWriter();
        TextWriterTraceListener listener = new TextWriterTraceListener(file);
        Debug.Listeners.Add(listener);
        MainForm form = startForm("", 300);
        string[] messages = { "file only", "window only", "all flags", "one argument" };
        form.LogAction(messages[0], ISyncClient.LogActionDestination.LogToFile);
        form.LogAction(messages[1], ISyncClient.LogActionDestination.LogToOutputWindow);
        form.LogAction(messages[2], ISyncClient.LogActionDestination.LogToAllDestinations);
        form.LogAction(messages[3]);
        listener.Flush();
        Debug.Listeners.Remove(listener);

        // Where keeps the array order, so the file must hold messages 0, 2 and 3.
        Assert.Equal(new[] { messages[0], messages[2], messages[3] }, messages.Where(file.ToString().Contains));
        // The calls come from the UI thread, so runOnWindow appends at once and the text is there
        // without pumping.
        Assert.Equal(messages.Skip(1), messages.Where(output(form).Contains));
        close(form);
    }

    [Fact]
    public void GuiState_ShowsWorkingFramesDirtyOnErrorAndBlinksWhilePending()
    {
        using (Form form = new Form())
        using (NotifyIcon notifyIcon = new NotifyIcon())
        {
            // Eleven separate icon objects, told apart by Assert.Same: 0 to 7 are the frames, 8
            // normal, 9 dirty, 10 pending.
            Icon[] icons = Enumerable.Range(0, 11).Select(i => new Icon(SystemIcons.Application, 16, 16)).ToArray();
            RequestTimeWindow window = new RequestTimeWindow();
            GuiState state = new GuiState(form, notifyIcon, new ToolStripStatusLabel(), new ToolStripProgressBar(),
                window, icons[8], icons[9], icons[10], icons.Take(8).ToArray());
            state.Init();

            state.SetStatus("Updating...", true, null);
            // After tick i the frame is i % 8, so tick 8 wraps to frame 0 and tick 9 shows frame
            // 1.
            for (int i = 1; i <= 9; i++)
            {
                state.TimerTick();
                Assert.Same(icons[i % 8], form.Icon);
            }
            // An error shows the dirty icon even while the working flag is set.
            state.SetStatus("Connection error", true, true);
            Assert.Same(icons[9], notifyIcon.Icon);
            state.SetStatus("Ready", false, false);
            Assert.Same(icons[8], notifyIcon.Icon);

            window.AddRequest();
            int pendingShown = 0;
            for (int i = 0; i < 10; i++)
            {
                state.TimerTick();
                pendingShown += form.Icon == icons[10] ? 1 : 0;
            }
            // Clearing the request keeps the window from firing after the form is disposed.
            window.CancelAllRequests();
            // With one request pending, 4 of the 10 ticks show the pending icon.
            Assert.Equal(4, pendingShown);
        }
    }

    [Fact]
    public void Window_SavesItsPlaceOnExitAndRestoresItAtStart()
    {
        MainForm form = startForm("", 300);
        // GuiState records this place, closing saves it, and the second form reads it back in its
        // constructor.
        form.Bounds = new Rectangle(70, 80, 500, 300);
        close(form);
        form = startForm("", 300);
        Assert.Equal(new Rectangle(70, 80, 500, 300), form.Bounds);
        close(form);
    }

    [Fact]
    public void CheckIn_CommitsAFileSavedIntoAWatchedFolder()
    {
        using (TestRepository repository = new TestRepository())
        {
            string mine = repository.CheckOut("mine");
            MainForm form = startForm(mine, 300);
            // Lets the start's own check-in pass first, so the file comes through the watcher.
            Thread.Sleep(1000);
            // The watcher sees the new file, svn lists it as unversioned, and the request leads to
            // a CheckIn that adds and commits it.
            File.WriteAllText(Path.Combine(mine, "saved.txt"), "saved");
            pumpUntil(() => output(form).Contains("Checked in: " + Path.Combine(mine, "saved.txt")));
            // Empty "svn status" output means nothing in the working copy is left uncommitted.
            Assert.Equal("", TestRepository.Run(mine, "svn", "status"));
            close(form);
        }
    }

    [Fact]
    public void Sync_ShowsTheErrorAndBacksOffWhileTheRepositoryIsAway()
    {
        using (TestRepository repository = new TestRepository())
        {
            string mine = repository.CheckOut("mine");
            // With the repository moved away, svn fails in every job, and each job is reported
            // with a connection error.
            Directory.Move(Path.Combine(repository.Root, "repo"), Path.Combine(repository.Root, "away"));
            // An interval of 1 s makes the doubling show in the log as "2 s".
            MainForm form = startForm(mine, 1);
            pumpUntil(() => status(form).StartsWith("Connection error"));
            Assert.Equal(Color.FromArgb(0xd0, 0x30, 0x30), colour(form.Icon));
            pumpUntil(() => output(form).Contains("Sync interval changed to 2 s"));
            // Once the repository is back, the next good job resets the factor, logged as "1 s",
            // and sets the status to "Ready".
            Directory.Move(Path.Combine(repository.Root, "away"), Path.Combine(repository.Root, "repo"));
            pumpUntil(() => output(form).Contains("Sync interval changed to 1 s") && status(form) == "Ready");
            close(form);
        }
    }

    [Fact]
    public void SyncTimer_GrowsByAFactorSetWhileItBacksOff()
    {
        using (DynamicTimer timer = new DynamicTimer { Interval = 10 })
        {
            timer.IntervalMultiplyFactor = 2;
            timer.Enabled = true;
            pumpUntil(() => timer.Interval == 20);
            timer.IntervalMultiplyFactor = 3;
            pumpUntil(() => timer.Interval != 20);
            // The factor is applied to the interval as it stands: 20 times 3 gives 60.
            Assert.Equal(60, timer.Interval);
        }
    }

    [Fact]
    public void OneTimeSync_UpdatesChecksInAndExits()
    {
        using (TestRepository repository = new TestRepository())
        {
            string other = repository.CheckOut("other");
            string mine = repository.CheckOut("mine");
            // The other copy commits theirs.txt, while mine gets an unversioned mine.txt, so the
            // sync has to bring one file in and send one out.
            TestRepository.Commit(other, "theirs.txt", "theirs");
            File.WriteAllText(Path.Combine(mine, "mine.txt"), "mine");
            string exe = Path.Combine(repository.Root, "SyncBox.exe");
            // The copied executable gets its own config, and the child process runs in the
            // repository root.
            File.Copy(typeof(MainForm).Assembly.Location, exe);
            File.Copy(typeof(MainForm).Assembly.Location + ".config", exe + ".config");
            Configuration config = ConfigurationManager.OpenExeConfiguration(exe);
            config.AppSettings.Settings["SourceControlledFolders"].Value = mine;
            config.Save();

            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "SyncBox.exe /onetimesync");
            startInfo.WorkingDirectory = repository.Root;
            startInfo.UseShellExecute = false;
            using (Process syncBox = Process.Start(startInfo))
            {
                // The process must exit by itself within 60 seconds, with exit code 0.
                Assert.True(syncBox.WaitForExit(60000));
                Assert.Equal(0, syncBox.ExitCode);
            }
            Assert.Equal("theirs", File.ReadAllText(Path.Combine(mine, "theirs.txt")));
            Assert.Equal("", TestRepository.Run(mine, "svn", "status"));
            Assert.Contains("SyncBox 0.7.2 started", File.ReadAllText(Path.Combine(repository.Root, "SyncBoxLog.txt")));
        }
    }
}
