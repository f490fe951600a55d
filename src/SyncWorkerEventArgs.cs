/*
 * Carries a sync worker's file list and connection-error flag to event handlers, and the update
 * variant adds files that may conflict.
 */
using System;
using System.Collections.Generic;

public class SyncWorkerEventArgs : EventArgs
{
    public bool connectionError;
    public List<string> files;

    public SyncWorkerEventArgs(List<string> list)
    {
        connectionError = false;
        files = list;
    }

    /// <summary>
    /// Leaves files null and connectionError false.
    /// </summary>
    public SyncWorkerEventArgs()
    {
    }
}

public class SyncWorkerUpdateEventArgs : SyncWorkerEventArgs
{
    public List<string> potentialConflictFiles;

    public SyncWorkerUpdateEventArgs(List<string> files, List<string> potentialConflicts)
        : base(files)
    {
        potentialConflictFiles = potentialConflicts;
    }
}
