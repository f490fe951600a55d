/*
 * Handler signatures for the sync worker's events: update events carry SyncWorkerUpdateEventArgs,
 * check-in events carry SyncWorkerEventArgs, and stop and connection-error events carry plain
 * EventArgs.
 */
using System;

public delegate void UpdateStartedHandler(object sender, SyncWorkerUpdateEventArgs e);

public delegate void UpdateFinishedHandler(object sender, SyncWorkerUpdateEventArgs e);

public delegate void CheckInStartedHandler(object sender, SyncWorkerEventArgs e);

public delegate void CheckInFinishedHandler(object sender, SyncWorkerEventArgs e);

public delegate void WorkerStoppedHandler(object sender, EventArgs e);

public delegate void ConnectionErrorHandler(object sender, EventArgs e);
