namespace BeltaDex.Scheduler.Interfaces
{
    public interface ILocalCollectScheduler
    {
        void InitializeLocalCollectSchedule();
        void Stop();
    }
}
