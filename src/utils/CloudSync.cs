using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VelleTix.utils
{
    /// <summary>Desktop-owned metadata sync layered on top of the existing RTF files.</summary>
    internal sealed partial class CloudSync:IDisposable
    {
        /// <summary>
        /// Used both as the status text and as the cancellation message thrown by CheckSyncAllowed,
        /// so a pass stopped by privacy mode reports the same wording.
        /// </summary>
        private const string PrivacyPausedStatus="无痕模式，已暂停同步";
        /// <summary>
        /// Set by every constructor and cleared by Dispose only while it still points at the
        /// disposing instance; static helpers such as OpenNotes read the open-note source through
        /// it.
        /// </summary>
        internal static CloudSync Current{get;private set;}
        internal event Action Changed;
        internal CloudSession Session{get;private set;}
        internal string Status{get;private set;}="未登录";
        internal byte[] AvatarImage{get;private set;}
        internal bool NeedsLogin{get;private set;}
        internal bool Busy{get;private set;}
        /// <summary>
        /// True while either semaphore is held, meaning a sync pass, sign-in or sign-out, restore,
        /// directory change or token renewal is in progress.
        /// </summary>
        internal bool IsCloudOperationActive=>gate.CurrentCount==0||authGate.CurrentCount==0;
        internal DateTime? LastSyncUtc{get;private set;}

        /// <summary>
        /// ResetAccountLifetime cancels this token and installs a new one on sign-in, sign-out,
        /// forced re-login and privacy changes, and Dispose cancels it too; work that captured it
        /// can tell the account it started under is gone.
        /// </summary>
        internal CancellationToken AccountLifetimeToken=>accountLifetime.Token;

        /// <summary>
        /// Converts between a local note identity and its cloud note id by XOR with a per-user
        /// SHA-256 key. Because XOR undoes itself, mapping a value twice for the same user gives
        /// back the input, which is how IdentityOf recovers a local identity from a RemoteId. The
        /// same local identity maps to different cloud ids under different users. It needs a
        /// signed-in Session whose UserId parses as a GUID.
        /// </summary>
        private string MapNoteId(string id)
        {
            byte[] bytes=Guid.Parse(id).ToByteArray();
            using(var sha=SHA256.Create())
            {
                byte[] key=sha.ComputeHash(Encoding.ASCII.GetBytes("VelleTix note identity v1/"+Guid.Parse(Session.UserId).ToString("D")));
                // With these key bits cleared, the XOR leaves the GUID version nibble (high half
                // of byte 7 in ToByteArray order) and the variant bits (top two bits of byte 8)
                // unchanged, so the mapped value keeps the input's version and variant.
                key[7]&=15;key[8]&=63;
                for(int i=0;i<bytes.Length;i++)bytes[i]^=key[i];
            }
            return new Guid(bytes).ToString("D");
        }
        /// <summary>
        /// An identity pinned on the record wins; otherwise it is derived back from the remote id.
        /// </summary>
        private string IdentityOf(CloudRecord record)=>record.LocalIdentity??MapNoteId(record.RemoteId);
        /// <summary>
        /// Reports a deleted note only when the name's record is marked deleted and the file's
        /// sidecar SyncId still equals that record's identity. A new file that reuses the name
        /// carries another identity and is not treated as deleted.
        /// </summary>
        internal bool IsTombstonedFile(string name)
        {
            if(Session==null||state==null||!state.Notes.TryGetValue(name,out var record)||!record.Deleted)return false;
            return IdentityOf(record)==Storage.Metadata(PathOf(name)).SyncId;
        }
        /// <summary>
        /// Passes when the record has no pinned identity, when the file is gone, or when the
        /// sidecar SyncId still equals the pinned one. Upload checks it both before and after
        /// exporting, so a file replaced during an await is caught.
        /// </summary>
        private static bool IdentityStillMatches(string path,CloudRecord record)=>
            record.LocalIdentity==null||!File.Exists(path)||record.LocalIdentity==Storage.Metadata(path).SyncId;
        /// <summary>
        /// A compare-and-set on the sidecar's SyncId. It re-reads metadata from disk and writes
        /// only when that copy still holds the SyncId in the caller's snapshot; it throws
        /// IOException if the file vanished or the identity changed underneath. Only SyncId changes
        /// in the fresh copy. The caller's snapshot is updated too, so later checks in the same
        /// pass compare against the written value.
        /// </summary>
        private static void WriteIdentity(string path,NoteMetadata metadata,string identity)
        {
            if(identity==metadata.SyncId)return;
            if(!File.Exists(path))throw new IOException("便签位置已变化，稍后重新同步。");
            var current=Storage.Metadata(path);
            if(current.SyncId!=metadata.SyncId)throw new IOException("便签标识已变化，稍后重新同步。");
            current.SyncId=identity;
            Storage.WriteText(path+".meta.json",JsonConvert.SerializeObject(current));
            metadata.SyncId=identity;
        }
        /// <summary>
        /// After a conflict copy the record holds the copy's new LocalIdentity and keeps the old
        /// one in PreviousConflictIdentity. The file is moved to the new identity only if its
        /// SyncId is missing or still the old value; a file that meanwhile got another identity
        /// keeps it. The marker is cleared either way, and callers persist.
        /// </summary>
        private static void FinishConflictIdentity(string path,CloudRecord record,NoteMetadata metadata)
        {
            if(metadata.SyncId==null||metadata.SyncId==record.PreviousConflictIdentity)
                WriteIdentity(path,metadata,record.LocalIdentity);
            record.PreviousConflictIdentity=null;
        }
        /// <summary>
        /// Runs on a worker thread from DiscoverDirectoryNotes and scans only top-level .rtf files.
        /// A sidecar that is missing, locked or malformed yields a null identity rather than
        /// failing the scan. Keys are bare file names.
        /// </summary>
        private static Dictionary<string,string> ReadDirectoryIdentities(string directory,CancellationToken cancel)
        {
            var identities=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            foreach(string file in Directory.EnumerateFiles(directory,"*.rtf"))
            {
                cancel.ThrowIfCancellationRequested();
                string identity=null;
                try{identity=JsonConvert.DeserializeObject<NoteMetadata>(File.ReadAllText(file+".meta.json"))?.SyncId;}
                catch(Exception error) when(error is IOException||error is UnauthorizedAccessException||error is JsonException){}
                identities.Add(Path.GetFileName(file),identity);
            }
            return identities;
        }
        /// <summary>
        /// Reconciles files in the notes directory with state.Notes in three rounds: collect
        /// identities, check records against their files, then give every file a unique identity
        /// and a record, reattaching records whose files were renamed. It returns true when a file
        /// has a GUID identity but no record or an unsynced zero-revision record, so the caller
        /// pulls before uploading anything that may already exist remotely.
        /// </summary>
        private async Task<bool> DiscoverDirectoryNotes(CancellationToken cancel)
        {
            // Snapshots taken before the first await; CheckUnchanged compares against them.
            string directory=DirectoryPath,user=Session.UserId;var expectedState=state;
            // Called after every await. It aborts the discovery as cancelled if privacy mode
            // turned on, the token fired, or the state object, user or directory changed
            // meanwhile, for example when SwitchNoteDirectory swapped the state.
            void CheckUnchanged()
            {
                CheckSyncAllowed(cancel);
                if(!ReferenceEquals(state,expectedState)||Session?.UserId!=user||
                   !string.Equals(DirectoryPath,directory,StringComparison.OrdinalIgnoreCase))
                    throw new OperationCanceledException(cancel);
            }
            // The state is checked again after the scan, because the awaited work lets other code
            // change it.
            var identities=await Task.Run(()=>ReadDirectoryIdentities(directory,cancel),cancel);
            CheckUnchanged();
            var local=new Dictionary<string,NoteMetadata>(StringComparer.OrdinalIgnoreCase);
            var slice=Stopwatch.StartNew();
            foreach(var entry in identities)
            {
                // Files that belong to another account are left alone.
                if(!CloudStore.BelongsTo(entry.Key,user))continue;
                // Fast path: when the sidecar identity equals the record's pinned identity and no
                // conflict is in progress, only the SyncId is kept. Otherwise the full metadata is
                // read, and a file that vanished since the scan is dropped.
                if(entry.Value!=null&&state.Notes.TryGetValue(entry.Key,out var known)&&
                   known.LocalIdentity==entry.Value&&known.PreviousConflictIdentity==null)
                    local.Add(entry.Key,new NoteMetadata{SyncId=entry.Value});
                else
                {
                    string file=PathOf(entry.Key);
                    if(File.Exists(file))local.Add(entry.Key,Storage.Metadata(file));
                }
                // After every 10 ms of work the loop yields briefly so a large folder does not
                // hold the thread, then re-checks that nothing it depends on changed.
                if(slice.ElapsedMilliseconds>=10){await Task.Delay(1,cancel);CheckUnchanged();slice.Restart();}
            }
            var occupied=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool changed=false,lookForRemote=false;
            foreach(var item in local)
            {
                if(slice.ElapsedMilliseconds>=10){await Task.Delay(1,cancel);CheckUnchanged();slice.Restart();}
                if(!state.Notes.TryGetValue(item.Key,out var record))continue;
                // When a conflict identity is pending, or the pinned identity differs from the
                // file's, the snapshot is confirmed against the disk first; a mismatch aborts the
                // pass rather than acting on stale data.
                if(record.PreviousConflictIdentity!=null||
                   record.LocalIdentity!=null&&item.Value.SyncId!=null&&record.LocalIdentity!=item.Value.SyncId)
                {
                    string file=PathOf(item.Key);
                    if(!File.Exists(file)||Storage.Metadata(file).SyncId!=item.Value.SyncId)
                        throw new IOException("便签标识已变化，稍后重新同步。");
                }
                if(record.PreviousConflictIdentity!=null){FinishConflictIdentity(PathOf(item.Key),record,item.Value);changed=true;}
                // The file now carries a different valid GUID than the record is pinned to, so it
                // is another note. The record moves to a free cloud-<remoteId>.rtf name, adding a
                // random suffix until no record or file family uses it, which frees this name for
                // the new note. Mutating state.Notes is fine here because the loop walks the local
                // dictionary.
                if(record.LocalIdentity!=null&&Guid.TryParseExact(item.Value.SyncId,"D",out var parsed)&&record.LocalIdentity!=parsed.ToString())
                {
                    string target="cloud-"+record.RemoteId+".rtf";
                    while(state.Notes.ContainsKey(target)||CloudStore.NoteFamilyExists(PathOf(target)))
                        target="cloud-"+record.RemoteId+"-"+Guid.NewGuid().ToString("N")+".rtf";
                    state.Notes.Add(target,record);state.Notes.Remove(item.Key);changed=true;
                }
            }
            // Records whose names had no file in this scan and are not waiting for deletion,
            // grouped by identity, so a note renamed on disk can be reattached to its old record.
            var moved=state.Notes.Where(pair=>!local.ContainsKey(pair.Key)&&!pair.Value.DeleteRequested)
                .ToLookup(pair=>IdentityOf(pair.Value),StringComparer.OrdinalIgnoreCase);
            // Names that already have a record go first, then alphabetical order, so existing
            // records claim their identities in occupied before newcomers. For example, of two
            // files carrying the same identity, the tracked one keeps it and the copy receives a
            // fresh GUID.
            foreach(string name in local.Keys.OrderByDescending(key=>state.Notes.ContainsKey(key)).ThenBy(key=>key,StringComparer.OrdinalIgnoreCase))
            {
                if(slice.ElapsedMilliseconds>=10){await Task.Delay(1,cancel);CheckUnchanged();slice.Restart();}
                string path=PathOf(name);
                var metadata=local[name];
                state.Notes.TryGetValue(name,out var record);
                // The fast path kept only the SyncId, so full metadata is re-read whenever the
                // record does not already confirm it; a vanished file is skipped and a changed
                // identity aborts.
                if(record==null||record.LocalIdentity!=metadata.SyncId)
                {
                    if(!File.Exists(path))continue;
                    metadata=Storage.Metadata(path);
                    if(local[name].SyncId!=metadata.SyncId)throw new IOException("便签标识已变化，稍后重新同步。");
                }
                // Only a well-formed GUID in "D" form counts, normalised to lower case; anything
                // else becomes null.
                string identity=Guid.TryParseExact(metadata.SyncId,"D",out var parsed)?parsed.ToString():null;
                // A remote copy may exist when the file has a real identity but no record, or a
                // record that was never uploaded, never marked empty-only and has no queued
                // operation.
                if(identity!=null&&(record==null||record.Revision==0&&!record.LocalOnlyEmpty&&record.Pending==null))
                    lookForRemote=true;
                // A file lacking a readable identity inherits its live record's identity.
                if(identity==null&&record!=null&&!record.Deleted)identity=IdentityOf(record);
                // A missing or already-claimed identity is replaced by a new random GUID, which is
                // then claimed too.
                if(identity==null||!occupied.Add(identity)){identity=Guid.NewGuid().ToString();occupied.Add(identity);}
                WriteIdentity(path,metadata,identity);
                if(record==null)
                {
                    // A default pair has a null Key when no moved record matches; the ContainsKey
                    // check skips records already reattached or removed earlier in this loop.
                    var match=moved[identity].FirstOrDefault(entry=>state.Notes.ContainsKey(entry.Key));
                    if(match.Key!=null){record=match.Value;state.Notes.Remove(match.Key);}
                }
                // A new record is made when none exists, or when the existing one is a finished
                // deletion of a different note. CheckExistingHead is set only when the identity
                // was parsed from the file, because parsed stays empty when the parse failed and
                // the identity came from the record or a new GUID.
                if(record==null||record.Deleted&&!record.DeleteRequested&&record.Pending==null&&IdentityOf(record)!=identity)
                    record=new CloudRecord{RemoteId=MapNoteId(identity),CheckExistingHead=parsed!=Guid.Empty};
                // Maps the name to the record and pins the identity, marking the state changed
                // only when something actually differs.
                if(!state.Notes.TryGetValue(name,out var current)||!ReferenceEquals(current,record)||record.LocalIdentity!=identity)
                {state.Notes[name]=record;record.LocalIdentity=identity;changed=true;}
            }
            // All changes from the pass are saved in one write.
            if(changed)Persist();
            return lookForRemote;
        }

        /// <summary>
        /// Returns the UI status for a note, or null for notes outside the signed-in account.
        /// Checks run in priority order: no session, foreign owner, re-login needed, untracked,
        /// active transfer, failure, empty local-only, then synced or pending.
        /// </summary>
        internal string NoteStatus(string name)
        {
            name=Path.GetFileName(name);
            if(Session==null)return CloudStore.IsRecoveredLocal(name)?"仅本地":null;
            if(!CloudStore.BelongsTo(name,Session.UserId))return null;
            if(NeedsLogin)return "需重新登录";
            CloudRecord record; if(state==null||!state.Notes.TryGetValue(name,out record))return "待同步";
            // Failure and local-only states count only while the file's quick stamp still equals
            // the stamp recorded with them, so any later save turns the note back to pending.
            string stamp=CloudStore.QuickStamp(PathOf(name));
            if(activeFile==name)return "同步中";
            if(record.LastError!=null&&record.ErrorStamp==stamp)return "同步失败";
            if(record.LocalOnlyEmpty&&record.LocalStamp==stamp)return "仅本地";
            // Synced means at least one revision, no queued operation or deletion, and a file
            // unchanged since the last acknowledged stamp.
            return record.Revision>0&&record.Pending==null&&!record.DeleteRequested&&record.LocalStamp==stamp?"已同步":"待同步";
        }
        internal string NoteError(string name)
        {
            name=Path.GetFileName(name);
            // Returns the stored error only while NoteStatus still reports a failure for this
            // exact file state.
            return NoteStatus(name)!="同步失败"||!state.Notes.TryGetValue(name,out var record)?null:record.LastError;
        }
        internal string NoteSourceDevice(string name)
        {
            name=Path.GetFileName(name);
            // Only notes with at least one synced revision report their originating device.
            return Session==null||!CloudStore.BelongsTo(name,Session.UserId)||state==null||!state.Notes.TryGetValue(name,out var record)||record.Revision<=0?null:record.SourceDevice;
        }
        internal DateTime? NoteCreatedAtUtc(string name,DateTime? localCreatedAtUtc=null)
        {
            name=Path.GetFileName(name);
            // For a synced, undeleted note, the cloud content time wins, then the caller's local
            // time, then the service's creation time; every other case returns the caller's local
            // value unchanged.
            return Session==null||!CloudStore.BelongsTo(name,Session.UserId)||state==null||!state.Notes.TryGetValue(name,out var record)||record.Revision<=0||record.Deleted?localCreatedAtUtc:record.ContentCreatedAtUtc??localCreatedAtUtc??record.ServiceCreatedAtUtc;
        }
        /// <summary>
        /// The gatekeeper for every history call: it needs an active login and a synced, undeleted,
        /// not-being-deleted record whose remote id is a GUID, and throws InvalidOperationException
        /// with a user-facing message otherwise.
        /// </summary>
        private CloudRecord HistoryRecord(string name)
        {
            if(disposed||Storage.Incognito||Session==null||NeedsLogin)
                throw new InvalidOperationException("请登录后查看已同步便签的历史版本。");
            if(state==null||!CloudStore.BelongsTo(name,Session.UserId)||!state.Notes.TryGetValue(name,out var record)||record.Revision<=0||record.Deleted||record.DeleteRequested||!Guid.TryParse(record.RemoteId,out _))
                throw new InvalidOperationException("这张便签同步后可查看历史版本。");
            return record;
        }
        /// <summary>Scope a cross-device history read to the account session that started it.</summary>
        private async Task<T> ReadDuringAccountSession<T>(CancellationToken cancel,Func<CancellationToken,Task<T>> read)
        {
            // The caller's token is linked with the account token captured now. A cancellation
            // caused only by the account changing becomes an InvalidOperationException asking to
            // reopen history, while the caller's own cancellation stays an
            // OperationCanceledException. The check after the await discards a result that arrives
            // after either token fired.
            var session=accountLifetime.Token;
            using(var request=CancellationTokenSource.CreateLinkedTokenSource(cancel,session)){
                try{var value=await read(request.Token);request.Token.ThrowIfCancellationRequested();return value;}
                catch(OperationCanceledException) when(session.IsCancellationRequested&&!cancel.IsCancellationRequested)
                {throw new InvalidOperationException("便签或账号已变更，请重新打开历史。");}
            }
        }
        /// <summary>
        /// Reads one page of a note's versions, older than before when it is given. A 404 not_found
        /// becomes an empty list. After the await, the same state object and remote id must still
        /// be in place, or the page is refused.
        /// </summary>
        internal async Task<JArray> ReadNoteVersions(string name,long? before,CancellationToken cancel)
        {
            var account=state;
            var record=HistoryRecord(name);
            string id=record.RemoteId;
            // The revision is formatted invariantly so the query never carries culture-specific
            // digits.
            string query=before==null?"":"?before="+before.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            JObject response;
            try{response=await ReadDuringAccountSession(cancel,token=>api.Json("/notes/"+id+"/versions"+query,null,Session.Token,null,token));}
            catch(CloudApiException error)when(error.Status==404&&error.Code=="not_found"){response=new JObject{["versions"]=new JArray()};}
            if(!ReferenceEquals(state,account)||HistoryRecord(name).RemoteId!=id)throw new InvalidOperationException("便签或账号已变更，请重新打开历史。");
            var versions=response["versions"] as JArray;
            // Every entry must belong to this note, have a positive revision that is strictly
            // below before when paging, and carry a document object; one bad entry rejects the
            // whole page.
            if(versions==null||versions.Any(value=>value.Value<string>("id")!=id||value.Value<long>("revision")<=0||(before!=null&&value.Value<long>("revision")>=before.Value)||!(value?["document"] is JObject)))
                throw new InvalidDataException("云端历史版本数据无效。");
            return versions;
        }
        /// <summary>
        /// Converts a version's document into native note content for display. It checks the note
        /// id before and after the import so a preview never crosses into another note or account.
        /// </summary>
        internal async Task<string> PreviewNoteVersion(string name,JObject version,CancellationToken cancel)
        {
            var account=state;
            string id=version.Value<string>("id");
            if(HistoryRecord(name).RemoteId!=id)throw new InvalidOperationException("请重新打开这张便签的历史。");
            var native=await ReadDuringAccountSession(cancel,token=>CloudDocuments.Import((JObject)version["document"],api,Session.Token,token));
            if(!ReferenceEquals(state,account)||HistoryRecord(name).RemoteId!=id)throw new InvalidOperationException("便签或账号已变更，请重新打开历史。");
            return native;
        }
        /// <summary>
        /// Asks the server to restore an older revision and installs the resulting head. It holds
        /// gate so no sync pass runs concurrently. It returns false without sending when the local
        /// note has already moved past the revision the user was viewing, and true only when the
        /// server reports the restore as applied.
        /// </summary>
        internal async Task<bool> RestoreNoteVersion(string name,string id,long revision,long fromRevision,string operationId,CancellationToken cancel)
        {
            var account=state;await gate.WaitAsync(cancel);
            try{
                var current=HistoryRecord(name);
                if(!ReferenceEquals(state,account)||current.RemoteId!=id)throw new InvalidOperationException("便签或账号已变更，请重新打开历史。");
                // Example: history was opened at revision 5 and a sync then brought revision 6;
                // current.Revision 6 > 5, so nothing is sent.
                if(current.Revision>revision)return false;
                string path=PathOf(name);
                // The local file must match its last acknowledged hash, or the restore would
                // overwrite unsynced edits.
                if(!File.Exists(path)||!await CanInstall(path,current,cancel))throw new InvalidOperationException("这张便签有未同步的本机修改，请先同步再恢复。");
                CheckSyncAllowed(cancel);
                var operation=new JObject{
                    ["operationId"]=operationId,
                    ["noteId"]=id,
                    ["baseRevision"]=revision,
                    ["fromRevision"]=fromRevision,
                    ["action"]="restore_version"};
                var body=new JObject{["operations"]=new JArray(operation)};
                var response=await api.Json("/sync/push",body,Session.Token,null,cancel);
                CheckSyncAllowed(cancel);
                var result=(JObject)response["results"]?[0]??throw new IOException("恢复响应无效，请重试。");
                if(!(result["note"] is JObject remote)||remote.Value<string>("id")!=id)
                    throw new IOException("恢复响应无效，请重试。");
                // The returned head goes through Receive, which installs it and records any
                // failure the same way a pulled change would.
                await Receive(remote,cancel);return result.Value<string>("status")=="applied";
            }finally{gate.Release();}
        }
        /// <summary>
        /// Accepts either a date value Json.NET already parsed, or an ISO-8601 string with up to
        /// seven fractional digits; a string without an offset is taken as UTC. Anything else
        /// returns null.
        /// </summary>
        private static DateTime? ReadCreationTime(JToken value)
        {
            if(value is JValue time&&time.Type==JTokenType.Date)
            {
                if(time.Value is DateTime utc)return utc.ToUniversalTime();
                if(time.Value is DateTimeOffset offset)return offset.UtcDateTime;
            }
            if(value!=null&&value.Type==JTokenType.String&&DateTimeOffset.TryParseExact(value.Value<string>(),
                "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal,
                out var parsed))return parsed.UtcDateTime;
            return null;
        }
        /// <summary>
        /// A field missing or unreadable in the response keeps the stored value; the result says
        /// whether either time changed.
        /// </summary>
        private static bool CaptureCreationTimes(CloudRecord record,JObject remote)
        {
            var content=ReadCreationTime(remote["contentCreatedAt"])??record.ContentCreatedAtUtc;
            var service=ReadCreationTime(remote["createdAt"])??record.ServiceCreatedAtUtc;
            bool changed=content!=record.ContentCreatedAtUtc||service!=record.ServiceCreatedAtUtc;
            record.ContentCreatedAtUtc=content;record.ServiceCreatedAtUtc=service;
            return changed;
        }
        /// <summary>
        /// Writes the best known creation time into the note's sidecar. For a conflict copy only
        /// the cloud times count; otherwise the cloud content time, then the local creation time,
        /// then the service time. Nothing happens in privacy mode, for deleted records, for missing
        /// files, or when no cloud time is known. I/O and access errors are ignored.
        /// </summary>
        private static void CacheCreationTime(string path,CloudRecord record,bool conflictCopy=false)
        {
            if(Storage.Incognito||record.Deleted||!File.Exists(path)||
               (record.ContentCreatedAtUtc==null&&record.ServiceCreatedAtUtc==null))return;
            try
            {
                var metadata=Storage.Metadata(path);
                var created=conflictCopy
                    ?record.ContentCreatedAtUtc??record.ServiceCreatedAtUtc
                    :record.ContentCreatedAtUtc??Storage.NoteCreatedAtUtc(path,metadata)??
                     record.ServiceCreatedAtUtc;
                if(metadata.CreatedAtUtc==created)return;
                metadata.CreatedAtUtc=created;
                Storage.WriteText(path+".meta.json",JsonConvert.SerializeObject(metadata));
            }
            catch(Exception error) when(error is IOException||error is UnauthorizedAccessException){}
        }
        /// <summary>
        /// Sets SourceDevice once; later responses never overwrite it. It returns true only when
        /// this call set it, which tells Apply to persist.
        /// </summary>
        private static bool CaptureSourceDevice(CloudRecord record,JObject remote)
        {
            if(record.SourceDevice!=null||!(remote["sourceDevice"] is JObject source))return false;
            string kind=source["kind"]?.Type==JTokenType.String?(string)source["kind"]:null;
            // Web-created notes get a fixed label; desktop ones use the reported machine name.
            if(kind=="web")
                record.SourceDevice="网页端";
            if(kind=="desktop")
            {
                string name=source["name"]?.Type==JTokenType.String?(string)source["name"]:"";
                // Creator labels become local titlebar text; keep a non-empty one-line value.
                name=new string(name.Where(c=>!char.IsControl(c)&&
                    char.GetUnicodeCategory(c)!=System.Globalization.UnicodeCategory.Format)
                    .Take(120).ToArray()).Trim();
                if(name.Length>0)record.SourceDevice=name;
            }
            return record.SourceDevice!=null;
        }
        /// <summary>
        /// state is the current account's CloudState for the current notes directory and is null
        /// while signed out; nearly every method dereferences it after checking Session.
        /// </summary>
        private readonly CloudApi api; private CloudState state;
        private readonly Func<IEnumerable<ICloudNote>> openNotes;
        /// <summary>
        /// Ticks every second, but a pass starts only when the schedule says one is due.
        /// </summary>
        private readonly DispatcherTimer timer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};
        /// <summary>
        /// Each is a single-slot semaphore. Sign-in and sign-out take gate and then authGate, while
        /// EnsureAccess takes only authGate, so token renewal can run inside a pass.
        /// </summary>
        private readonly SemaphoreSlim gate=new SemaphoreSlim(1,1),authGate=new SemaphoreSlim(1,1);
        private readonly bool automaticSync;
        private readonly SyncSchedule schedule=new SyncSchedule();
        /// <summary>
        /// running is the cancellation source of the pass in progress, and is null between passes.
        /// </summary>
        private CancellationTokenSource running,accountLifetime=new CancellationTokenSource();
        private bool disposed,retryTodos;
        /// <summary>
        /// Until this time, a session without a refresh token keeps using its old token instead of
        /// asking again for an upgrade the server answered with 404.
        /// </summary>
        private DateTime legacyUpgradeRetryUtc;
        /// <summary>
        /// Incremented after every renewal request that was actually sent. Together with
        /// lastAuthFailure it lets callers that queued behind a failing request rethrow its error
        /// instead of sending another.
        /// </summary>
        private int authAttempt;
        private Exception lastAuthFailure;
        private string activeFile,todoStatus;
        private Guid? avatarVersion;
        private CancellationTokenSource avatarDownload;
        internal CloudSync(CloudApi api=null,bool start=true,Func<IEnumerable<ICloudNote>> openNotes=null)
        {
            this.api=api??new CloudApi();Current=this;
            this.openNotes=openNotes??DefaultOpenNotes;automaticSync=start;
            this.api.AccessToken=cancel=>EnsureAccess(null,cancel);
            this.api.RenewAccessToken=(rejected,cancel)=>EnsureAccess(rejected,cancel);
            RestoreSavedSession();
            TodoStore.Changed+=TodoChanged;
            // The schedule also decides whether a due pass uploads or only downloads.
            timer.Tick+=async(s,e)=>{var now=DateTime.UtcNow;if(schedule.IsDue(now))await RunSync(schedule.UploadDue(now),false);};
            UpdateTimer();
        }
        /// <summary>
        /// Status changes always; listeners are skipped once disposed.
        /// </summary>
        private void Update(string status){Status=status;if(!disposed)Changed?.Invoke();}
        /// <summary>
        /// A session that cannot be read leaves the app signed out but asking for login, while
        /// local notes stay in place. A state that cannot be read keeps the session and shows the
        /// error.
        /// </summary>
        private void RestoreSavedSession()
        {
            try{Session=CloudStore.ReadSession();}
            catch(Exception error)
            {
                Session=null;CloudStore.UserId=null;state=null;NeedsLogin=true;
                Status="无法读取账号凭据。本机便签已保留，请登录原账号。";
                Program.LogError(error);return;
            }
            CloudStore.UserId=Session?.UserId;
            try
            {
                state=Session==null?null:CloudStore.ReadState(Session.UserId);
                NeedsLogin=Session?.ReauthenticationRequired??false;
                Status=Storage.Incognito?PrivacyPausedStatus:(Session==null?"未登录":NeedsLogin?"登录已失效，本机内容已保留，请重新登录":"已登录，等待连接云端");
            }
            catch(Exception error){Status=error.Message;NeedsLogin=true;}
        }
        /// <summary>
        /// Error codes meaning the credential itself cannot be renewed; callers then switch to
        /// re-login instead of retrying.
        /// </summary>
        private static bool InvalidCredential(CloudApiException error)=>
            error.Code=="session_revoked"||error.Code=="refresh_expired"||error.Code=="refresh_revoked"||
            error.Code=="refresh_reused"||error.Code=="account_disabled"||error.Code=="invalid_credentials"||
            error.Code=="session_expired"||error.Code=="legacy_expired";
        /// <summary>
        /// Throws OperationCanceledException when the token fired or privacy mode is on, so privacy
        /// mode stops network work like a cancellation.
        /// </summary>
        private static void CheckSyncAllowed(CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            if(Storage.Incognito)throw new OperationCanceledException(PrivacyPausedStatus);
        }
        internal bool CanUseAccountTransfer=>TransferLoginAvailable(Session);
        /// <summary>
        /// Requests a browser handoff code without an access token. The work is linked to the
        /// account lifetime, so it stops if the account changes mid-request.
        /// </summary>
        internal async Task<string> IssueBrowserProfileCode(string challenge,CancellationToken cancel)
        {
            using(var scope=CancellationTokenSource.CreateLinkedTokenSource(cancel,AccountLifetimeToken))
            {
                CheckSyncAllowed(scope.Token);
                var response=await api.Json("/auth/browser-handoff",new{challenge},null,null,scope.Token);
                CheckSyncAllowed(scope.Token);
                return response.Value<string>("code");
            }
        }
        /// <summary>
        /// Transfer is offered only by the live instance, with a configured API, privacy mode off,
        /// and a valid current login using protocol version 2 whose session id parses as a GUID.
        /// </summary>
        private bool TransferLoginAvailable(CloudSession login)=>ReferenceEquals(Current,this)&&!disposed&&
            api.IsConfigured&&!Storage.Incognito&&!NeedsLogin&&login!=null&&login.ProtocolVersion==2&&
            !login.ReauthenticationRequired&&Guid.TryParse(login.SessionId,out _);
        /// <summary>
        /// Throws unless the expected session has the same user and session id as the current
        /// login, and returns the account token so callers can stop when that login ends.
        /// </summary>
        internal CancellationToken AccountTransferLifetime(CloudSession expected)
        {
            var login=Session;
            if(!TransferLoginAvailable(login)||expected==null||expected.UserId!=login.UserId||expected.SessionId!=login.SessionId)
                throw new InvalidOperationException("请在两台电脑登录同一个小羊账号后重试。");
            return accountLifetime.Token;
        }
        /// <summary>
        /// Re-checks the expected login before and after every await, so a response never reaches a
        /// different account. An access_expired reply is retried once, passing the rejected token
        /// so EnsureAccess renews instead of returning it again.
        /// </summary>
        internal async Task<JObject> AccountTransferRequest(System.Net.Http.HttpMethod method,string path,
            CloudSession expected,object body,CancellationToken cancel)
        {
            AccountTransferLifetime(expected);
            string token=await EnsureAccess(null,cancel);
            AccountTransferLifetime(expected);
            JObject response;
            try{response=await api.TransferJson(method,path,body,token,cancel);}
            catch(CloudApiException error)when(error.Status==401&&error.Code=="access_expired")
            {
                AccountTransferLifetime(expected);
                token=await EnsureAccess(token,cancel);
                AccountTransferLifetime(expected);
                response=await api.TransferJson(method,path,body,token,cancel);
            }
            AccountTransferLifetime(expected);
            return response;
        }
        /// <summary>
        /// The new source is installed before the old one is cancelled, so cancellation callbacks
        /// that read AccountLifetimeToken already see the fresh token.
        /// </summary>
        private void ResetAccountLifetime()
        {var previous=accountLifetime;accountLifetime=new CancellationTokenSource();previous.Cancel();previous.Dispose();}
        /// <summary>
        /// Keeps the user id and device id but strips every token and pending request id, then
        /// marks the session for re-authentication and saves it. Local notes and state stay tied to
        /// the account until the user signs in again.
        /// </summary>
        private void RequireLogin()
        {
            if(Session==null)return;
            var expired=Session.Copy();expired.Token=expired.RefreshToken=expired.PendingRefreshToken=null;
            expired.PendingUpgradeRequestId=expired.PendingRefreshRequestId=null;
            expired.ReauthenticationRequired=true;Session=expired;NeedsLogin=true;ResetAccountLifetime();ClearAvatar();
            CloudStore.SaveSession(expired);Update("登录已失效，本机内容已保留，请重新登录");
        }
        /// <summary>
        /// Returns a usable access token, renewing it when needed. Sessions with a refresh token
        /// use /auth/desktop/refresh; older sessions without one are upgraded through
        /// /auth/desktop/upgrade. Only one renewal runs at a time under authGate. Any request id is
        /// saved before it is sent, so a crash or timeout resends the same id instead of spending
        /// the refresh token twice.
        /// </summary>
        private async Task<string> EnsureAccess(string rejectedToken,CancellationToken cancel)
        {
            api.EnsureConfigured();
            // Read before waiting on authGate, so a renewal that finishes while this caller waits
            // can be detected.
            int observedAttempt=Volatile.Read(ref authAttempt);
            await authGate.WaitAsync(cancel);bool attempted=false;
            try
            {
                CheckSyncAllowed(cancel);
                var current=Session;if(disposed)throw new OperationCanceledException();
                if(current==null||NeedsLogin||current.ReauthenticationRequired)throw new CloudApiException(401,"请重新登录，本机内容已保留。","session_revoked");
                bool useRefresh=!string.IsNullOrEmpty(current.RefreshToken);bool upgraded=!string.IsNullOrEmpty(current.PendingRefreshRequestId);
                // The cached token is returned only in refresh mode, with no renewal pending, a
                // 43-character token, more than 45 seconds left, and not the token the server just
                // rejected.
                if(useRefresh&&!upgraded&&current.Token?.Length==43&&current.ExpiresUtc>DateTime.UtcNow.AddSeconds(45)&&(rejectedToken==null||rejectedToken!=current.Token))
                return current.Token;
                // A session without a refresh token cannot be renewed once expired, so it falls
                // back to re-login.
                if(!useRefresh&&current.ExpiresUtc<=DateTime.UtcNow){RequireLogin();throw new CloudApiException(401,"原有登录已过期，请重新登录。","legacy_expired");}
                if(useRefresh&&!upgraded&&current.RefreshExpiresUtc<=DateTime.UtcNow){RequireLogin();throw new CloudApiException(401,"长期未连接云端，请重新登录。","refresh_expired");}
                // While the upgrade backoff lasts, the old token is used unless the server has
                // just rejected it.
                if(!useRefresh&&legacyUpgradeRetryUtc>DateTime.UtcNow&&rejectedToken==null)return current.Token;
                // When a renewal happened while this caller waited and it failed, the same
                // exception is rethrown with its original stack. Example: two requests queue, the
                // first gets refresh_revoked, and the second sees authAttempt changed and throws
                // that error without a new request.
                if(observedAttempt!=authAttempt&&lastAuthFailure!=null)ExceptionDispatchInfo.Capture(lastAuthFailure).Throw();
                attempted=true;lastAuthFailure=null;
                var requested=current.Copy();JObject body;
                if(useRefresh)
                {
                    // On the first attempt the request id and the token being spent are saved
                    // before sending. A pending id (upgraded) means an earlier attempt never
                    // finished, so that exact request is resent.
                    if(!upgraded)
                    {
                        requested.PendingRefreshRequestId=Guid.NewGuid().ToString();
                        requested.PendingRefreshToken=requested.RefreshToken;
                        CloudStore.SaveSession(requested);Session=requested;
                    }
                    Session=requested;
                    body=await api.Json("/auth/desktop/refresh",new{refreshToken=requested.PendingRefreshToken,requestId=requested.PendingRefreshRequestId},null,null,cancel);
                }
                else
                {
                    // The legacy upgrade keeps its request id and device id the same way, so a
                    // retried upgrade names the same request and device.
                    if(string.IsNullOrEmpty(requested.PendingUpgradeRequestId))
                    {
                        requested.PendingUpgradeRequestId=Guid.NewGuid().ToString();
                        requested.DeviceId=requested.DeviceId??Guid.NewGuid().ToString();
                        CloudStore.SaveSession(requested);Session=requested;
                    }
                    Session=requested;
                    try{body=await api.Json("/auth/desktop/upgrade",new{requestId=requested.PendingUpgradeRequestId,deviceName=Environment.MachineName,deviceId=requested.DeviceId},requested.Token,null,cancel);}
                    catch(CloudApiException error)when(error.Status==404)
                    {
                        CheckSyncAllowed(cancel);
                        // A 404 means the server offers no upgrade; retries wait five minutes. The
                        // old token is returned unless it was the one rejected, in which case the
                        // error propagates.
                        legacyUpgradeRetryUtc=DateTime.UtcNow.AddMinutes(5);if(rejectedToken!=null)throw;return requested.Token;
                    }
                }
                CheckSyncAllowed(cancel);
                var updated=CloudSession.FromResponse(body,requested.DeviceId);
                // A response for another user, or in refresh mode for another session, forces
                // re-login rather than switching accounts.
                if(updated.UserId!=requested.UserId||(useRefresh&&updated.SessionId!=requested.SessionId)){RequireLogin();throw new InvalidDataException("续期账号校验不一致，已停止同步。");}
                // Sign-in, sign-out or a forced re-login during the request replaced Session, so
                // the result is discarded.
                if(disposed||!ReferenceEquals(Session,requested))throw new OperationCanceledException();
                CloudStore.SaveSession(updated);Session=updated;return updated.Token;
            }
            catch(CloudApiException error)
            {
                // Only errors from requests actually sent are shared with waiters; an unrenewable
                // credential forces re-login unless the caller cancelled or privacy mode is on.
                if(attempted)lastAuthFailure=error;
                if(InvalidCredential(error)&&!cancel.IsCancellationRequested&&!Storage.Incognito)RequireLogin();
                throw;
            }
            catch(Exception error)
            {
                // Cancellations are not stored, so one cancelled caller does not fail the others.
                if(attempted&&!(error is OperationCanceledException))lastAuthFailure=error;
                throw;
            }
            finally
            {
                // Waiters compare against this counter, so it advances only when a request was
                // actually made.
                if(attempted)Interlocked.Increment(ref authAttempt);
                authGate.Release();
            }
        }
        /// <summary>
        /// Follows the current state's directory, falling back to the configured one when signed
        /// out or unset.
        /// </summary>
        private string DirectoryPath=>state?.LocalDirectory??CloudStore.CurrentNotesDirectory;
        /// <summary>
        /// A non-blocking take of gate: false while a pass or another gated operation runs. A true
        /// result must be paired with EndDirectoryChange.
        /// </summary>
        internal bool TryBeginDirectoryChange()=>gate.Wait(0);
        internal void EndDirectoryChange(){gate.Release();}
        /// <summary>
        /// Installs another directory's state, clears the hash cache and the schedule, and returns
        /// an action that puts back the previous state, status, login flag and last sync time.
        /// </summary>
        internal Action SwitchNoteDirectory(CloudState selected)
        {
            var previous=state;var lastSync=LastSyncUtc;string previousStatus=Status;bool neededLogin=NeedsLogin;
            state=selected;CloudStore.ClearHashCache();
            if(Session!=null)NeedsLogin=Session.ReauthenticationRequired;
            Status=Storage.Incognito?PrivacyPausedStatus:(Session==null?previousStatus:NeedsLogin?"请重新登录":"已登录，等待同步");
            LastSyncUtc=null;schedule.Reset();
            return()=>{state=previous;CloudStore.ClearHashCache();LastSyncUtc=lastSync;Status=previousStatus;NeedsLogin=neededLogin;schedule.Reset();};
        }
        /// <summary>
        /// Names come from persisted state, so anything with a directory part or without the .rtf
        /// extension is refused before it is joined to the notes directory.
        /// </summary>
        private string PathOf(string name)
        {
            if(name!=Path.GetFileName(name)||!name.EndsWith(".rtf",StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("同步索引中的文件名无效。");
            return Path.Combine(DirectoryPath,name);
        }
        /// <summary>
        /// Requires a signed-in Session; state is saved under its user id.
        /// </summary>
        private void Persist()=>CloudStore.SaveState(Session.UserId,state);

        /// <summary>
        /// Records produced as conflict copies get a suffix appended to their title.
        /// </summary>
        internal string DisplayTitle(string filename,string title)=>state!=null&&
            state.Notes.TryGetValue(filename,out var record)&&record.ConflictOf!=null?title+"（冲突副本）":title;

        internal void Saved(string path=null)
        {
            CloudStore.InvalidateHash(path);
            if(Session==null||Storage.Incognito||NeedsLogin)return;
            schedule.Saved(DateTime.UtcNow);
            if(!Busy)Update("本机已保存，等待同步");else if(!disposed)Changed?.Invoke();
        }
        private void TodoChanged(){Saved();}
        /// <summary>
        /// Any privacy change ends the account lifetime and clears the avatar. Entering privacy
        /// mode stops the timer and cancels the pass; leaving it resets the schedule and reloads
        /// the saved session if none is loaded.
        /// </summary>
        internal void ApplyPrivacyMode(){if(disposed)return;ResetAccountLifetime();ClearAvatar();if(Storage.Incognito)
                {UpdateTimer();running?.Cancel();Update(PrivacyPausedStatus);return;}
            schedule.Reset();
            if(Session==null){RestoreSavedSession();Changed?.Invoke();}
            else Update(NeedsLogin?"请重新登录":"已登录，等待同步");
            UpdateTimer();
        }
        /// <summary>
        /// Automatic sync runs only when enabled at construction, an API address is configured, and
        /// privacy mode is off.
        /// </summary>
        private void UpdateTimer(){if(automaticSync&&api.IsConfigured&&!Storage.Incognito)timer.Start();else timer.Stop();}
        /// <summary>
        /// All stops at the first editor that fails to save, and the result is false.
        /// </summary>
        internal static bool FlushOpen(){return OpenNotes().All(form=>form.SaveCurrentNoteSafe());}
        /// <summary>
        /// Materialised into an array so callers can iterate while editors close or reload.
        /// </summary>
        private static ICloudNote[] OpenNotes()=>(Current?.openNotes()??DefaultOpenNotes()).ToArray();
        private static IEnumerable<ICloudNote> OpenNotesAt(string fullPath)=>
            OpenNotes().Where(note=>string.Equals(note.FilePath,fullPath,StringComparison.OrdinalIgnoreCase));
        private static IEnumerable<ICloudNote> DefaultOpenNotes()=>Enumerable.Empty<ICloudNote>();

        /// <summary>
        /// Switches to the given account. It cancels the running pass and takes gate and then
        /// authGate so nothing else runs during the switch. Open notes are saved before anything
        /// changes, and the new state is loaded before the session is saved, so a failed read
        /// leaves the old account in place. The first sync runs after the gates are released,
        /// because RunSync takes gate itself.
        /// </summary>
        internal async Task SignIn(CloudSession session,CancellationToken cancel=default,bool waitForSync=true)
        {
            cancel.ThrowIfCancellationRequested();
            if(Storage.Incognito)throw new InvalidOperationException("无痕模式下不启用账号同步。");
            var requestedDuring=accountLifetime.Token;
            running?.Cancel();await gate.WaitAsync(cancel);
            try
            {
            await authGate.WaitAsync(cancel);
            try
            {
            // The captured account token fires if another sign-in, sign-out or privacy change
            // happened while this call waited on the gates; the switch is abandoned then.
            cancel.ThrowIfCancellationRequested();requestedDuring.ThrowIfCancellationRequested();
            if(Storage.Incognito)throw new InvalidOperationException("无痕模式下不启用账号同步。");
            if(!FlushOpen())throw new IOException("便签尚未保存，请先处理保存失败提示。");
            var loaded=CloudStore.ReadState(session.UserId);
            cancel.ThrowIfCancellationRequested();
            // The last sync time is kept only when the same user signs in again.
            CloudStore.SaveSession(session);if(Session?.UserId!=session.UserId)LastSyncUtc=null;
            Session=session;state=loaded;CloudStore.UserId=session.UserId;NeedsLogin=false;
            ResetAccountLifetime();ClearAvatar();retryTodos=false;todoStatus=null;legacyUpgradeRetryUtc=DateTime.MinValue;lastAuthFailure=null;
            TodoStore.AccountChanged();CloseOtherAccountNotes();Storage.NotifyNotesChanged();schedule.Reset();Update("已登录，等待同步");
            }finally{authGate.Release();}}finally{gate.Release();}
            if(waitForSync)await SyncNow();
        }
        /// <summary>
        /// Closes editors showing notes that the now-current account may not show.
        /// </summary>
        private static void CloseOtherAccountNotes()
        {
            foreach(var note in OpenNotes())
                if(note.FilePath!=null&&!CloudStore.CanShow(note.FilePath))note.Close();
        }
        /// <summary>
        /// The local sign-out happens first and stands regardless of the network. The server is
        /// then asked to revoke the login within three seconds, using the pending refresh token if
        /// a renewal was in flight. A failed revoke only changes the status. Both gates stay held
        /// until it finishes.
        /// </summary>
        internal async Task SignOut()
        {
            var requestedDuring=accountLifetime.Token;running?.Cancel();await gate.WaitAsync();await authGate.WaitAsync();
            try{requestedDuring.ThrowIfCancellationRequested();
                if(!FlushOpen())throw new IOException("便签尚未保存，暂不能退出账号。");
                var previous=Session;CloudStore.ClearSession();Session=null;state=null;CloudStore.UserId=null;NeedsLogin=false;LastSyncUtc=null;
                ResetAccountLifetime();ClearAvatar();retryTodos=false;todoStatus=null;schedule.Reset();
                TodoStore.AccountChanged();CloseOtherAccountNotes();Storage.NotifyNotesChanged();Update("已退出，本地副本仍保留在原目录");
                if(previous!=null)using(var revoke=new CancellationTokenSource(TimeSpan.FromSeconds(3)))
                {
                    try{
                if(previous.RefreshToken?.Length==43)
                    await api.Json("/auth/desktop/logout",new{refreshToken=previous.PendingRefreshToken??previous.RefreshToken},null,null,revoke.Token);
                else if(previous.Token?.Length==43)
                    await api.Json("/auth/logout",new{},previous.Token,null,revoke.Token);
                    }catch(Exception){Update("已在本机退出；网络未连接，云端设备可在官网撤销");}
                }
            }finally{authGate.Release();gate.Release();}
        }
        internal void Deleted(string path) => RequestDeletion(path,false);
        internal void DeleteFile(string path) => RequestDeletion(path,true);
        /// <summary>
        /// Untracked notes are simply deleted when asked. For tracked notes DeleteRequested is
        /// saved before the file is removed, and rolled back if either the save or the delete
        /// fails, so the flag and the file never disagree after a failure.
        /// </summary>
        private void RequestDeletion(string path,bool removeFile)
        {
            if(Storage.Incognito||Session==null||state==null||!CloudStore.BelongsTo(path,Session.UserId)||
               !state.Notes.TryGetValue(Path.GetFileName(path),out var record))
            {
                if(removeFile)File.Delete(path);return;
            }
            // Persist user intent before proving the account. A logged-out or failed network
            // then cannot return from a deliberate delete and resurrect the note on restart.
            bool previous=record.DeleteRequested;record.DeleteRequested=true;
            try{Persist();}
            catch{record.DeleteRequested=previous;throw;}
            if(removeFile)try{File.Delete(path);}catch{record.DeleteRequested=previous;Persist();throw;}
            schedule.Saved(DateTime.UtcNow);
            try{Update(NeedsLogin?"本机删除已保存，重新登录后继续同步":"删除操作等待同步");}
            catch(Exception error){Program.LogError(error);}
        }

        /// <summary>
        /// A manual pass always uploads; retryFailures also resends notes whose last error was not
        /// retryable.
        /// </summary>
        internal async Task SyncNow(bool retryFailures=false) => await RunSync(true,retryFailures);

        /// <summary>
        /// One full sync pass. It returns silently when disposed, already busy, signed out, in
        /// privacy mode or needing login, and when gate is held. Each note is handled inside its
        /// own try, so one note's failure is recorded on that record while the others continue. The
        /// finally block always reports the outcome and retry delay to the schedule and releases
        /// gate.
        /// </summary>
        private async Task RunSync(bool upload,bool retryFailures)
        {
            if(disposed||Busy||Session==null||Storage.Incognito||NeedsLogin)return;
            if(!api.IsConfigured){Update("此版本未配置服务地址，仅可使用本地功能。");return;}
            // A pass already holding gate, or a gated operation such as a sign-in, skips this
            // request instead of queuing it.
            if(!await gate.WaitAsync(0))return;
            Busy=true;running=new CancellationTokenSource();var cancel=running.Token;TimeSpan? retryDelay=null;
            try
            {
            // Returning from inside the try still reaches the finally block, which schedules the
            // two-second retry.
            if(OpenNotes().Any(form=>form.IsImeComposing))
            {Update("正在输入，稍后同步");retryDelay=TimeSpan.FromSeconds(2);return;}
            if(!FlushOpen())throw new IOException("本机保存未完成，暂缓同步。");
            schedule.Begin(upload);
            Update("正在同步…");
            // The server's user must match the session, so one account's notes never sync into
            // another's.
            var me=await api.Json("/auth/me",null,Session.Token,null,cancel);CheckSyncAllowed(cancel);
            var user=me["user"];if(user?.Value<string>("id")!=Session.UserId)throw new IOException("账号校验不一致，已停止同步。");
            string nickname=user.Value<string>("nickname");string avatarId=user.Value<string>("avatarId");
            // Profile changes are saved best-effort; a failed save is logged without stopping the
            // pass.
            if(Session.Nickname!=nickname||Session.AvatarId!=avatarId)
            {
                Session.Nickname=nickname;Session.AvatarId=avatarId;
                try{CloudStore.SaveSession(Session);}catch(Exception error){Program.LogError(error);}
                Changed?.Invoke();
            }
            RefreshAvatar(user["avatarUrl"]);
            await SyncTodos(upload,cancel);
            if(!Directory.Exists(DirectoryPath))Directory.CreateDirectory(DirectoryPath);
            bool lookForRemote=await DiscoverDirectoryNotes(cancel);
            bool pulledBeforeUpload=lookForRemote;
            // Bootstrap does nothing once a cursor exists; the pull here runs only when discovery
            // found notes that may already exist remotely.
            await Bootstrap(cancel);if(lookForRemote)await PullChanges(cancel);
            bool waitingForCreationSupport=false;
            // Iterates over a snapshot because Receive, Apply and the pull below add, move and
            // replace entries.
            foreach(var item in state.Notes.ToArray())
            {
                cancel.ThrowIfCancellationRequested();
                if(!CloudStore.BelongsTo(item.Key,Session.UserId))continue;
                var record=item.Value;string path=PathOf(item.Key);
                // A deletion request whose file still exists and was not yet queued as a delete
                // operation is dropped, so the note stays.
                if(record.DeleteRequested&&record.Pending?.Value<string>("action")!="delete"&&File.Exists(path))
                {record.DeleteRequested=false;Persist();}
                string stamp=CloudStore.QuickStamp(path);
                // A permanent failure stays skipped until the file changes, the user retries, or a
                // deletion is requested.
                if(!retryFailures&&record.RetryableError==false&&record.LastError!=null&&record.ErrorStamp==stamp&&!record.DeleteRequested)continue;
                activeFile=item.Key;Changed?.Invoke();
                try{
                    // Runs once for records created from a file's existing identity, so a note
                    // already in the cloud is merged before upload. It is skipped once the state's
                    // pulls have included past deletions.
                    if(record.CheckExistingHead&&record.Revision==0&&record.Pending==null&&!record.DeleteRequested&&!state.IncludesPastDeletions)
                    {
                        var head=await ReadCurrentHead(record.RemoteId,cancel);
                        if(head!=null)await Receive(head,cancel);
                        record.CheckExistingHead=false;Persist();
                    }
                    // A synced note whose file vanished without a delete request is downloaded
                    // again.
                    if(!record.Deleted&&!record.DeleteRequested&&record.Pending==null&&record.Revision>0&&record.IncomingHash==null&&!File.Exists(path))
                    {await ReloadMissingNote(path,record,cancel);continue;}
                    // IncomingHash is left behind only when Apply stopped between saving the
                    // incoming record and finishing. If the file still holds the local or incoming
                    // content, the deferred copy re-received later in this pass completes it;
                    // otherwise the user edited since, and the marker is cleared so the edit
                    // uploads.
                    if(record.IncomingHash!=null&&!record.DeleteRequested)
                    {
                        bool sameLocal=File.Exists(path)&&MatchesLocal(record,await Task.Run(()=>CloudStore.FileHash(path),cancel));
                        if(sameLocal)continue;
                        record.IncomingHash=record.IncomingFinalHash=null;Persist();
                    }
                    // An operation carrying contentCreatedAt waits until the server supports
                    // creation times.
                    if(record.Pending?["contentCreatedAt"]!=null&&!api.SupportsNoteCreationTime)
                    {waitingForCreationSupport=true;continue;}
                    // A download-only pass just tells the schedule that an upload is needed.
                    if(!upload)
                    {
                        if(record.Pending!=null||record.DeleteRequested||
                           File.Exists(path)&&!record.Deleted&&await Task.Run(()=>CloudStore.FileHash(path),cancel)!=record.LocalHash)
                            schedule.Discovered(DateTime.UtcNow);
                        continue;
                    }
                    JObject document=null;string hash=null;
                    // A pending operation left by an earlier pass is resent unchanged, same
                    // operation id included, so the server can recognise a repeat.
                    if(record.Pending==null)
                    {
                        string action=null;
                        if(record.DeleteRequested)
                        {
                            // A note never uploaded needs no remote delete; it is marked deleted
                            // locally.
                            if(record.Revision==0&&record.Pending==null){record.Deleted=true;record.DeleteRequested=false;Persist();continue;}
                            action="delete";
                        }
                        else if(File.Exists(path)&&!record.Deleted&&CloudStore.BelongsTo(item.Key,Session.UserId))
                        {
                            hash=await Task.Run(()=>CloudStore.FileHash(path),cancel);
                            if(hash!=record.LocalHash)
                            {
                                // Before assigning the next revision of an already-synced note,
                                // the first changed note triggers one pull. The record is skipped
                                // if that pull replaced, deleted or queued it, or installed
                                // exactly this content.
                                if(!pulledBeforeUpload&&record.Revision>0)
                                {
                                    // Merge another device's metadata before assigning our next
                                    // revision, then ask the server again against the merged head.
                                    await PullChanges(cancel);pulledBeforeUpload=true;CheckSyncAllowed(cancel);
                                    if(!state.Notes.TryGetValue(item.Key,out var current)||
                                       !ReferenceEquals(current,record)||record.Deleted||
                                       record.DeleteRequested||record.Pending!=null||record.LocalHash==hash)continue;
                                }
                                if(!IdentityStillMatches(path,record))throw new IOException("便签标识已变化，稍后重新同步。");
                                CloudStore.Claim(item.Key,Session.UserId);
                                // The export is followed by a second hash. If the file changed
                                // meanwhile, the note is skipped and the next pass exports the
                                // newer content.
                                document=await CloudDocuments.Export(path,api,Session,state,Persist,cancel,record.Revision>0);
                                string confirmed=hash;
                                hash=await Task.Run(()=>CloudStore.FileHash(path),cancel);
                                if(confirmed!=hash)continue;
                                if(!IdentityStillMatches(path,record))throw new IOException("便签标识已变化，稍后重新同步。");
                                // When a deferred remote head already holds identical content,
                                // that revision is adopted instead of pushing.
                                if(document!=null&&AcceptMatchingHead(path,record,document,hash))continue;
                                // A null export means the note has nothing to upload; the local
                                // state is accepted as the base and shown as local-only.
                                if(document==null)
                                {
                                    // Keep the completed local save and create no remote revision.
                                    record.LocalHash=hash;record.LocalStamp=CloudStore.QuickStamp(path);
                                    record.LocalOnlyEmpty=true;record.LastError=record.ErrorStamp=null;
                                    record.RetryableError=false;Persist();continue;
                                }
                                record.LocalOnlyEmpty=false;if(CloudStore.IsRecoveredLocal(path))record.LocalRecoveryCopy=true;
                                action="upsert";
                            }
                            else if(record.LocalStamp!=stamp||record.LastError!=null||record.RetryableError==true)
                            {record.LocalStamp=stamp;record.LastError=record.ErrorStamp=null;record.RetryableError=false;Persist();}
                        }
                        if(action==null)continue;
                        // The operation and its hash are saved before the request, so after a
                        // crash the same operation is resent instead of building a new one.
                        record.Pending=new JObject{
                            ["operationId"]=Guid.NewGuid().ToString(),
                            ["noteId"]=record.RemoteId,["baseRevision"]=record.Revision,
                            ["action"]=action
                        };
                        if(document!=null)
                        {
                        record.Pending["document"]=document;
                        if(api.SupportsNoteCreationTime&&record.ContentCreatedAtUtc==null)
                        {
                            var created=Storage.NoteCreatedAtUtc(path);
                            // Only plausible local creation times are sent: from the start of the
                            // Unix epoch up to five minutes ahead of now, and different from the
                            // service's own time.
                            if(created!=null&&created!=record.ServiceCreatedAtUtc&&
                               created>=new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)&&
                               created<=DateTime.UtcNow.AddMinutes(5))
                                record.Pending["contentCreatedAt"]=created.Value.ToString("O",
                                    System.Globalization.CultureInfo.InvariantCulture);
                        }
                        }
                        record.PendingHash=hash;Persist();action=null;document=null;hash=null;
                    }
                    // A deep clone is sent, so serialisation never touches the persisted pending
                    // object.
                    var response=await api.Json("/sync/push",new JObject{["operations"]=new JArray((record.Pending).DeepClone())},Session.Token,null,cancel);
                    var result=(JObject)response["results"]?[0]??throw new IOException("同步响应无效。");
                    var remote=(JObject)result["note"];string outcome=result.Value<string>("status");
                    // The server rejected the base revision. If the file still exists, the note
                    // fails as retryable and the next pass merges the server head. A rejected
                    // delete with no file instead resets the record and force-installs the head.
                    if(outcome=="conflict")
                    {
                        // Never repair a stale base by sending a null edit. Drop only the
                        // rejected request so the next pass can merge the authoritative head.
                        record.DeleteRequested=false;
                        record.Pending=null;
                        if(File.Exists(path)){Persist();throw new IOException("便签有新的本机修改，稍后保留冲突副本。");}
                        record.LocalHash="";record.Revision=0;Persist();
                        await Apply(remote,cancel,true);
                        continue;
                    }
                    if(record.Pending.Value<string>("action")=="upsert")
                    {
                        // LocalStamp is kept only if the file still hashes to what was sent; a
                        // save during the request leaves it null, so the note shows as pending and
                        // uploads again.
                        record.LocalHash=record.PendingHash;record.LocalStamp=File.Exists(path)&&record.LocalHash==await Task.Run(()=>CloudStore.FileHash(path),cancel)?CloudStore.QuickStamp(path):null;
                    }
                    // The server kept our edit as a new note. The record now follows the copy:
                    // cloud metadata is cleared, the old identity is kept for
                    // FinishConflictIdentity, and the copy's id is mapped to its new local
                    // identity.
                    if(outcome=="conflict_copy")
                    {
                        record.ConflictOf=record.RemoteId;record.SourceDevice=null;record.ContentCreatedAtUtc=record.ServiceCreatedAtUtc=null;
                        record.PreviousConflictIdentity=IdentityOf(record);record.LocalIdentity=MapNoteId(remote.Value<string>("id"));
                    }
                    record.RemoteId=remote.Value<string>("id");record.Revision=remote.Value<long>("revision");
                    CaptureSourceDevice(record,remote);CaptureCreationTimes(record,remote);
                    // Any deletion time, whether string or parsed date, marks the note deleted.
                    record.Deleted=remote["deletedAt"]?.Type==JTokenType.String||remote["deletedAt"]?.Type==JTokenType.Date;
                    CacheCreationTime(path,record,outcome=="conflict_copy");
                    if(record.Pending.Value<string>("action")=="delete")record.DeleteRequested=false;
                    record.Pending=null;record.PendingHash=null;record.LastError=record.ErrorStamp=null;record.RetryableError=false;
                    record.IncomingHash=record.IncomingFinalHash=null;Persist();
                    if(record.PreviousConflictIdentity!=null&&File.Exists(path))
                    {FinishConflictIdentity(path,record,Storage.Metadata(path));Persist();}
                }
                catch(Exception error)when(NoteFailure(error))
                {
                    record.LastError=FailureMessage(error);record.ErrorStamp=stamp;
                    record.RetryableError=error is IOException&&!(error is InvalidDataException);
                    if(error is CloudApiException){record.Pending=null;record.PendingHash=null;}Persist();
                }
                finally{activeFile=null;Changed?.Invoke();}
            }
            // Remote versions deferred earlier, such as those waiting on an open editor, get
            // another chance.
            foreach(var deferred in state.Deferred.Values.ToArray())
                await Receive(deferred,cancel);
            await PullChanges(cancel);
            LastSyncUtc=DateTime.UtcNow;
            // Counts only failures still tied to the file's current stamp, matching what
            // NoteStatus shows.
            int failed=state.Notes.Count(p=>p.Value.LastError!=null&&p.Value.ErrorStamp==CloudStore.QuickStamp(PathOf(p.Key)));
            if(state.Notes.Values.Any(r=>r.LastError!=null&&r.RetryableError==true))
                retryDelay=TimeSpan.FromSeconds(30);
            string noteStatus=failed>0?failed+" 条便签同步失败，其他便签已同步":
                state.RejectedDocuments.Count>0?state.RejectedDocuments.Count+" 条云端便签格式异常，其他便签已同步":
                state.Deferred.Count>0?"部分便签正在编辑，稍后继续同步":waitingForCreationSupport||schedule.HasPendingUpload?"本机已保存，等待同步":"已同步";
            Update(todoStatus==null?noteStatus:noteStatus+"；"+todoStatus);
            }
            catch(OperationCanceledException){if(!disposed)Update(Storage.Incognito?PrivacyPausedStatus:"本机内容已保留，稍后继续同步");}
            catch(CloudApiException error)
            {
                if(InvalidCredential(error))
                {
                    RequireLogin();Update("登录已失效，本机内容已保留，请重新登录");
                }
                else if(error.Code=="access_expired")
                    Update("连接云端暂未完成，本机已保存，稍后继续同步");
                else
                    Update("同步未完成："+error.Message);
                // A 429 response waits two minutes; every other API error waits 30 seconds.
                retryDelay=TimeSpan.FromSeconds(error.Status==429?120:30);
            }
            catch(Exception error){Update("同步未完成，本机内容已保留："+error.Message);retryDelay=TimeSpan.FromSeconds(30);}
            finally{schedule.Complete(DateTime.UtcNow,retryDelay);activeFile=null;Busy=false;running.Dispose();running=null;gate.Release();if(!disposed)Changed?.Invoke();}
        }

        /// <summary>
        /// The avatar version comes from the URL. A new version drops the cached image, and a
        /// download starts only when none is cached or in flight. The download gets an eight-second
        /// timeout.
        /// </summary>
        private void RefreshAvatar(JToken url)
        {
            var version=CloudApi.AvatarVersion(url!=null&&url.Type==JTokenType.String?(string)url:null);
            if(avatarVersion!=version){
                bool cleared=AvatarImage!=null;ClearAvatar();avatarVersion=version;
                if(cleared)Changed?.Invoke();
            }
            if(version==null||AvatarImage!=null||avatarDownload!=null||NeedsLogin||disposed||
               string.IsNullOrEmpty(Session?.Token))return;
            avatarDownload=new CancellationTokenSource(TimeSpan.FromSeconds(8));
            _=LoadAvatar(version.Value,Session.Token,avatarDownload);
        }

        /// <summary>
        /// The image is stored only if this download is still the current one, so a cleared or
        /// replaced download never shows an old picture.
        /// </summary>
        private async Task LoadAvatar(Guid version,string token,CancellationTokenSource download)
        {
            try
            {
                var image=await api.DownloadAvatar(version,token,download.Token);
                if(download.IsCancellationRequested||!ReferenceEquals(avatarDownload,download))return;
                AvatarImage=image;Changed?.Invoke();
            }
            catch(OperationCanceledException){}
            catch(Exception error){if(!download.IsCancellationRequested)Program.LogError(error);}
            finally{if(ReferenceEquals(avatarDownload,download))avatarDownload=null;download.Dispose();}
        }

        /// <summary>
        /// Detached before cancelling, so the cancelled download's finally block sees that it is no
        /// longer current.
        /// </summary>
        private void ClearAvatar()
        {
            var download=avatarDownload;avatarDownload=null;avatarVersion=null;AvatarImage=null;
            download?.Cancel();
        }

        /// <summary>
        /// The todo part of a pass: push (when uploading), then pull. A push the server turned
        /// down until the newest todos are downloaded is tried again after the pull, and on later
        /// passes until it goes through.
        /// </summary>
        private async Task SyncTodos(bool upload,CancellationToken cancel)
        {
            int version=await api.TodoSyncVersion(cancel);
            if(upload&&!retryTodos)todoStatus=await PushTodosOrRetry(version,cancel);
            if(version>=1)await TodoCloudDownload.Pull(api,Session,cancel);
            if(retryTodos)todoStatus=await PushTodosOrRetry(version,cancel);
        }
        /// <summary>
        /// Only IOException schedules the retry after the next pull; other errors, including an
        /// InvalidDataException from a bad response, fail the pass.
        /// </summary>
        private async Task<string> PushTodosOrRetry(int version,CancellationToken cancel)
        {
            try{var status=await PushTodos(version,cancel);retryTodos=false;return status;}
            catch(IOException error){retryTodos=true;return error.Message;}
        }
        private async Task<string> PushTodos(int version,CancellationToken cancel)
        {
            string userId=Session.UserId;bool includeDetails=version>=2;
            if(!TodoStore.TryFlush())throw new IOException("待办尚未保存，暂缓同步。");
            if(!TodoStore.HasPendingCloudChanges(userId,includeDetails))return null;
            if(version<1)return "当前服务暂不支持待办同步";
            cancel.ThrowIfCancellationRequested();
            var batch=new JArray();var sent=new List<TodoItem>();int sentBytes=0;int skipped=0;
            foreach(var item in TodoStore.PrepareCloudChanges(userId,includeDetails))
            {
                JObject change;
                // Deleted items go as tombstones with the last known cloud revision.
                if(item.DeletedAt!=null)
                    change=JObject.FromObject(new{id=item.CloudId,revision=item.CloudRevision,deletedAt=item.DeletedAt.Value.ToUniversalTime()});
                else
                {
                    // Text must be non-blank, contain no NUL character and fit in 262144 UTF-8
                    // bytes.
                    if(string.IsNullOrWhiteSpace(item.Text)||item.Text.IndexOf('\0')>=0||Encoding.UTF8.GetByteCount(item.Text)>262144)
                    {skipped++;continue;}
                    change=JObject.FromObject(new{id=item.CloudId,revision=item.CloudRevision,text=item.Text,
                        createdAt=item.Created!=default(DateTime)?item.Created.ToUniversalTime():new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc),
                        dueAt=item.Due?.ToUniversalTime(),done=item.Done,doneAt=item.DoneAt?.ToUniversalTime(),repeat=(int)item.Repeat});
                    if(includeDetails&&item.CloudDetailsPending)
                    {
                        string notes=item.Notes??"";
                        // Notes are limited to 32768 UTF-8 bytes; an item whose notes break this
                        // is skipped entirely, text included.
                        if(notes.IndexOf('\0')>=0||Encoding.UTF8.GetByteCount(notes)>32768){skipped++;continue;}
                        change["priority"]=(int)item.Priority;change["notes"]=notes;change["pinned"]=item.Pinned;
                    }
                }
                // One extra byte per item allows for the array separator. Example: 49 items using
                // 3 MiB minus 10 bytes, then a 40-byte change, flush the batch first and start a
                // new one.
                int addedBytes=Encoding.UTF8.GetByteCount(change.ToString(Formatting.None))+1;
                if(sent.Count==50||sentBytes+addedBytes>3*1024*1024)
                {
                    await PushTodoBatch(batch,sent,userId,includeDetails,cancel);
                    batch=new JArray();sent.Clear();sentBytes=0;
                }
                batch.Add(change);sent.Add(item);sentBytes+=addedBytes;
            }
            if(sent.Count>0)await PushTodoBatch(batch,sent,userId,includeDetails,cancel);
            return skipped==0?null:skipped+" 条待办超出云端内容限制或为空，本机已保留";
        }
        /// <summary>
        /// Servers without details acknowledge the whole batch. With details, only the ids in the
        /// accepted list are marked saved, and any missing one raises an IOException, which makes
        /// PushTodosOrRetry retry after the pull.
        /// </summary>
        private async Task PushTodoBatch(JArray batch,IReadOnlyList<TodoItem> sent,string owner,
            bool includedDetails,CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            var response=await api.Json("/todos",new JObject{["todos"]=batch},Session.Token,null,cancel);
            cancel.ThrowIfCancellationRequested();
            if(!response.Value<bool?>("ok").GetValueOrDefault())throw new InvalidDataException("待办同步响应无效。");
            if(!includedDetails)
            {TodoStore.AcknowledgeCloudChanges(owner,sent,false);return;}
            var accepted=response["accepted"] as JArray;
            if(accepted==null)throw new InvalidDataException("待办同步缺少保存回执。");
            var savedIds=new HashSet<string>(accepted.Values<string>(),StringComparer.OrdinalIgnoreCase);
            var savedItems=sent.Where(item=>savedIds.Contains(item.CloudId)).ToList();
            TodoStore.AcknowledgeCloudChanges(owner,savedItems,true);
            if(savedItems.Count!=sent.Count)
                throw new IOException("部分待办需下载最新版本后再同步。");
        }

        /// <summary>
        /// Pages through changes 20 at a time from state.Cursor, saving the cursor after each page
        /// so an interrupted pull resumes there.
        /// </summary>
        private async Task PullChanges(CancellationToken cancel)
        {
            bool fromStart=state.Cursor=="0";
            bool more;
            do
            {
            var response=await api.Json("/sync/pull?cursor="+
                Uri.EscapeDataString(state.Cursor)+"&limit=20",null,Session.Token,null,cancel);
            string cursor=response.Value<string>("cursor");more=response.Value<bool>("hasMore");
            // The cursor must be a plain non-negative integer that never moves back and must
            // advance while hasMore is set. Example: with the cursor at 40, a reply of 38, or of
            // 40 with hasMore, is refused instead of looping.
            if(!long.TryParse(cursor,System.Globalization.NumberStyles.None,
                   System.Globalization.CultureInfo.InvariantCulture,out var next)||
               !long.TryParse(state.Cursor,System.Globalization.NumberStyles.None,
                   System.Globalization.CultureInfo.InvariantCulture,out var current)||next<current||
               (more&&next==current))
                throw new InvalidDataException("云端同步分页无效，已保留上次同步位置。");
            foreach(var change in response["changes"] as JArray??throw new InvalidDataException("云端便签列表无效。"))
                await Receive(change,cancel);
            if(state.Cursor!=cursor){state.Cursor=cursor;Persist();}
            }while(more);
            // A pull that started from the beginning has covered deleted notes too.
            if(fromStart&&!state.IncludesPastDeletions){state.IncludesPastDeletions=true;Persist();}
        }
        /// <summary>
        /// Runs only for a fresh state (cursor "0" and not finished). The whole note list is
        /// downloaded against one fixed checkpoint, and the position is saved after every page so
        /// an interrupted download resumes. A server without bootstrap support marks it finished
        /// and leaves everything to PullChanges.
        /// </summary>
        private async Task Bootstrap(CancellationToken cancel)
        {
            if(state.BootstrapComplete||state.Cursor!="0")return;
            if(!await api.SupportsBootstrap(cancel)){state.BootstrapComplete=true;Persist();return;}
            Update("正在下载云端便签…");
            bool more;
            do
            {
                string path="/sync/bootstrap?limit=20";
                path+="&includeDeleted=true";
                if(state.BootstrapCursor!=null)path+="&cursor="+Uri.EscapeDataString(state.BootstrapCursor);
                if(state.BootstrapAfter!=null)path+="&after="+Uri.EscapeDataString(state.BootstrapAfter);
                var response=await api.Json(path,null,Session.Token,null,cancel);
                string cursor=response.Value<string>("cursor");string next=response.Value<string>("nextAfter");
                // The first page fixes the checkpoint; every later page must repeat it exactly.
                if(!long.TryParse(cursor,out var checkpoint)||checkpoint<0||
                   (state.BootstrapCursor!=null&&state.BootstrapCursor!=cursor))
                    throw new InvalidDataException("云端初次同步检查点无效。");
                more=response.Value<bool>("hasMore");
                // A continuing page must name a GUID to resume after that differs from the last
                // one, so paging cannot stall.
                if(more&&(!Guid.TryParseExact(next,"D",out _)||next==state.BootstrapAfter))
                    throw new InvalidDataException("云端初次同步分页无效。");
                if(state.BootstrapCursor==null){state.BootstrapCursor=cursor;Persist();}
                foreach(var note in response["notes"] as JArray??throw new InvalidDataException("云端便签列表无效。"))
                    await Receive(note,cancel);
                state.BootstrapAfter=more?next:null;
                if(!more)
                {
                    // Finishing hands over to PullChanges from the checkpoint, so changes made
                    // during the download are pulled afterwards.
                    state.Cursor=cursor;state.BootstrapComplete=true;state.BootstrapCursor=null;
                    state.IncludesPastDeletions=response.Value<bool?>("includesDeleted").GetValueOrDefault();
                }
                Persist();
            }while(more);Update("正在同步…");
        }

        /// <summary>
        /// Failures tied to one note: data errors, I/O errors, and API rejections 400, 413 and 422.
        /// </summary>
        private static bool NoteFailure(Exception error)=>
            error is InvalidDataException||error is IOException||
            (error is CloudApiException status&&(status.Status==400||status.Status==413||status.Status==422));
        private static string FailureMessage(Exception error)=>
            error is CloudApiException status&&status.Status==413?"图片或便签超过云端大小限制；本机原图已保留。":error.Message;
        /// <summary>
        /// The local file counts as unchanged when it matches the acknowledged hash or either hash
        /// of an interrupted incoming install.
        /// </summary>
        private static bool MatchesLocal(CloudRecord record,string hash)=>
            hash==record.LocalHash||
            (record.IncomingHash!=null&&(hash==record.IncomingHash||hash==record.IncomingFinalHash));

        /// <summary>
        /// Editors are saved on both sides of hashing, and the quick stamp must not change in
        /// between, so the file is provably the acknowledged version at the moment of the check.
        /// Any pending operation or deletion refuses the install. A missing file passes.
        /// </summary>
        private async Task<bool> CanInstall(string path,CloudRecord record,CancellationToken cancel)
        {
            if(!FlushOpen()||record.Pending!=null||record.DeleteRequested)return false;
            string stamp=CloudStore.QuickStamp(path);
            string hash=File.Exists(path)?await Task.Run(()=>CloudStore.FileHash(path),cancel):null;
            return FlushOpen()&&stamp==CloudStore.QuickStamp(path)&&record.Pending==null&&!record.DeleteRequested&&
                   IdentityStillMatches(path,record)&&(hash==null||MatchesLocal(record,hash));
        }
        /// <summary>
        /// Accepts a JSON integer or a string of plain digits, with no sign or spaces, that parses
        /// and is above zero. Example: "12" gives 12; "0", "-1" and "+3" all fail.
        /// </summary>
        private static bool ReadRevision(JObject remote,out long revision)
        {
            revision=0;var value=remote?["revision"];
            return ((value?.Type==JTokenType.Integer||value?.Type==JTokenType.String)&&
                   long.TryParse(value.ToString(),
                       System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out revision)&&
                   revision>0);
        }

        /// <summary>
        /// Marks a remote document that cannot be used at its revision; Receive records that
        /// revision and skips it until a newer one arrives.
        /// </summary>
        private sealed class RejectedDocumentException:IOException
        {
            internal RejectedDocumentException(string message,Exception inner=null):base(message,inner){}
        }

        /// <summary>
        /// Returns without writing if the file reappeared, or the note was queued, during the
        /// request. A missing head, or one older than the known revision, fails as retryable.
        /// </summary>
        private async Task ReloadMissingNote(string path,CloudRecord record,CancellationToken cancel)
        {
            var head=await ReadCurrentHead(record.RemoteId,cancel);
            if(File.Exists(path)||record.DeleteRequested||record.Pending!=null)return;
            if(head==null||head.Value<long>("revision")<record.Revision)
                throw new IOException("未能取得这张便签的最新版本，稍后重试。");
            await Apply(head,cancel,true);
        }

        /// <summary>
        /// If a deferred, undeleted remote version newer than the record carries exactly the
        /// document about to be uploaded, its revision is adopted and no push is made. The
        /// comparison ignores the remote's contentUpdatedAt: property counts must match after
        /// excluding it, and every exported property must deep-equal the remote one.
        /// </summary>
        private bool AcceptMatchingHead(string path,CloudRecord record,JObject document,string localHash)
        {
            if(!record.Deleted&&!record.DeleteRequested&&record.Pending==null&&
               state.Deferred.TryGetValue(record.RemoteId,out var remote)&&
               remote.Value<string>("id")==record.RemoteId&&ReadRevision(remote,out var revision)&&
               revision>record.Revision&&(remote["deletedAt"]==null||remote["deletedAt"].Type==JTokenType.Null)&&
               remote["document"] is JObject incoming&&incoming.Count-(incoming.Property("contentUpdatedAt")==null?0:1)==document.Count&&
               !document.Properties().Any(property=>!JToken.DeepEquals(property.Value,incoming[property.Name])))
            {
                record.Revision=revision;record.LocalHash=localHash;record.CheckExistingHead=record.LocalOnlyEmpty=false;
                record.LastError=record.ErrorStamp=null;record.RetryableError=false;
                record.ConflictOf=remote.Value<string>("conflictOf");
                CaptureSourceDevice(record,remote);CaptureCreationTimes(record,remote);
                CacheCreationTime(path,record);
                record.LocalStamp=CloudStore.QuickStamp(path);
                state.Deferred.Remove(record.RemoteId);Persist();return true;
            }
            return false;
        }

        /// <summary>
        /// The first entry of the versions list is taken as the current head; a 404 not_found means
        /// the note does not exist and returns null.
        /// </summary>
        private async Task<JObject> ReadCurrentHead(string id,CancellationToken cancel)
        {
            JObject response;
            try{response=await api.Json("/notes/"+id+"/versions",null,Session.Token,null,cancel);}
            catch(CloudApiException error)when(error.Status==404&&error.Code=="not_found"){return null;}
            var head=(response["versions"] as JArray)?.First as JObject;
            if(head?.Value<string>("id")!=id||!ReadRevision(head,out _))throw new IOException("云端便签版本无效，稍后重试。");
            return head;
        }
        /// <summary>
        /// The one entry point for remote versions. Malformed entries are logged and skipped, a
        /// newer deferred copy wins over the given one, and a revision already rejected is skipped.
        /// A per-note failure keeps the version for later or records it as rejected, without
        /// stopping the caller's loop.
        /// </summary>
        private async Task Receive(JToken entry,CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            JObject remote=entry as JObject;Guid remoteId;long revision;
            if(remote==null||remote["id"]?.Type!=JTokenType.String||
               !Guid.TryParse((string)remote["id"],out remoteId)||!ReadRevision(remote,out revision))
            {
                // Retain the last complete note copy; unreadable remote metadata must
                // never be replaced by a local write or advance that note's revision.
                Program.LogError(new InvalidDataException("云端便签记录缺少有效标识或版本，已跳过该条记录。"));
                return;
            }
            string id=remoteId.ToString();
            // Example: deferred revision 7 and incoming revision 6, so revision 7 is applied.
            if(state.Deferred.TryGetValue(id,out var deferred)&&
               ReadRevision(deferred,out long deferredRevision)&&deferredRevision>revision)
                {remote=deferred;revision=deferredRevision;}
            // Remember rejected documents so one malformed record never hides the
            // rest of /sync/pull. A newer revision gets a fresh opportunity.
            if(state.RejectedDocuments.TryGetValue(id,out long rejected)&&revision<=rejected)return;
            bool changed=false;
            try
            {
                // Success clears any deferred copy or rejection for this id.
                await Apply(remote,cancel);changed=state.Deferred.Remove(id);
                changed|=state.RejectedDocuments.Remove(id);
            }
            catch(Exception error)when(NoteFailure(error))
            {
                // A rejected document is never deferred. Other failures store a copy, rewriting
                // the state only when it differs from the one already stored.
                if(error is RejectedDocumentException)
                {state.RejectedDocuments[id]=revision;state.Deferred.Remove(id);changed=true;}
                else if(!state.Deferred.TryGetValue(id,out var previous)||
                    !JToken.DeepEquals(remote,previous))
                    {state.Deferred[id]=(JObject)remote.DeepClone();changed=true;}
                // Permanent failures are also written to the matching local record so they show as
                // that note's error.
                var record=state.Notes.Values.FirstOrDefault(r=>r.RemoteId==id);
                if(record!=null)
                {
                    // A permanent 400/422 for this exact document cannot be repaired by
                    // a retry. Publish it as this note's error so re-login preserves the
                    // diagnostic instead of leaving a generic incomplete-sync status.
                    if(error is InvalidDataException||error is RejectedDocumentException||error is CloudApiException)
                    {
                        string filename=state.Notes.First(p=>p.Value==record).Key;string message=FailureMessage(error);
                        string stamp=CloudStore.QuickStamp(PathOf(filename));
                        if(record.LastError!=message||record.ErrorStamp!=stamp||record.RetryableError!=false)
                        {record.LastError=message;record.ErrorStamp=stamp;record.RetryableError=false;changed=true;}
                    }
                }
            }
            if(changed)Persist();
        }
        /// <summary>
        /// Installs one remote version. It finds or creates the record and file name. An older or
        /// equal revision only updates metadata unless forced. A deletion moves the file to the
        /// account's recycle folder; other versions are imported and written, with the state saved
        /// as deferred first so a crash midway can be recovered. Unless forced, the local file must
        /// match its acknowledged hash.
        /// </summary>
        private async Task Apply(JObject remote,CancellationToken cancel,bool force=false)
        {
            CheckSyncAllowed(cancel);
            string id=Guid.Parse(remote.Value<string>("id")).ToString();
            var pair=state.Notes.FirstOrDefault(p=>p.Value.RemoteId==id);
            // New notes get cloud-<id>.rtf; when that name is taken or owned by another account, a
            // random suffix makes it unique.
            string name=pair.Key??"cloud-"+id+".rtf";
            if(pair.Key!=null&&!CloudStore.BelongsTo(name,Session.UserId))
                throw new InvalidDataException("此本地便签属于其他账号，已暂停合并。");
            if(pair.Key==null&&(state.Notes.ContainsKey(name)||CloudStore.NoteFamilyExists(PathOf(name))||
                CloudStore.HasDifferentRecordedOwner(name,Session.UserId)))
                name="cloud-"+id+"-"+Guid.NewGuid().ToString("N")+".rtf";
            var record=pair.Value??new CloudRecord{RemoteId=id};
            long revision=remote.Value<long>("revision");
            // Stale or equal revisions never touch the file; the creation time is only cached when
            // the revision is equal.
            if(revision<=record.Revision&&!force)
            {
                bool captured=CaptureSourceDevice(record,remote);
                if(revision==record.Revision&&CaptureCreationTimes(record,remote))
                {CacheCreationTime(PathOf(name),record);captured=true;}
                if(captured){Persist();Changed?.Invoke();}
                return;
            }
            string path=Path.GetFullPath(PathOf(name));
            // Open editors are saved first so the hash checks below see their latest text.
            foreach(var openNote in OpenNotesAt(path))
                if(!openNote.SaveCurrentNoteSafe())
                    throw new IOException("打开的便签尚未保存，暂缓接收云端版本。");
            // A never-acknowledged record whose file already carries this note's identity: that
            // file may be installed over only if it holds exactly the remote content and theme.
            bool sharedFile=record.Revision==0&&record.Pending==null&&!record.DeleteRequested&&
                string.IsNullOrEmpty(record.LocalHash)&&File.Exists(path)&&Storage.Metadata(path).SyncId==IdentityOf(record);
            if(!force&&!sharedFile&&!await CanInstall(path,record,cancel))
                throw new IOException("便签仍有本机修改，稍后合并云端版本。");
            CheckSyncAllowed(cancel);
            bool deleted=remote["deletedAt"]!=null&&remote["deletedAt"].Type!=JTokenType.Null;
            // A deletion must carry a readable time and a conflict marker must be a string;
            // otherwise the document is rejected for this revision.
            if(deleted&&(ReadCreationTime(remote["deletedAt"])==null))
                throw new RejectedDocumentException("云端便签的删除时间无效；本机内容仍保留。");
            if(remote["conflictOf"] is JToken conflictOf&&
               conflictOf.Type!=JTokenType.String&&conflictOf.Type!=JTokenType.Null)
                throw new RejectedDocumentException("云端便签的冲突信息无效；本机内容仍保留。");
            if(deleted)
            {
                if(!sharedFile&&File.Exists(path))
                {
                    // The copy is written to the recycle folder before the file is deleted, named
                    // by id and revision.
                    Storage.Write(Path.Combine(CloudStore.Root,Session.UserId,"recycle",id+"-"+revision+".rtf"),
                        temp=>File.Copy(path,temp),true);
                    File.Delete(path);
                }
                foreach(var openNote in OpenNotesAt(path))openNote.DiscardAndClose();
            }
            else
            {
                if(!(remote["document"] is JObject document))
                    throw new RejectedDocumentException("云端便签缺少内容；本机内容仍保留。");
                // A missing or unparsable theme id becomes 0.
                int localTheme=document["themeId"] is JToken themeValue&&
                    (themeValue.Type==JTokenType.Integer||themeValue.Type==JTokenType.String)&&
                    int.TryParse(themeValue.ToString(),System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture,out int parsedTheme)?parsedTheme:0;
                byte[] native;
                // Content the importer cannot read is a permanent rejection, not a retry.
                try{native=await CloudDocuments.NativeBytes(await CloudDocuments.Import(document,api,Session.Token,cancel),cancel);}
                catch(InvalidDataException error){throw new RejectedDocumentException(error.Message,error);}
                string contentHash=await Task.Run(()=>CloudStore.Hash(native),cancel);
                if(sharedFile)
                {
                    string sharedStamp=CloudStore.QuickStamp(path);
                    string localHash=await Task.Run(()=>CloudStore.FileHash(path),cancel);
                    int sharedTheme=Storage.Metadata(path).ThemeId;
                    // Local hashes have the form content-hash:theme-id, so the shared file must
                    // match the remote content and the local theme's wire form. A save during the
                    // check also aborts.
                    if(CloudDocuments.WireThemeId(sharedTheme)!=localTheme||localHash!=contentHash+":"+sharedTheme||
                       !FlushOpen()||sharedStamp!=CloudStore.QuickStamp(path))
                        throw new IOException("同一张便签有不同的本机修改，稍后保留冲突副本。");
                    // The content and theme are unchanged; the local file becomes the acknowledged base.
                    record.LocalHash=localHash;
                }
                if(!await CanInstall(path,record,cancel))
                    throw new IOException("便签正在编辑，稍后合并云端版本。");
                CheckSyncAllowed(cancel);
                CloudStore.Claim(name,Session.UserId);
                var metadata=Storage.Metadata(path);
                string metadataPath=path+".meta.json";
                record.LocalIdentity=IdentityOf(record);metadata.SyncId=record.LocalIdentity;
                // When the remote theme is only the wire form of the local one and a sidecar
                // exists, the local theme id is kept.
                if(localTheme!=metadata.ThemeId&&localTheme==CloudDocuments.WireThemeId(metadata.ThemeId)&&
                   (File.Exists(metadataPath)||File.Exists(metadataPath+".bak")))localTheme=metadata.ThemeId;
                // Two hashes are kept: new content with the old theme and with the final theme.
                // MatchesLocal accepts either, which covers a stop between writing the body and
                // writing the sidecar.
                record.IncomingHash=contentHash+":"+metadata.ThemeId;
                record.IncomingFinalHash=contentHash+":"+localTheme;
                // The deferred copy is saved before the file is rewritten; Receive removes it
                // after success, and the RunSync check of IncomingHash uses it to finish an
                // interrupted install.
                state.Notes[name]=record;state.Deferred[id]=(JObject)remote.DeepClone();Persist();
                // The incoming record is durable before the body is rewritten, so a crash
                // cannot lose a remote change silently.
                Storage.Write(path,temp=>File.WriteAllBytes(temp,native),true);
                metadata.ThemeId=localTheme;
                var contentCreated=ReadCreationTime(remote["contentCreatedAt"]);
                // Creation time prefers the remote content time, then the stored one, then the
                // local file's, then the service times.
                metadata.CreatedAtUtc=contentCreated??record.ContentCreatedAtUtc??
                    Storage.NoteCreatedAtUtc(path,metadata)??ReadCreationTime(remote["createdAt"])??record.ServiceCreatedAtUtc;
                Storage.WriteText(metadataPath,JsonConvert.SerializeObject(metadata));
                foreach(var openNote in OpenNotesAt(path))openNote.ReloadCloud();
                CloudStore.InvalidateHash(path);
                // The final hash becomes the acknowledged base, so the next pass sees no local
                // change.
                record.LocalHash=record.IncomingFinalHash;
                record.LocalStamp=CloudStore.QuickStamp(path);
                record.LastError=record.ErrorStamp=null;record.RetryableError=false;
                record.LocalOnlyEmpty=false;
            }
            // Reached for both deletions and installs: revision, deletion and cloud metadata are
            // stored and listeners are told the note list changed.
            record.IncomingHash=record.IncomingFinalHash=null;
            record.Revision=revision;record.Deleted=deleted;
            record.ConflictOf=remote.Value<string>("conflictOf");CaptureSourceDevice(record,remote);CaptureCreationTimes(record,remote);
            state.Notes[name]=record;Persist();Storage.NotifyNotesChanged();
        }
/// <summary>
/// Runs once: stops the timer and any pass, cancels the account token and avatar download, disposes
/// the API client and releases Current only when it still points here.
/// </summary>
public void Dispose()
        {
            if(disposed)return;disposed=true;TodoStore.Changed-=TodoChanged;accountLifetime.Cancel();accountLifetime.Dispose();ClearAvatar();timer.Stop();running?.Cancel();api.Dispose();
            if(ReferenceEquals(Current,this))Current=null;
        }
    }
}
