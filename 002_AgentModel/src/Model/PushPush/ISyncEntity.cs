using System;

namespace AgentModel.Model.PushPush
{
    /// <summary>
    /// A PushPush row that is uploaded to the sync server; a null SyncedAt marks it as unsynced.
    /// </summary>
    public interface ISyncEntity
    {
        long LocalId { get; set; }
        DateTime? SyncedAt { get; set; }
        DateTime UpdatedAt { get; set; }
        string InstitutionNo { get; set; }
    }
}
