/*
 * Builds a throwaway Subversion repository in a temp folder for tests, plus a client stub that
 * hands folders to the worker under test. A test creates the repository, checks out working
 * copies, and commits files into them with Commit. Disposing the repository deletes the whole temp
 * tree. Run fails the test on any nonzero exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A repository made with svnadmin in a temp folder, with working copies checked out through
/// file://.
/// </summary>
class TestRepository : IDisposable
{
    /// <summary>
    /// A fresh GUID per instance keeps each test's repository apart.
    /// </summary>
    public string Root = Path.Combine(Path.GetTempPath(), "SyncBoxTest-" + Guid.NewGuid().ToString("N"));

    public TestRepository()
    {
        Directory.CreateDirectory(Root);
        Run(Root, "svnadmin", "create repo");
    }

    public string CheckOut(string name)
    {
        Run(Root, "svn", "checkout -q file://" + Root + "/repo " + name);
        return Path.Combine(Root, name);
    }

    /// <summary>
    /// Writes each (name, text) pair into the folder and commits them.
    /// </summary>
    public static void Commit(string folder, params string[] namesAndTexts)
    {
        // Arguments are name, text pairs; an odd count makes namesAndTexts[i + 1] throw.
        for (int i = 0; i < namesAndTexts.Length; i += 2)
        {
            string name = Path.Combine(folder, namesAndTexts[i]);
            // Checked before writing, so only files new to the folder get svn add; existing ones
            // are just rewritten for the commit.
            bool isNew = !File.Exists(name);
            File.WriteAllText(name, namesAndTexts[i + 1]);
            if (isNew)
            {
                Run(folder, "svn", "add " + namesAndTexts[i]);
            }
        }
        Run(folder, "svn", "commit -q -m test");
    }

    public static string Run(string folder, string program, string arguments)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo(program, arguments);
        startInfo.WorkingDirectory = folder;
        startInfo.UseShellExecute = false;
        startInfo.RedirectStandardOutput = true;
        using (Process process = Process.Start(startInfo))
        {
            // Output is read to the end before waiting, so a full pipe can't stall the process.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }
    }

    public void Dispose()
    {
        Directory.Delete(Root, true);
    }
}

/// <summary>
/// Gives the worker its folders; what it logs is dropped.
/// </summary>
class TestClient : ISyncClient
{
    public List<string> Folders = new List<string>();

    public List<string> GetSourceControlledFolders()
    {
        // Returns the live list, so folders added later show up on the worker's next call.
        return Folders;
    }

    public void LogAction(string msg, ISyncClient.LogActionDestination logDestination)
    {
    }

    public void LogAction(string msg)
    {
    }
}
