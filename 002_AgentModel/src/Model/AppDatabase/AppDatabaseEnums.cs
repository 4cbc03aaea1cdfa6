namespace AgentModel.Model.AppDatabase
{
    public enum FileStatus
    {
        Pending,
        Downloading,
        Downloaded,
        Synchronizing,
        FullySynchronizedWithServer
    }

    // A log is written as PrintSuccess and waits in that status until the sync sets Success or Error.
    public enum PrintRequestSyncLogStatus
    {
        PrintSuccess,
        Success,
        Error
    }
}
