/// <summary>
/// Contract for a sync worker given a client through SetClient; it runs update and check-in
/// operations that return bool, can be asked to stop, and raises matching events.
/// </summary>
public interface ISyncWorker
{
    void SetClient(ISyncClient pClientToCallback);
    bool Update();
    bool CheckIn();
    bool IsBusy();
    void RequestWorkerStop(bool finishAllJobsFirst);
    bool IsFileModifiedImmediately(string fileName);

    event UpdateStartedHandler UpdateStarted;
    event UpdateFinishedHandler UpdateFinished;
    event CheckInStartedHandler CheckInStarted;
    event CheckInFinishedHandler CheckInFinished;
    event WorkerStoppedHandler WorkerStopped;
    event ConnectionErrorHandler ConnectionErrorOccurred;
}
