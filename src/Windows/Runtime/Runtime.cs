using VelleTix.utils;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Button = System.Windows.Controls.Button;
using Cursors = System.Windows.Input.Cursors;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using ColorConverter = System.Windows.Media.ColorConverter;
using DataObject = System.Windows.DataObject;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using VelleTix.Windows.Notes;

namespace VelleTix.Windows.Runtime
{
    // 设置窗口的公告面板。公告必须先成功校验，然后再改变界面状态；坏数据全部忽略。
    sealed class SettingsActivity: IDisposable
    {
        /// <summary>
        /// Persisted inbox file; it is read and written only while privateMode is false.
        /// </summary>
        readonly string inboxPath =
            Path.Combine(Storage.Root, "announcements.json");
        /// <summary>
        /// Cancelled by Dispose, which stops an in-flight download and causes its result to be
        /// dropped.
        /// </summary>
        readonly CancellationTokenSource lifetime= new CancellationTokenSource();
        /// <summary>
        /// Current state, replaced as a whole when privacy mode changes; an in-flight refresh
        /// compares against it to detect that it is stale.
        /// </summary>
        Inbox inbox;
        /// <summary>
        /// Announcements not dismissed, with Unread set by RebuildList; it holds the same Notice
        /// objects as inbox.
        /// </summary>
        List<Notice> visible;
        /// <summary>
        /// privateMode is the Storage.Incognito value the inbox was loaded under; fetching blocks
        /// overlapping refreshes.
        /// </summary>
        bool privateMode, fetching;
        /// <summary>
        /// Earliest time the next download may start; MinValue allows one at once.
        /// </summary>
        DateTime nextFetchUtc;
        /// <summary>
        /// Last available version acknowledged through SeeUpdate; kept only in memory.
        /// </summary>
        string seenUpdate;

        internal static string InstalledVersion
        {
            get
            {
                return typeof(App).Assembly.GetName().Version
                    .ToString(3);
            }
        }

        /// <summary>
        /// inbox is null until this call, which is what makes ApplyPrivacyMode skip its early
        /// return and load.
        /// </summary>
        internal SettingsActivity()
        {
            ApplyPrivacyMode();
        }

        internal IReadOnlyList<Notice> Notices { get { return visible; } }

        /// <summary>
        /// Counts flags computed by the last RebuildList.
        /// </summary>
        internal int UnreadCount { get { return visible.Count(n => n.Unread); } }

        internal bool HasCheckedVersion { get; private set; }

        internal string AvailableVersion { get; private set; }

        /// <summary>
        /// Example: seenUpdate null and AvailableVersion "3.1.0" makes SameVersion false, so this
        /// is true; after SeeUpdate both match and it turns false.
        /// </summary>
        internal bool HasUnseenUpdate
        {
            get
            {
                return AvailableVersion != null &&
                    !SameVersion(seenUpdate, AvailableVersion);
            }
        }

        internal event Action Changed;

        internal void ApplyPrivacyMode()
        {
            // A null inbox forces the first load; after that nothing reloads unless the incognito
            // setting actually flipped.
            if (inbox != null && privateMode == Storage.Incognito)
                return;

            privateMode = Storage.Incognito;
            // Resetting the throttle lets the newly loaded inbox be refreshed right away.
            nextFetchUtc = DateTime.MinValue;
            try
            {
                // Incognito starts from an empty in-memory inbox instead of reading the saved
                // file.
                inbox = privateMode
                    ? new Inbox()
                    : Storage.ReadJson<Inbox>(inboxPath, () => new Inbox(), true);
                Validate(inbox);
                // Deserialization leaves these sets null when the file stores null for them, and
                // later code adds to them without checking.
                if (inbox.Read == null || inbox.Dismissed == null)
                    throw new InvalidDataException("公告状态无效。");
            }
            catch (Exception ex) when
                (ex is IOException || ex is UnauthorizedAccessException ||
                    ex is JsonException || ex is InvalidDataException)
            {
                // An unreadable or invalid file is logged and replaced by an empty inbox, so it
                // never blocks the panel; the file is overwritten on the next saved change.
                Program.LogError(ex);
                inbox = new Inbox();
            }
            RebuildList();
            if (Changed != null)
                Changed();
        }

        // 每分钟最多请求一次；生产 API 缺失时沿用站点 JSON 的旧第一版部署。
        internal async Task RefreshAnnouncementsAsync()
        {
            var api = DesktopEndpoints.ApiBase;
            var site = DesktopEndpoints.WebsiteRoot;
            // Nothing happens with no endpoint, after Dispose, while another fetch runs, or within
            // a minute of the last attempt.
            if ((api == null && site == null) || lifetime.IsCancellationRequested ||
                    fetching || DateTime.UtcNow < nextFetchUtc)
                return;
            fetching = true;
            // Captured so that a result arriving after ApplyPrivacyMode swapped the inbox is
            // discarded rather than written into the new one.
            var target = inbox;
            // Set before the request, so failed attempts are throttled too.
            nextFetchUtc = DateTime.UtcNow.AddMinutes(1);
            try
            {
                // Redirects are not followed, so a 3xx answer fails EnsureSuccessStatusCode like
                // any other non-success status.
                using (var handler = new HttpClientHandler { UseCookies = false,
                        AllowAutoRedirect = false })
                using (var client = new HttpClient(handler)
                    { Timeout = TimeSpan.FromSeconds(10),
                      MaxResponseContentBufferSize = 2 << 20 })
                {
                    var json = await DownloadAnnouncements(client, api, site,
                        lifetime.Token);
                    // Also skipped when Dispose ran during the await.
                    if (!lifetime.IsCancellationRequested && target == inbox)
                        ApplyAnnouncements(json);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException ||
                ex is OperationCanceledException || ex is IOException ||
                ex is JsonException || ex is InvalidDataException)
            {
            }
            finally
            {
                fetching = false;
            }
        }

        /// <summary>
        /// Tries the API first and falls back to the website JSON only when the API answers 404 or
        /// 501 and a website root exists; any other API status is returned or thrown as is. With no
        /// API it goes straight to the website, which the caller has checked is set. Names are
        /// resolved by Uri rules, so a base path without a trailing slash loses its last segment.
        /// </summary>
        static async Task<string> DownloadAnnouncements(HttpClient client,
            Uri api, Uri website, CancellationToken cancel)
        {
            if (api != null)
            {
                using (var response = await client.GetAsync(
                    new Uri(api, "announcements"), cancel))
                {
                    if (website == null || (response.StatusCode != HttpStatusCode.NotFound &&
                            response.StatusCode != HttpStatusCode.NotImplemented))
                    {
                        response.EnsureSuccessStatusCode();
                        return await response.Content.ReadAsStringAsync();
                    }
                }
            }
            using (var response = await client.GetAsync(
                new Uri(website, "announcements.json"), cancel))
            {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
        }

        /// <summary>
        /// Rejects the whole feed on its first bad entry. Limits: at most 40 items; each needs a
        /// non-blank id, unique by ordinal comparison and up to 96 characters; a title up to 120; a
        /// body up to 8000; and a set publish time. Example: two entries with the same id fail at
        /// the second Add.
        /// </summary>
        static void Validate(Feed feed)
        {
            if (feed == null || feed.Announcements == null ||
                feed.Announcements.Count > 40)
                throw new InvalidDataException("公告清单无效。");
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var n in feed.Announcements)
            {
                if (n == null || string.IsNullOrWhiteSpace(n.Id) || n.Id.Length > 96 ||
                        !ids.Add(n.Id) || string.IsNullOrWhiteSpace(n.Title) ||
                        n.Title.Length > 120 || string.IsNullOrWhiteSpace(n.Detail) ||
                        n.Detail.Length > 8000 || n.PublishedAt == default(DateTimeOffset))
                    throw new InvalidDataException("公告条目无效。");
            }
        }

        internal void ApplyAnnouncements(string json)
        {
            // A JSON literal null gives a null feed, which Validate rejects; a missing required
            // property makes Json.NET throw a JsonException.
            var feed = JsonConvert.DeserializeObject<Feed>(json);
            Validate(feed);
            // Future-dated items are dropped until a fetch after their time; the rest are ordered
            // newest first, with ties broken by ordinal id so the stored order is stable.
            var current = feed.Announcements.Where(n => n.PublishedAt <= DateTimeOffset.UtcNow)
                .OrderByDescending(n => n.PublishedAt).ThenBy(n => n.Id, StringComparer.Ordinal)
                .ToList();
            // Compares position by position with the stored list; an unchanged feed causes no save
            // and no Changed event.
            if (current.Count == inbox.Announcements.Count &&
                current.Zip(inbox.Announcements, (a, b) => a.Id == b.Id &&
                    a.Title == b.Title && a.Detail == b.Detail &&
                    a.PublishedAt == b.PublishedAt).All(equal => equal))
                return;
            // Read and dismissed ids stay even for items no longer listed, so a reissued id comes
            // back read or hidden.
            inbox.Announcements = current;
            UpdateInbox();
        }

        internal void MarkRead(string id)
        {
            // Ignores ids that are hidden, unknown or already read, so none of them causes a save.
            if (!visible.Any(n => n.Id == id && n.Unread) || !inbox.Read.Add(id))
                return;
            UpdateInbox();
        }

        internal void MarkRead()
        {
            if (UnreadCount == 0)
                return;
            // Only visible items are marked; dismissed ones keep their state.
            inbox.Read.UnionWith(visible.Select(n => n.Id));
            UpdateInbox();
        }

        internal void Clear()
        {
            if (visible.Count == 0)
                return;
            // Dismissed ids persist, so the same ids stay hidden if the feed sends them again.
            inbox.Dismissed.UnionWith(visible.Select(n => n.Id));
            UpdateInbox();
        }

        void RebuildList()
        {
            // Sets Unread on the Notice objects themselves; the flag is not serialized because
            // Notice opts in to its JSON members.
            visible = inbox.Announcements
                .Where(n => !inbox.Dismissed.Contains(n.Id)).ToList();
            foreach (var n in visible)
                n.Unread = !inbox.Read.Contains(n.Id);
        }

        // 读态和删除在此本机持久化;无痕模式只保留内存状态,不写磁盘。
        void UpdateInbox()
        {
            RebuildList();
            if (!privateMode)
                try
                {
                    // Inbox serializes its Read and Dismissed sets by property name next to the
                    // announcements.
                    Storage.WriteText(inboxPath, JsonConvert.SerializeObject(inbox));
                }
                catch (Exception ex) when
                    (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // A failed save is only logged; the in-memory change and Changed still go
                    // through.
                    Program.LogError(ex);
                }
            if (Changed != null)
                Changed();
        }

        // 只有比当前安装版本新的版本才作为可用更新记录。
        internal void RecordUpdateCheck(string version)
        {
            // Example: installed "1.2.0" and version "1.3.0" gives offer "1.3.0"; "1.2.0" or older
            // gives null.
            string offer = UpdateNotice.IsNewer(version, InstalledVersion)
                ? version : null;
            if (HasCheckedVersion && SameVersion(AvailableVersion, offer))
                return;   // 可用版本信息无变化时不触发通知。
            // The first check raises Changed even when no update is offered.
            HasCheckedVersion = true;
            AvailableVersion = offer;
            if (Changed != null)
                Changed();
        }

        internal void SeeUpdate()
        {
            // Only an offered version not yet seen is recorded, so repeat calls raise nothing.
            if (!HasUnseenUpdate)
                return;
            seenUpdate = AvailableVersion;
            if (Changed != null)
                Changed();
        }

        public void Dispose()
        {
            // Cancelling before disposal ends an awaiting download with
            // OperationCanceledException, which RefreshAnnouncementsAsync swallows.
            lifetime.Cancel();
            lifetime.Dispose();
        }

        /// <summary>
        /// A null matches only another null; otherwise two versions match when IsNewer reports
        /// neither as newer, so strings IsNewer treats as equal count as the same.
        /// </summary>
        static bool SameVersion(string first, string second)
        {
            return first == null || second == null
                ? first == second
                : !UpdateNotice.IsNewer(first, second) && !UpdateNotice.IsNewer(second, first);
        }

        /// <summary>
        /// Only members with JsonProperty are read or written; Required.Always makes a missing or
        /// null field fail the whole feed.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        internal sealed class Notice
        {
            [JsonProperty("id", Required = Required.Always)]
            public string Id { get; private set; }

            [JsonProperty("title", Required = Required.Always)]
            public string Title { get; private set; }

            [JsonProperty("body", Required = Required.Always)]
            public string Detail { get; private set; }

            [JsonProperty("publishedAt", Required = Required.Always)]
            public DateTimeOffset PublishedAt { get; private set; }

            /// <summary>
            /// Converts the stored offset to the machine's local time for display.
            /// </summary>
            internal DateTime LocalTime { get { return PublishedAt.LocalDateTime; } }

            internal bool Unread { get; set; }
        }

        /// <summary>
        /// Wire format of the downloaded feed and base class of the persisted inbox.
        /// </summary>
        class Feed
        {
            [JsonProperty("announcements", Required = Required.Always)]
            public List<Notice> Announcements { get; set; }
                = new List<Notice>();
        }

        /// <summary>
        /// Persisted state: the last accepted announcements plus read and dismissed ids, compared
        /// case-sensitively by the default string comparer.
        /// </summary>
        sealed class Inbox : Feed
        {
            public HashSet<string> Read { get; set; } = new HashSet<string>();
            public HashSet<string> Dismissed { get; set; }
                = new HashSet<string>();
        }
    }

    // 存储迁移先暂存所有目标文件，再一起替换。
    sealed class StorageLocationMigration: IDisposable
    {
        /// <summary>
        /// One planned file change. Content is written to Staged first, Apply moves it to Target,
        /// and any original it displaces goes to Backup, which RollBack restores.
        /// </summary>
        sealed class Copy
        {
            internal readonly string Target, Staged, Backup;
            internal readonly bool OverwriteExisting;
            /// <summary>
            /// Digest is the SHA-256 of the staged content, checked by RollBack. Remove marks an
            /// existing target to be moved aside to Backup with no replacement. Installed records
            /// that Apply finished this entry.
            /// </summary>
            internal byte[] Digest; internal bool ReplacesExisting,
                Installed, Remove;

            internal Copy(string target, bool overwriteExisting)
            {
                Target = target; OverwriteExisting = overwriteExisting;
                Staged = Storage.TemporaryPath(target);
                Backup = Path.ChangeExtension(Staged, ".migration-backup");
            }
        }

        /// <summary>
        /// Kept in staging order; Apply walks it forward and RollBack backward.
        /// </summary>
        readonly List<Copy> copies = new List<Copy>();
        /// <summary>
        /// Set by Complete; until then Dispose keeps backups so originals stay recoverable.
        /// </summary>
        bool completed;

        /// <summary>
        /// Wraps listing failures in an IOException that carries a user-facing message and the
        /// directory.
        /// </summary>
        internal static string[] ReadSource(string directory)
        {
            try { return Directory.GetFiles(directory); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new IOException("无法读取旧保存目录。请恢复目录后重试，或取消勾选「迁移数据」，仅切换位置。\n" + directory, ex);
            }
        }

        /// <summary>
        /// Proves the directory is writable by creating a uniquely named file that is deleted on
        /// close; any failure propagates.
        /// </summary>
        internal static void CheckWritableDirectory(string directory)
        {
            Directory.CreateDirectory(directory);
            using (new FileStream(Path.Combine(directory, Path.GetRandomFileName()),
                FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
            {
            }
        }

        /// <summary>
        /// Stages note files, or png/jpg/jpeg images, whose destination copy is missing or differs;
        /// identical files are skipped. For notes it also schedules stale companion files for
        /// removal and pins local history keys.
        /// </summary>
        internal void Prepare(string source, string destination, bool isNoteDirectory)
        {
            var files = ReadSource(source);
            foreach (var file in files)
            {
                var name = Path.GetFileName(file);
                if (isNoteDirectory ? !Storage.IsNoteFile(name) : !IsExportedImage(name)) continue;
                var target = Path.Combine(destination, name);
                // A folder with the file's name would make the later move or replace fail, so
                // preparation stops here.
                if (Directory.Exists(target))
                    throw new IOException("目标位置已有同名文件夹，请移开该文件夹后重试：" + target);
                if (!File.Exists(target) || !Storage.SameContents(file, target))
                    Stage(file, target, true);
            }
            if (!isNoteDirectory) return;

            // Case-insensitive like Windows paths; used to see which companion files each note
            // lacks in the source.
            var oldFiles = new HashSet<string>(files, StringComparer.OrdinalIgnoreCase);
            // GUID-named folders under the cloud root plus the signed-in user, whose stored
            // history may need its key preserved.
            var accounts = Directory.Exists(CloudStore.Root)
                ? Directory.GetDirectories(CloudStore.Root).Select(Path.GetFileName)
                    .Where(id => Guid.TryParse(id, out _)).ToList()
                : new List<string>();
            if (CloudStore.UserId != null) accounts.Add(CloudStore.UserId);
            foreach (var rtf in files.Where(p => p.EndsWith(".rtf", StringComparison.OrdinalIgnoreCase)))
            {
                // A destination companion file with no source counterpart would otherwise attach
                // to the migrated note. Example: the source has a.rtf but not a.rtf plus a suffix,
                // while the destination has that file, so it is moved to a backup.
                foreach (var suffix in Storage.NoteFileSuffixes) if (!oldFiles.Contains(rtf + suffix))
                {
                    var target = Path.Combine(destination, Path.GetFileName(rtf) + suffix);
                    if (Directory.Exists(target))
                        throw new IOException("目标位置已有同名文件夹，请移开该文件夹后重试：" + target);
                    if (File.Exists(target))
                        copies.Add(new Copy(target, true) { Remove = true });
                }
                PreserveLegacyHistory(rtf, destination, accounts);
            }
        }

        void PreserveLegacyHistory(string source, string destination, List<string> accounts)
        {
            // Key derived from the source path with default metadata. Only notes that have stored
            // versions under it and no LocalHistoryKey yet get their metadata rewritten to pin
            // that key at the new location.
            var key = Notes.NoteLocalHistory.DocumentKey(source, new NoteMetadata());
            if (!Notes.NoteLocalHistory.HasStoredVersions(key, accounts)) return;
            var sub = source + ".meta.json";
            // A missing sidecar starts from default metadata with the current theme.
            var meta = Storage.ReadJson<JObject>(sub, () =>
                JObject.FromObject(new NoteMetadata { ThemeId = NoteTheme.Current().Id }), false);
            if (!string.IsNullOrEmpty(meta.Value<string>("LocalHistoryKey"))) return;
            meta["LocalHistoryKey"] = key;
            var target = Path.Combine(destination, Path.GetFileName(sub));
            var content = meta.ToString(Formatting.None);
            // If the sidecar is already staged or marked for removal, its staged file is rewritten
            // instead. Clearing Remove turns a pending removal into a replacement with this
            // content, and the digest is recomputed for RollBack.
            var copy = copies.Find(c =>
                string.Equals(c.Target, target, StringComparison.OrdinalIgnoreCase));
            if (copy == null) StageText(target, content);
            else
            {
                File.WriteAllText(copy.Staged, content);
                copy.Remove = false;
                copy.Digest = Digest(copy.Staged);
            }
        }

        internal static void InitializeTodoDirectory(string source, string destination)
        {
            using (var migration = new StorageLocationMigration())
            {
                try
                {
                    TodoStore.ValidateMigrationData(source);
                    var originals = new HashSet<string>(
                        ReadSource(source), StringComparer.OrdinalIgnoreCase);
                    bool hadData = TodoStore.StorageFiles.Any(
                        name => originals.Contains(Path.Combine(source, name)));
                    CheckWritableDirectory(destination);
                    if (hadData)
                    {
                        migration.PrepareTodos(source, destination);
                        migration.Apply();
                        foreach (var name in TodoStore.StorageFiles)
                        {
                            var src = Path.Combine(source, name);
                            var dst = Path.Combine(destination, name);
                            // A file that existed must now match byte for byte, and one that did
                            // not must not have appeared in either place. Example: a storage file
                            // created in the source during Apply triggers rollback.
                            if (originals.Contains(src) ? !Storage.SameContents(src, dst) :
                                    File.Exists(src) || File.Exists(dst))
                                throw new IOException("迁移期间待办文件发生变化，已保留原目录。");
                        }
                    }
                    TodoStore.ValidateMigrationData(destination);
                    InitConfig.CommitDefaultTodoDirectory(destination);
                    migration.Complete();
                }
                catch (Exception ex) when (
                    ex is IOException || ex is InvalidDataException ||
                    ex is UnauthorizedAccessException || ex is System.Security.SecurityException ||
                    ex is JsonException)
                {
                    var rollback = migration.RollBack();
                    Program.LogError(new IOException("待办目录未切换，下次启动将重试。" + rollback, ex));
                }
            }
        }

        internal void PrepareTodos(string source, string destination)
        {
            var originals = new HashSet<string>(
                ReadSource(source), StringComparer.OrdinalIgnoreCase);
            foreach (var name in TodoStore.StorageFiles)
            {
                var file = Path.Combine(source, name);
                var target = Path.Combine(destination, name);
                bool oldExists = originals.Contains(file);
                if (File.Exists(target) && oldExists &&
                    Storage.SameContents(file, target)) continue;
                if (File.Exists(target) || Directory.Exists(target))
                    throw new IOException(
                        "目标位置已有不同的待办数据。请选择其他目录，或取消勾选「迁移数据」以使用目标目录的数据。\n" +
                        destination);
                // Without overwrite permission Apply uses File.Move, which throws if a target
                // appears after this check.
                if (oldExists) Stage(file, target, false);
            }
        }

        // 设备身份与同步历史属于整个云文件夹（按账户独立）,迁移保存目录时一并合并到目标目录的同步状态中。
        internal void PrepareNoteSync(string source, string destination, string original)
        {
            // A missing cloud root means there is no sync state to merge.
            string[] accounts; try { accounts = Directory.GetDirectories(CloudStore.Root); } catch (DirectoryNotFoundException) { return; }
            var names = new HashSet<string>(
                Directory.GetFiles(source, "*.rtf").Select(Path.GetFileName), StringComparer.OrdinalIgnoreCase);
            foreach (var account in accounts)
            {
                var nameOnly = Path.GetFileName(account);
                Guid id;
                if (!Guid.TryParse(nameOnly, out id)) continue;
                var oldFile = CloudStore.StateFile(nameOnly, source, original);
                var targetFile = CloudStore.StateFile(nameOnly, destination, original);
                bool hadState = CloudStore.StateFileExists(oldFile) ||
                    CloudStore.StateFileExists(oldFile + ".bak");
                bool conflict = CloudStore.StateFileExists(targetFile) ||
                    CloudStore.StateFileExists(targetFile + ".bak");
                // Accounts with state on neither side are skipped; state that exists only at the
                // target is still rewritten, so its records for incoming names are dropped.
                if (!hadState && !conflict) continue;
                var oldState = CloudStore.ReadState(nameOnly, source, original);
                var localState = CloudStore.ReadState(nameOnly, destination, original);
                // 一个便签可以通过改名同时离开旧目录又迁到目标目录。按云端 RemoteId 识别同一张云端便签。
                var trackedRemoteIds = new HashSet<string>(
                    oldState.Notes.Where(p => names.Contains(p.Key)).Select(p => p.Value.RemoteId));
                // Destination records for incoming names are dropped so the source's records
                // replace them. Other records stay unless they track the RemoteId of an incoming
                // note: those are dropped, or abort the migration when they still carry edits, a
                // delete request or a file.
                foreach (var r in localState.Notes.ToArray())
                {
                    if (!names.Contains(r.Key))
                    {
                        if (!trackedRemoteIds.Contains(r.Value.RemoteId)) continue;
                        if (r.Value.Pending != null || r.Value.DeleteRequested ||
                            File.Exists(Path.Combine(destination, r.Key)))
                            throw new IOException(
                                "目标目录已有同一张云端便签的不同文件名，无法合并两份编辑记录。" +
                                "请选择空目录迁移，或仅切换位置。\n" + r.Key);
                    }
                    localState.Notes.Remove(r.Key);
                }
                foreach (var key in names)
                {
                    // The removal above means these keys are absent, so Add cannot hit a
                    // duplicate.
                    CloudRecord r; if (oldState.Notes.TryGetValue(key, out r)) localState.Notes.Add(key, r);
                }
                // Pending deletions from the source are carried over so the remote copy still gets
                // deleted, unless the destination already has a record or file of that name.
                foreach (var r in oldState.Notes)
                    if (r.Value.DeleteRequested || r.Value.Pending?.Value<string>("action") == "delete")
                        if (!localState.Notes.ContainsKey(r.Key) && !File.Exists(Path.Combine(destination, r.Key)))
                            localState.Notes.Add(r.Key, r.Value);
                // Source image entries win over destination entries with the same key.
                foreach (var image in oldState.Images)
                    localState.Images[image.Key] = image.Value;
                // 重置同步游标，下次同步从头扫描。
                localState.Cursor = "0";
                localState.BootstrapAfter = localState.BootstrapCursor = null;
                localState.BootstrapComplete = false;
                var serialized = JsonConvert.SerializeObject(localState);
                // Creates the per-account folder so the staged and final paths can be written.
                Directory.CreateDirectory(Path.GetDirectoryName(targetFile));
                StageText(targetFile, serialized);
                // An existing .bak gets the same merged content, so a fallback read cannot return
                // the old state.
                if (File.Exists(targetFile + ".bak")) StageText(targetFile + ".bak", serialized);
            }
        }

        /// <summary>
        /// Writes generated content as a staged copy that may overwrite its target.
        /// </summary>
        void StageText(string target, string content)
        {
            var copy = new Copy(target, true); copies.Add(copy);
            File.WriteAllText(copy.Staged, content); copy.Digest = Digest(copy.Staged);
        }

        /// <summary>
        /// Copies a source file to its staged path and records its digest.
        /// </summary>
        void Stage(string file, string target, bool overwriteExisting)
        {
            var copy = new Copy(target, overwriteExisting); copies.Add(copy);
            File.Copy(file, copy.Staged);
            var attributes = File.GetAttributes(copy.Staged);
            // A read-only staged copy would carry the attribute to the target and hinder later
            // replacement or deletion in RollBack.
            if ((attributes & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(copy.Staged, attributes & ~FileAttributes.ReadOnly);
            using (var stream = new FileStream(copy.Staged, FileMode.Open,
                FileAccess.ReadWrite, FileShare.None))
            using (var sha = SHA256.Create())
            {
                // Flush(true) writes the data through to disk before hashing; the stream is still
                // at position 0, so the hash covers the whole file.
                stream.Flush(true);
                copy.Digest = sha.ComputeHash(stream);
            }
        }

        /// <summary>
        /// Installs copies in staging order and stops at the first exception. Installed is set only
        /// on finished entries, so RollBack knows what to undo. Replacements keep the displaced
        /// file in Backup, and removals move the target there.
        /// </summary>
        internal void Apply()
        {
            foreach (var copy in copies)
            {
                if (copy.Remove)
                {
                    File.Move(copy.Target, copy.Backup); copy.Installed = true; continue;
                }
                copy.ReplacesExisting = copy.OverwriteExisting && File.Exists(copy.Target);
                if (copy.ReplacesExisting) File.Replace(copy.Staged, copy.Target, copy.Backup);
                else File.Move(copy.Staged, copy.Target);
                copy.Installed = true;
            }
        }

        internal void Complete() { completed = true; }

        /// <summary>
        /// Undoes in reverse order and continues after errors. Returns an empty string, or a
        /// message naming the folder of the last file that could not be restored.
        /// </summary>
        internal string RollBack()
        {
            string failed = null;
            for (int i = copies.Count - 1; i >= 0; i--)
            {
                var copy = copies[i];
                try
                {
                    bool hasBackup = File.Exists(copy.Backup);
                    // Entries Apply never reached that left no backup need nothing.
                    if (!copy.Installed && !hasBackup) continue;
                    if (copy.Remove) { File.Move(copy.Backup, copy.Target); continue; }
                    if (copy.Installed && copy.ReplacesExisting && !hasBackup)
                        throw new IOException("找不到迁移前的文件备份：" + copy.Backup);
                    if (!File.Exists(copy.Target))
                    {
                        if (hasBackup) File.Move(copy.Backup, copy.Target);
                        continue;
                    }
                    // A target whose content no longer matches the staged digest changed after
                    // migration, so it is reported and left alone rather than overwritten.
                    if (!Digest(copy.Target).SequenceEqual(copy.Digest))
                        throw new IOException("目标文件在迁移期间发生变化：" + copy.Target);
                    // Restores the original over the migrated file, or deletes a file that did not
                    // exist before.
                    if (hasBackup) File.Replace(copy.Backup, copy.Target, null);
                    else File.Delete(copy.Target);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Program.LogError(ex); failed = copy.Target;
                }
            }
            return failed == null ? "" :
                "\n部分迁移文件未能恢复，请检查目标目录：" + Path.GetDirectoryName(failed);
        }

        /// <summary>
        /// Staged files remain only for entries Apply did not install. Backups are deleted only
        /// after Complete, so a failed migration keeps them for recovery.
        /// </summary>
        public void Dispose()
        {
            foreach (var copy in copies)
            {
                DeleteTemporary(copy.Staged);
                if (completed) DeleteTemporary(copy.Backup);
            }
        }

        static bool IsExportedImage(string name)
        {
            return name.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
                name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                name.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// SHA-256 of a file's current content, compared with Copy.Digest.
        /// </summary>
        static byte[] Digest(string path)
        {
            using (var stream = File.OpenRead(path)) using (var sha = SHA256.Create())
                return sha.ComputeHash(stream);
        }


        /// <summary>
        /// Cleanup failures are logged and ignored so disposal finishes.
        /// </summary>
        static void DeleteTemporary(string path)
        {
            try { File.Delete(path); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            { Program.LogError(ex); }
        }

    }
}
