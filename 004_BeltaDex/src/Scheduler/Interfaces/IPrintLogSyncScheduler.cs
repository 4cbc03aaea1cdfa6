namespace BeltaDex.Scheduler.Interfaces
{
    public interface IPrintLogSyncScheduler
    {
        void InitializePrintLogSyncSchedule();
    }
}
