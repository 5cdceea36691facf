/*
 * Plain data types for updating: two manifest classes mapped by DataContract member names, a check
 * result the UI formats, an exception type for refusals, and a mutable record of an applied
 * update's paths and progress flags that rollback reads. IUpdateWeb is where a check downloads
 * from.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SoundDeck
{
    // Data types for the updater: the release manifest, the outcome of a check, and the
    // record of an applied update.
    [DataContract] public sealed class UpdateFile
    {
        /// <summary>
        /// The DataMember names fix the serialized keys in lowercase, so the C# field names can
        /// change without altering the manifest format.
        /// </summary>
        [DataMember(Name = "name")]   public string Name;
        [DataMember(Name = "sha256")] public string Sha256;
        [DataMember(Name = "size")]   public long Size;
    }

    [DataContract] public sealed class UpdateInfo
    {
        [DataMember(Name = "app")]     public string App;
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "created")] public string Created;
        [DataMember(Name = "url")]     public string Url;
        [DataMember(Name = "sha256")]  public string Sha256;
        [DataMember(Name = "size")]    public long Size;
        /// <summary>
        /// DataContract deserialization runs no initializers, so a manifest without files leaves
        /// this null.
        /// </summary>
        [DataMember(Name = "files")]   public List<UpdateFile> Files;
        [DataMember(Name = "notes")]   public string Notes;
    }

    /// <summary>
    /// Being its own type lets catch blocks tell a refusal apart from other exceptions.
    /// </summary>
    public sealed class UpdateRefused : Exception
    {
        public UpdateRefused(string m) : base(m) { }
    }

    // What the UI needs to choose its wording: "latest" vs "server unreachable" are different
    // messages about different things.
    public sealed class CheckOutcome
    {
        public string Kind;     // update | latest | failed | refused
        public string Version;  // update only
        public string Message;  // failed / refused only

        public override string ToString()
        {
            // Example: Kind "update" with Version "2.1" gives "update 2.1", and Kind "failed" with
            // Message "timeout" gives "failed — timeout".
            return Kind + (Version != null ? " " + Version : "") + (Message != null ? " — " + Message : "");
        }
    }

    // Everything Rollback needs to put an untrusted update back, recorded rather than re-derived
    // because after a restart the update folder and apply.exe still describe the new state.
    public sealed class AppliedUpdate
    {
        public string Root;        // release-folder parent
        public string Dir;
        public string Version;
        public string From;
        public string ExePath;     // live exe while the machinery ran, or the current exe
        public string OldExe;      // SoundDeck.exe.old, or null when no exe was staged
        public string NewExe;
        public string BackupDir;   // data\update\backup, or its fresh replacement
        /// <summary>
        /// Touched keeps insertion order and allows duplicates. HadBefore compares paths ignoring
        /// case, matching Windows file names.
        /// </summary>
        public readonly List<string> Touched = new List<string>();
        public readonly HashSet<string> HadBefore = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public string ExeSha;      // written last: its presence certifies the rest
        /// <summary>
        /// These three flags are independent booleans, and nothing here enforces their order.
        /// </summary>
        public bool NewWritten;    // the new version has been written
        public bool ExeMoved;      // the exe was moved to one side
        public bool ExeSwapped;    // the new exe is the running copy
    }

    // Where CheckAndStage gets the notice, its signature and the zip. Get returns null when the
    // address has nothing, and both throw UpdateRefused when more than max bytes would come.
    public interface IUpdateWeb
    {
        byte[] Get(string url, int max);
        void Download(string url, string file, long max);
    }
}
