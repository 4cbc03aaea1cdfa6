using System;
using System.Collections.Concurrent;
using AgentModel.Model.AppDatabase;

namespace BeltaDex.Scheduler.Interfaces
{
    public interface ICachedPillImageBlobWriteQueue : IDisposable
    {
        void Enqueue(CachedPillImageBlob blob);
        void Enqueue(ConcurrentBag<CachedPillImageBlob> blobs);
    }
}
