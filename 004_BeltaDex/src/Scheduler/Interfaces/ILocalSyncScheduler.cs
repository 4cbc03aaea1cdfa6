namespace BeltaDex.Scheduler.Interfaces
{
    public interface ILocalSyncScheduler
    {
        void InitializeLocalSyncSchedule();
        void RequestSyncNow();
        void Stop();
    }
}
