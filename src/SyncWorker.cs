using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Works a queue of Update and CheckIn jobs on one background thread, running the svn
/// command-line client on each folder that the client gives.
/// </summary>
class SyncWorker : ISyncWorker
{
    #region Variables declaration go here.
    enum Job
    {
        Update,
        CheckIn
    }

    ISyncClient m_Client;
    Queue<Job> m_Jobs = new Queue<Job>();

    /// <summary>
    /// Guards the queue and the flags below; the thread waits on it for jobs.
    /// </summary>
    object m_Lock = new object();
    bool m_IsWorking;
    bool m_StopRequested;

    /// <summary>
    /// A line of "svn update": the text, property, lock and tree columns, a space, the path.
    /// </summary>
    static Regex m_UpdateLine = new Regex(@"^([ADUCGER ])([ UCG])[ B]([ C]) (.+)$");
    #endregion

    public event UpdateStartedHandler UpdateStarted;
    public event UpdateFinishedHandler UpdateFinished;
    public event CheckInStartedHandler CheckInStarted;
    public event CheckInFinishedHandler CheckInFinished;
    public event WorkerStoppedHandler WorkerStopped;
    public event ConnectionErrorHandler ConnectionErrorOccurred;

    public SyncWorker()
    {
        Thread thread = new Thread(workLoop);
        thread.IsBackground = true;
        thread.Start();
    }

    public void SetClient(ISyncClient pClientToCallback)
    {
        m_Client = pClientToCallback;
    }

    /// <summary>
    /// Update and CheckIn return false when the job is refused because a stop was requested.
    /// </summary>
    public bool Update()
    {
        return addJob(Job.Update);
    }

    public bool CheckIn()
    {
        return addJob(Job.CheckIn);
    }

    public bool IsBusy()
    {
        using (new ThreadLock(m_Lock))
        {
            return m_IsWorking || m_Jobs.Count > 0;
        }
    }

    public void RequestWorkerStop(bool finishAllJobsFirst)
    {
        using (new ThreadLock(m_Lock))
        {
            if (!finishAllJobsFirst)
            {
                m_Jobs.Clear();
            }
            m_StopRequested = true;
            Monitor.Pulse(m_Lock);
        }
    }

    public bool IsFileModifiedImmediately(string fileName)
    {
        List<string> status = runSvn(null, "status " + quote(fileName));
        return status != null && status.Exists(isLocalChange);
    }

    bool addJob(Job job)
    {
        using (new ThreadLock(m_Lock))
        {
            if (m_StopRequested)
            {
                return false;
            }
            m_Jobs.Enqueue(job);
            Monitor.Pulse(m_Lock);
            return true;
        }
    }

    void workLoop()
    {
        while (true)
        {
            Job job;
            using (new ThreadLock(m_Lock))
            {
                m_IsWorking = false;
                while (m_Jobs.Count == 0 && !m_StopRequested)
                {
                    Monitor.Wait(m_Lock);
                }
                // Stopping comes once the queue is empty, so queued jobs are finished first.
                if (m_Jobs.Count == 0)
                {
                    break;
                }
                job = m_Jobs.Dequeue();
                m_IsWorking = true;
            }

            if (job == Job.Update)
            {
                doUpdate();
            }
            else
            {
                doCheckIn();
            }
        }
        WorkerStopped?.Invoke(this, EventArgs.Empty);
    }

    #region The jobs
    void doUpdate()
    {
        UpdateStarted?.Invoke(this, new SyncWorkerUpdateEventArgs(null, null));
        SyncWorkerUpdateEventArgs args = new SyncWorkerUpdateEventArgs(new List<string>(), new List<string>());
        foreach (string folder in m_Client.GetSourceControlledFolders())
        {
            List<string> output = runSvn(folder, "update");
            if (output == null)
            {
                args.connectionError = true;
                continue;
            }
            foreach (string line in output)
            {
                Match match = m_UpdateLine.Match(line);
                if (match.Success)
                {
                    string file = Path.Combine(folder, match.Groups[4].Value);
                    args.files.Add(file);
                    // Merged (G) or conflicted (C) in the text, property or tree column.
                    if (Regex.IsMatch(match.Groups[1].Value + match.Groups[2].Value + match.Groups[3].Value, "[GC]"))
                    {
                        args.potentialConflictFiles.Add(file);
                    }
                }
            }
        }
        finishJob(args);
        UpdateFinished?.Invoke(this, args);
    }

    /// <summary>
    /// Adds the new files, deletes the missing ones and commits each folder's changes.
    /// </summary>
    void doCheckIn()
    {
        CheckInStarted?.Invoke(this, new SyncWorkerEventArgs());
        SyncWorkerEventArgs args = new SyncWorkerEventArgs(new List<string>());
        foreach (string folder in m_Client.GetSourceControlledFolders())
        {
            List<string> status = runSvn(folder, "status");
            if (status == null)
            {
                args.connectionError = true;
                continue;
            }
            List<string> changed = new List<string>();
            string newFiles = "";
            string missingFiles = "";
            foreach (string line in status.FindAll(isLocalChange))
            {
                string file = line.Substring(8);
                changed.Add(file);
                if (line[0] == '?')
                {
                    newFiles += " " + quote(file);
                }
                else if (line[0] == '!')
                {
                    missingFiles += " " + quote(file);
                }
            }
            bool success = changed.Count == 0
                || (newFiles == "" || runSvn(folder, "add" + newFiles) != null)
                && (missingFiles == "" || runSvn(folder, "delete" + missingFiles) != null)
                && runSvn(folder, "commit -m \"" + SyncBoxVersion.AppName + " check-in\"") != null;
            if (success)
            {
                args.files.AddRange(changed.ConvertAll(file => Path.Combine(folder, file)));
            }
            else
            {
                args.connectionError = true;
            }
        }
        finishJob(args);
        CheckInFinished?.Invoke(this, args);
    }

    void finishJob(SyncWorkerEventArgs args)
    {
        if (args.connectionError)
        {
            ConnectionErrorOccurred?.Invoke(this, EventArgs.Empty);
        }
    }
    #endregion

    #region Running svn
    /// <summary>
    /// A line of "svn status" whose item is new, missing, added, deleted, modified, replaced,
    /// conflicted or obstructed, or whose properties are modified.
    /// </summary>
    static bool isLocalChange(string statusLine)
    {
        return statusLine.Length > 8 && ("?!ACDMR~".IndexOf(statusLine[0]) >= 0 || statusLine[1] == 'M');
    }

    static string quote(string path)
    {
        return "\"" + path + "\"";
    }

    /// <summary>
    /// Runs svn in the folder and returns its output lines, or null when it fails, after
    /// logging its error text.
    /// </summary>
    List<string> runSvn(string folder, string arguments)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo("svn", "--non-interactive " + arguments);
        startInfo.WorkingDirectory = folder;
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        using (Process svn = Process.Start(startInfo))
        {
            // Read both streams at once, so neither can fill up and stall svn.
            Task<string> error = svn.StandardError.ReadToEndAsync();
            string output = svn.StandardOutput.ReadToEnd();
            svn.WaitForExit();
            if (svn.ExitCode != 0)
            {
                m_Client.LogAction(String.Format("svn {0} failed in {1}: {2}", arguments, folder, error.Result.Trim()));
                return null;
            }
            return new List<string>(output.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
    #endregion
}
