/*
 * Tests the sync worker on its own, with TestClient giving the folders. Each finished event's
 * arguments go into m_Finished, and WorkerStopped signals m_Stopped. finishJobs asks for a stop
 * that keeps the queued jobs and waits for that signal, so every job has ended before the asserts.
 * The events are raised on the worker's thread, so the list is read only after the wait.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class SyncWorkerTests
{
    /// <summary>
    /// The worker reads Folders at the start of each job, so folders are added before any job is
    /// queued.
    /// </summary>
    TestClient m_Client = new TestClient();
    List<SyncWorkerEventArgs> m_Finished = new List<SyncWorkerEventArgs>();
    ManualResetEvent m_Stopped = new ManualResetEvent(false);

    SyncWorker newWorker()
    {
        SyncWorker worker = new SyncWorker();
        worker.SetClient(m_Client);
        worker.UpdateFinished += (sender, e) => m_Finished.Add(e);
        worker.CheckInFinished += (sender, e) => m_Finished.Add(e);
        worker.WorkerStopped += (sender, e) => m_Stopped.Set();
        return worker;
    }

    /// <summary>
    /// The queued jobs run first, and then WorkerStopped sets m_Stopped; the wait fails the test
    /// after 60 seconds.
    /// </summary>
    void finishJobs(SyncWorker worker)
    {
        worker.RequestWorkerStop(true);
        Assert.True(m_Stopped.WaitOne(60000));
    }

    /// <summary>
    /// Full paths, sorted, so the comparison does not depend on svn's output order.
    /// </summary>
    static List<string> sorted(string folder, params string[] names)
    {
        return names.Select(name => Path.Combine(folder, name)).OrderBy(name => name).ToList();
    }

    [Fact]
    public void Update_BringsOtherCommitsAndReportsMergedAndConflictedFiles()
    {
        using (TestRepository repository = new TestRepository())
        {
            string other = repository.CheckOut("other");
            string mine = repository.CheckOut("mine");
            TestRepository.Commit(other, "merged.txt", "a\nb\nc\n", "conflict.txt", "1\n");
            TestRepository.Run(mine, "svn", "update");
            TestRepository.Commit(other, "merged.txt", "A\nb\nc\n", "conflict.txt", "2\n", "new.txt", "new");
            File.WriteAllText(Path.Combine(mine, "merged.txt"), "a\nb\nC\n");
            File.WriteAllText(Path.Combine(mine, "conflict.txt"), "3\n");

            m_Client.Folders.Add(mine);
            SyncWorker worker = newWorker();
            worker.Update();
            finishJobs(worker);

            SyncWorkerUpdateEventArgs update = Assert.IsType<SyncWorkerUpdateEventArgs>(Assert.Single(m_Finished));
            Assert.False(update.connectionError);
            // new.txt comes in as an added file, so it is in the updated list but not in the
            // conflict list.
            Assert.Equal(sorted(mine, "conflict.txt", "merged.txt", "new.txt"), update.files.OrderBy(name => name));
            Assert.Equal(sorted(mine, "conflict.txt", "merged.txt"), update.potentialConflictFiles.OrderBy(name => name));
            Assert.Equal("new", File.ReadAllText(Path.Combine(mine, "new.txt")));
        }
    }

    [Fact]
    public void CheckIn_AddsNewDeletesMissingAndCommitsChangedFiles()
    {
        using (TestRepository repository = new TestRepository())
        {
            string mine = repository.CheckOut("mine");
            // Mine then changes one file, adds an unversioned one and deletes one, so all three
            // kinds of change are in play.
            TestRepository.Commit(mine, "kept.txt", "kept", "changed.txt", "old", "gone.txt", "gone");
            File.WriteAllText(Path.Combine(mine, "changed.txt"), "changed");
            File.WriteAllText(Path.Combine(mine, "new.txt"), "new");
            File.Delete(Path.Combine(mine, "gone.txt"));

            m_Client.Folders.Add(mine);
            SyncWorker worker = newWorker();
            Assert.True(worker.IsFileModifiedImmediately(Path.Combine(mine, "changed.txt")));
            Assert.True(worker.IsFileModifiedImmediately(Path.Combine(mine, "new.txt")));
            // kept.txt is unchanged, so svn lists it as no local change.
            Assert.False(worker.IsFileModifiedImmediately(Path.Combine(mine, "kept.txt")));
            worker.CheckIn();
            finishJobs(worker);

            SyncWorkerEventArgs checkIn = Assert.Single(m_Finished);
            Assert.False(checkIn.connectionError);
            // gone.txt counts as checked in, since the job deletes it and commits the deletion.
            Assert.Equal(sorted(mine, "changed.txt", "gone.txt", "new.txt"), checkIn.files.OrderBy(name => name));
            Assert.Equal("", TestRepository.Run(mine, "svn", "status"));
            Assert.False(worker.IsFileModifiedImmediately(Path.Combine(mine, "changed.txt")));
        }
    }

    [Fact]
    public void Stop_FinishesTheQueuedJobsFirstUnlessToldNotTo()
    {
        // No folders are set, so both jobs finish at once without running svn.
        SyncWorker worker = newWorker();
        worker.Update();
        worker.CheckIn();
        finishJobs(worker);
        Assert.Equal(2, m_Finished.Count);
        // After a stop, new jobs are refused.
        Assert.False(worker.Update());

        m_Finished.Clear();
        // Reset so the second wait is for the new worker's stop.
        m_Stopped.Reset();
        SyncWorker dropping = newWorker();
        // UpdateStarted fires on the worker thread while the update runs; a stop without finishing
        // clears the queued CheckIn, so only the update finishes.
        dropping.UpdateStarted += (sender, e) => dropping.RequestWorkerStop(false);
        dropping.Update();
        dropping.CheckIn();
        Assert.True(m_Stopped.WaitOne(60000));
        Assert.IsType<SyncWorkerUpdateEventArgs>(Assert.Single(m_Finished));
    }
}
