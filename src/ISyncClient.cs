/*
 * Declares the host callbacks a sync worker uses: listing source-controlled folders and logging
 * messages to chosen destinations.
 */
using System.Collections.Generic;

public interface ISyncClient
{
    public enum LogActionDestination
    {
        LogToOutputWindow = 2,
        LogToFile = 1,
        LogToAllDestinations = 15
    }

    List<string> GetSourceControlledFolders();
    void LogAction(string msg, LogActionDestination logDestination);
    void LogAction(string msg);
}
