using System.Collections.Generic;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Persistence
{
    /// <summary>
    /// Save headers, snapshots and the results of listing, loading and writing saves.
    /// </summary>
    public sealed class SaveHeader
    {
        /// <summary>
        /// When read through JsonSerializer, keys missing from a saved header keep these initial
        /// values, but an explicit null overwrites a string default.
        /// </summary>
        public int SchemaVersion;
        public string CampaignId = "";
        public long Generation;
        public long Revision;
        public SaveKind Kind;
        public string Slot = "";
        public string SavedAtUtc = "";
        public string Description = "";
        public long CampaignMinute;
        public string PlayerName = "";
        public ContentManifest Content = new ContentManifest();
        public string Checksum = "";
        public bool Ironman;
    }

    public sealed class SaveSnapshot
    {
        public SaveHeader Header;
        public string Body = "";
    }

    public sealed class SaveInfo
    {
        public SaveHeader Header;
        public string Problem = "";
        public string Path = "";
        public string Slot = "";
        public bool Readable;
    }

    public sealed class LoadResult
    {
        public bool Success;
        public CampaignState State;
        public SaveHeader Header;
        public string Error = "";
        /// <summary>
        /// Both lists start empty, so callers can add to them without a null check.
        /// </summary>
        public List<string> Notices = new List<string>();
        public List<string> MissingContent = new List<string>();
        public bool RecoveredFromBackup;
        public bool Migrated;
    }

    public sealed class WriteResult
    {
        public bool Success;
        /// <summary>
        /// Only the shown flags are set here; their meaning comes from the writer.
        /// </summary>
        public bool Stale;
        public long Generation;
        public string Error = "";
        public string Path = "";
    }
}
