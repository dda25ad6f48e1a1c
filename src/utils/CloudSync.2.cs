using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VelleTix.utils
{
    /// <summary>账号会话、状态机以及与云端的同步调度；磁盘 I/O 已放到线程池。</summary>
    internal sealed partial class CloudSync : IDisposable
    {
        /// <summary>
        /// Set by the constructor to the newest instance and cleared by Dispose only while it still
        /// points at this one; the static OpenNotes helper reads it to reach the editor callback.
        /// </summary>
        internal static CloudSync Current { get; private set; }
        /// <summary>
        /// Session is replaced by a new copy on renewal and in RequireLogin rather than edited in
        /// place, so the ReferenceEquals check in EnsureAccess can tell that the login changed
        /// during an outstanding request.
        /// </summary>
        internal CloudSession Session { get; private set; }
        internal string Status { get; private set; } = "未登录";
        /// <summary>
        /// Per-account sync index, null when signed out; history methods compare this reference
        /// before and after each await to detect an account switch.
        /// </summary>
        private CloudState state;
        private readonly CloudApi api;
        private readonly Func<IEnumerable<ICloudNote>> openNotes;
        private readonly bool automaticSync;
        /// <summary>
        /// Held for a whole sync pass, a version restore, sign-in and sign-out; RunSync only tries
        /// it with a zero timeout, so a timer tick never queues behind a running pass.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Serialises token renewal in EnsureAccess; SignIn and SignOut take it after gate, in the
        /// same order, so no renewal can finish against a session they are replacing.
        /// </summary>
        private readonly SemaphoreSlim authGate = new SemaphoreSlim(1, 1);
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Cancellation source of the pass in progress, null between passes; sign-in, sign-out,
        /// turning on incognito mode and Dispose cancel it.
        /// </summary>
        private CancellationTokenSource running;
        private bool disposed;
        private CancellationTokenSource accountLifetime = new CancellationTokenSource();
        /// <summary>
        /// After the upgrade endpoint answers 404, the legacy access token keeps being returned
        /// until this time instead of retrying the upgrade on every call.
        /// </summary>
        private DateTime legacyUpgradeRetryUtc;
        /// <summary>
        /// Incremented after each real renewal attempt; a caller that waited on authGate while the
        /// counter moved rethrows that attempt's recorded failure instead of sending another
        /// request.
        /// </summary>
        private int authAttempt;
        private Exception lastAuthFailure;
        /// <summary>
        /// File name of the note currently being pushed; NoteStatus reports it as syncing.
        /// </summary>
        private string activeFile;
        private Guid? avatarVersion;
        private CancellationTokenSource avatarDownload;
        private readonly SyncSchedule schedule = new SyncSchedule();
        internal byte[] AvatarImage { get; private set; }
        internal bool NeedsLogin { get; private set; }
        internal bool Busy { get; private set; }
        /// <summary>
        /// A SemaphoreSlim created with one slot has CurrentCount 0 while held, so this is true
        /// during a sync pass, restore, sign-in, sign-out or token renewal.
        /// </summary>
        internal bool IsCloudOperationActive =>
            gate.CurrentCount == 0 || authGate.CurrentCount == 0;
        internal DateTime? LastSyncUtc { get; private set; }
        internal event Action Changed;

        internal CancellationToken AccountLifetimeToken => accountLifetime.Token;

        /// <summary>
        /// The checks run in a fixed order: no session or another account's file gives null, then
        /// re-login needed, unindexed, being pushed, failed, local-only empty, and finally synced.
        /// Synced needs a positive revision, no pending operation or deletion, and a stored stamp
        /// equal to the file's current stamp. For example, a record at revision 3 whose file was
        /// edited after its last push has a different QuickStamp and shows as pending.
        /// </summary>
        internal string NoteStatus(string name)
        {
            if (Session == null) return null;
            name = Path.GetFileName(name);
            if (!CloudStore.BelongsTo(name, Session.UserId)) return null;
            if (NeedsLogin) return "需重新登录";
            if (state == null || !state.Notes.TryGetValue(name, out CloudRecord row)) return "待同步";
            string stamp = CloudStore.QuickStamp(PathOf(name));
            if (activeFile == name) return "同步中";
            if (row.LastError != null && row.ErrorStamp == stamp) return "同步失败";
            if (row.LocalOnlyEmpty && row.LocalStamp == stamp) return "仅本地";
            return row.Revision > 0 && row.Pending == null && !row.DeleteRequested &&
                row.LocalStamp == stamp ? "已同步" : "待同步";
        }

        /// <summary>
        /// The error text is returned only when NoteStatus reports a failure, so an error recorded
        /// against an older stamp of the file is hidden once the file changes. state cannot be null
        /// here, because that status needs a record.
        /// </summary>
        internal string NoteError(string name)
        {
            name = Path.GetFileName(name);
            return NoteStatus(name) == "同步失败" && state.Notes.TryGetValue(name, out CloudRecord row)
                ? row.LastError : null;
        }

        /// <summary>上一次成功复制该便签的设备名；只返回当前账号自有且以服务器记录为依据的信息。</summary>
        internal string NoteSourceDevice(string name)
        {
            // A record that was never accepted by the server has revision 0 and yields null even
            // if a device name was stored earlier.
            name = Path.GetFileName(name);
            return Session != null && CloudStore.BelongsTo(name, Session.UserId) &&
                state != null && state.Notes.TryGetValue(name, out CloudRecord row) && row.Revision > 0
                ? row.SourceDevice : null;
        }
        /// <summary>
        /// Guard run by every history operation, before and again after its awaits. It throws
        /// instead of returning null so the caller aborts. It accepts only a synced, not deleted,
        /// not pending-delete record whose RemoteId parses as a Guid, which keeps the value
        /// concatenated into request paths in Guid form.
        /// </summary>
        private CloudRecord HistoryRecord(string name)
        {
            if (disposed || Storage.Incognito || Session == null || NeedsLogin)
                throw new InvalidOperationException("请登录后查看已同步便签的历史版本。");
            if (state == null || !CloudStore.BelongsTo(name, Session.UserId) ||
                !state.Notes.TryGetValue(name, out CloudRecord row) || row.Revision <= 0 ||
                row.Deleted || row.DeleteRequested || !Guid.TryParse(row.RemoteId, out _))
                throw new InvalidOperationException("这张便签同步后可查看历史版本。");
            return row;
        }

        /// <summary>
        /// Links the caller's token with the current account token. The extra check after the read
        /// drops a result that arrives just as the account changes. Cancellation caused only by the
        /// account change becomes an InvalidOperationException telling the user to reopen history,
        /// while cancellation by the caller propagates as it is.
        /// </summary>
        private async Task<T> ReadDuringAccountSession<T>(CancellationToken cancel, Func<CancellationToken, Task<T>> read)
        {
            CancellationToken session = accountLifetime.Token;
            using (CancellationTokenSource request = CancellationTokenSource.CreateLinkedTokenSource(cancel, session))
            {
                try
                {
                    T value = await read(request.Token);
                    request.Token.ThrowIfCancellationRequested();
                    return value;
                }
                catch (OperationCanceledException) when (session.IsCancellationRequested && !cancel.IsCancellationRequested)
                {
                    throw new InvalidOperationException("便签或账号已变更，请重新打开历史。");
                }
            }
        }
        internal async Task<JArray> ReadNoteVersions(string name, long? before, CancellationToken cancel)
        {
            // The state reference is captured before any await so the later ReferenceEquals check
            // can tell whether sign-in or sign-out replaced it.
            CloudState account = state; CloudRecord row = HistoryRecord(name);
            string id = row.RemoteId;
            // Revisions are formatted with the invariant culture so the query number never picks
            // up locale digit grouping; a null value asks for the newest page.
            string query = before == null ? "" :
                "?before=" + before.Value.ToString(CultureInfo.InvariantCulture);
            JObject result;
            try
            {
                result = await ReadDuringAccountSession(cancel, token =>
                    api.Json("/notes/" + id + "/versions" + query, null, Session.Token,
                             null, token));
            }
            catch (CloudApiException error)
            when (error.Status == 404 && error.Code == "not_found")
            { result = new JObject { ["versions"] = new JArray() }; }
            // Re-running HistoryRecord also rejects the result if the note was deleted, unsynced
            // or remapped to another remote id while the request was outstanding.
            if (!ReferenceEquals(state, account) || HistoryRecord(name).RemoteId != id)
                throw new InvalidOperationException("便签或账号已变更，请重新打开历史。");
            // Every entry must belong to this note, have a positive revision, carry a document
            // object and, when paging, be strictly older than the cursor. For example, with before
            // = 10 an entry at revision 10 makes the whole page invalid.
            if (!(result["versions"] is JArray array) ||
                array.Any(value => value.Value<string>("id") != id ||
                    value.Value<long>("revision") <= 0 ||
                    (before != null && value.Value<long>("revision") >= before.Value) ||
                    !(value["document"] is JObject)))
                throw new InvalidDataException("云端历史版本数据无效。");
            return array;
        }
        internal async Task<string> PreviewNoteVersion(string name, JObject version, CancellationToken cancel)
        {
            CloudState account = state;
            // The version's own id must equal the note's remote id, so a version object from
            // another note's history cannot be previewed under this name.
            string id = version.Value<string>("id");
            if (HistoryRecord(name).RemoteId != id)
                throw new InvalidOperationException("请重新打开这张便签的历史。");
            // Converts the version's document through CloudDocuments.Import and returns the
            // resulting string to the caller; this method writes nothing to the note file.
            string restored = await ReadDuringAccountSession(cancel, token =>
                CloudDocuments.Import((JObject)version["document"], api,
                                      Session.Token, token));
            if (!ReferenceEquals(state, account) || HistoryRecord(name).RemoteId != id)
                throw new InvalidOperationException("便签或账号已变更，请重新打开历史。");
            return restored;
        }
        /// <summary>
        /// Runs under gate so it cannot interleave with a sync pass over the same record. The
        /// parameter revision is the base revision the user saw and goes out as baseRevision;
        /// fromRevision selects the version to restore. Returns false when the request is stale or
        /// the server did not report it as applied.
        /// </summary>
        internal async Task<bool> RestoreNoteVersion(string name, string id, long revision,
                                               long fromRevision, string operationId,
                                               CancellationToken cancel)
        {
            CloudState account = state;
            await gate.WaitAsync(cancel);
            try
            {
                CloudRecord row = HistoryRecord(name);
                if (!ReferenceEquals(state, account) || row.RemoteId != id)
                    throw new InvalidOperationException("便签或账号已变更，请重新打开历史。");
                // The local record has already moved past the revision the history was read at, so
                // nothing is sent and false tells the caller the view is stale.
                if (row.Revision > revision) return false;
                string path = PathOf(name);
                // A missing file, or one with unsynced edits, pending work or open unsaved
                // editors, would be overwritten by the restored version, so the restore is
                // refused.
                if (!File.Exists(path) || !await CanInstall(path, row, cancel))
                    throw new InvalidOperationException("这张便签有未同步的本机修改，请先同步再恢复。");
                CheckSyncAllowed(cancel);
                JObject operation = new JObject
                {
                    ["operationId"] = operationId, ["noteId"] = id,
                    ["baseRevision"] = revision, ["fromRevision"] = fromRevision,
                    ["action"] = "restore_version"
                };
                JObject response = await api.Json("/sync/push",
                    new JObject { ["operations"] = new JArray(operation) },
                    Session.Token, null, cancel);
                // Checked again after the push, so if incognito mode was turned on or the call was
                // canceled meanwhile the response is not installed.
                CheckSyncAllowed(cancel);
                // The response must contain at least one result holding a note object with the
                // same id; otherwise an IOException is thrown and the local file stays as it was.
                JObject result = (JObject)response["results"]?[0] ??
                    throw new IOException("恢复响应无效，请重试。");
                if (!(result["note"] is JObject remote) || remote.Value<string>("id") != id)
                    throw new IOException("恢复响应无效，请重试。");
                // The returned note goes through Receive, so a failed install is kept in Deferred
                // and retried by the next sync pass.
                await Receive(remote, cancel);
                return result.Value<string>("status") == "applied";
            }
            finally { gate.Release(); }
        }

        private static bool CaptureSourceDevice(CloudRecord record, JObject remote)
        {
            if (record.SourceDevice != null || !(remote["sourceDevice"] is JObject source)) return false;
            string kind = source.Value<string>("kind");
            if (kind == "web") record.SourceDevice = "网页端";
            if (kind == "desktop")
            {
                string text = source.Value<string>("name") ?? "";
                text = new string(text.Where(c => !char.IsControl(c) &&
                    char.GetUnicodeCategory(c) != UnicodeCategory.Format).Take(120).ToArray()).Trim();
                if (text.Length > 0) record.SourceDevice = text;
            }
            return record.SourceDevice != null;
        }

        internal CloudSync(CloudApi api = null, bool start = true, Func<IEnumerable<ICloudNote>> openNotes = null)
        {
            // Current is assigned before the session is restored, so the static helpers already
            // see this instance while the constructor runs.
            this.api = api ?? new CloudApi(null);
            Current = this;
            this.openNotes = openNotes ?? DefaultOpenNotes;
            automaticSync = start;
            // Ordinary requests call EnsureAccess with no rejected token. Renewal passes the token
            // the server refused, which prevents the same cached token from coming back.
            this.api.AccessToken = token => EnsureAccess(null, token);
            this.api.RenewAccessToken = (rejected, token) => EnsureAccess(rejected, token);
            RestoreSavedSession();
            TodoStore.Changed += TodoChanged;
            // Each tick asks the schedule whether a pass is due and whether it should upload or
            // only look for changes. RunSync returns at once when a pass is already running.
            timer.Tick += async (s, e) =>
            {
                DateTime now = DateTime.UtcNow;
                if (schedule.IsDue(now)) await RunSync(schedule.UploadDue(now), false);
            };
            UpdateTimer();
        }

        /// <summary>
        /// Status is set even after Dispose, but the Changed event is raised only before it.
        /// </summary>
        private void Update(string status)
        {
            Status = status;
            if (!disposed) Changed?.Invoke();
        }

        /// <summary>
        /// A failure part-way leaves the fields assigned so far in place. For example, a readable
        /// session with an unreadable state leaves Session set, state null and NeedsLogin true, and
        /// NoteStatus then reports that re-login is needed. Status is set directly without raising
        /// Changed.
        /// </summary>
        private void RestoreSavedSession()
        {
            try
            {
                Session = CloudStore.ReadSession();
                CloudStore.UserId = Session?.UserId;
                state = Session == null ? null : CloudStore.ReadState(Session.UserId);
                NeedsLogin = Session?.ReauthenticationRequired == true;
                Status = Storage.Incognito ? PrivacyPausedStatus : Session == null ? "未登录"
                    : NeedsLogin ? "登录已失效，本机内容已保留，请重新登录"
                    : "已登录，等待连接云端";
            }
            catch (Exception error) { Status = error.Message; NeedsLogin = true; }
        }
        private const string PrivacyPausedStatus = "无痕模式，已暂停同步";
        /// <summary>
        /// These codes mean the stored login can no longer be renewed and lead to RequireLogin.
        /// Other codes, such as access_expired, are shown as temporary and retried.
        /// </summary>
        private static bool InvalidCredential(CloudApiException error) =>
            error.Code == "session_revoked" || error.Code == "refresh_expired" ||
            error.Code == "refresh_revoked" || error.Code == "refresh_reused" ||
            error.Code == "account_disabled" || error.Code == "invalid_credentials" ||
            error.Code == "session_expired" || error.Code == "legacy_expired";

        /// <summary>
        /// Incognito mode is turned into an OperationCanceledException carrying the paused message,
        /// so callers' cancellation handlers stop the work without recording a note failure.
        /// </summary>
        private static void CheckSyncAllowed(CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            if (Storage.Incognito)
                throw new OperationCanceledException(PrivacyPausedStatus);
        }

        /// <summary>只有重新打开的设备拥有私有续期会话；无痕模式和待重新登录的账号都不能作为登录端。</summary>
        internal bool CanUseAccountTransfer => TransferLoginAvailable(Session);

        /// <summary>
        /// The challenge is posted with no access token argument, and the scope is linked to the
        /// account token, so signing out or switching accounts cancels the request.
        /// </summary>
        internal async Task<string> IssueBrowserProfileCode(string challenge, CancellationToken cancel)
        {
            using (CancellationTokenSource scope = CancellationTokenSource.CreateLinkedTokenSource(cancel, AccountLifetimeToken))
            {
                CheckSyncAllowed(scope.Token);
                JObject result = await api.Json("/auth/browser-handoff", new {
                    challenge
                }, cancellationToken: scope.Token);
                CheckSyncAllowed(scope.Token);
                return result.Value<string>("code");
            }
        }

        /// <summary>
        /// Needs this to be the live instance, a configured API, no incognito mode, no pending
        /// re-login, a protocol version 2 session and a session id that parses as a Guid.
        /// </summary>
        private bool TransferLoginAvailable(CloudSession login) =>
            ReferenceEquals(Current, this) && !disposed && api.IsConfigured &&
            !Storage.Incognito && !NeedsLogin && login != null && login.ProtocolVersion == 2 &&
            !login.ReauthenticationRequired && Guid.TryParse(login.SessionId, out _);

        /// <summary>浏览器请求只使用 Cloud 的账号取消令牌；退登、关闭或重签会立使令牌失效。</summary>
        internal CancellationToken AccountTransferLifetime(CloudSession expected)
        {
            // The caller's captured login must match the current one by user and session id. For
            // example, after a re-login to the same account the session id differs and the
            // transfer is refused.
            CloudSession current = Session;
            if (!TransferLoginAvailable(current) || expected == null ||
                expected.UserId != current.UserId || expected.SessionId != current.SessionId)
                throw new InvalidOperationException("请在两台电脑登录同一个小羊账号后重试。");
            return accountLifetime.Token;
        }

        /// <summary>
        /// The expected login is checked again around every await, so a sign-out or re-login during
        /// the exchange ends it with an InvalidOperationException. An access_expired 401 renews
        /// once, passing the refused token, and retries the request once.
        /// </summary>
        internal async Task<JObject> AccountTransferRequest(HttpMethod method, string path, CloudSession expected,
                                                            object body, CancellationToken cancel)
        {
            AccountTransferLifetime(expected);
            string token = await EnsureAccess(null, cancel);
            AccountTransferLifetime(expected);
            JObject response;
            try { response = await api.TransferJson(method, path, body, token, cancel); }
            catch (CloudApiException error) when (error.Status == 401 && error.Code == "access_expired")
            {
                // 刷新必须也基于申请前的登录状态；响应返回时，直接复用旧访问令牌会让
                // 已轮换的刷新业务在云端再次启动。
                AccountTransferLifetime(expected);
                token = await EnsureAccess(token, cancel);
                AccountTransferLifetime(expected);
                response = await api.TransferJson(method, path, body, token, cancel);
            }
            AccountTransferLifetime(expected);
            return response;
        }

        /// <summary>
        /// The new source is installed before the old one is cancelled, so code that reads
        /// AccountLifetimeToken from a cancellation callback already gets the new, uncancelled
        /// token.
        /// </summary>
        private void ResetAccountLifetime()
        {
            CancellationTokenSource previous = accountLifetime;
            accountLifetime = new CancellationTokenSource();
            previous.Cancel();
            previous.Dispose();
        }

        /// <summary>
        /// The session is kept as a copy with every token and pending renewal id removed and the
        /// re-authentication flag set. The user id therefore survives: this account's local notes
        /// stay visible and the same account can sign in again. Replacing the object instead of
        /// editing it makes an in-flight EnsureAccess fail its ReferenceEquals check, and saving it
        /// makes the state survive a restart.
        /// </summary>
        private void RequireLogin()
        {
            if (Session == null) return;
            CloudSession clearedLogin = Session.Copy();
            clearedLogin.Token = clearedLogin.RefreshToken = clearedLogin.PendingRefreshToken = null;
            clearedLogin.PendingUpgradeRequestId = clearedLogin.PendingRefreshRequestId = null;
            clearedLogin.ReauthenticationRequired = true;
            Session = clearedLogin;
            NeedsLogin = true;
            ResetAccountLifetime();
            ClearAvatar();
            CloudStore.SaveSession(clearedLogin);
            Update("登录已失效，本机内容已保留，请重新登录");
        }
        private async Task<string> EnsureAccess(string rejectedToken, CancellationToken cancel)
        {
            api.EnsureConfigured();
            // Read before waiting on authGate; if it differs once the gate is held, another caller
            // made a renewal attempt while this one waited.
            int observedAttempt = Volatile.Read(ref authAttempt);
            await authGate.WaitAsync(cancel);
            bool attempted = false;
            try
            {
                CheckSyncAllowed(cancel);
                CloudSession login = Session;
                if (disposed) throw new OperationCanceledException();
                if (login == null || NeedsLogin || login.ReauthenticationRequired)
                    throw new CloudApiException(401, "请重新登录，本机内容已保留。", "session_revoked");
                // A session without a refresh token is the older kind: it has only an access token
                // and must be upgraded rather than refreshed.
                bool protocolV2 = !string.IsNullOrEmpty(login.RefreshToken);
                // A refresh request id saved by an earlier attempt whose outcome was never
                // recorded; that exact request, with the same id and refresh token, is sent again
                // instead of a new one.
                bool renewing = !string.IsNullOrEmpty(login.PendingRefreshRequestId);
                // The cached token is returned only for a version 2 session with no unfinished
                // refresh, a 43-character token, more than 45 seconds of validity left, and no
                // rejection of that very token. A token expiring in 30 seconds is renewed instead.
                if (protocolV2 && !renewing &&
                    login.Token?.Length == 43 &&
                    login.ExpiresUtc > DateTime.UtcNow.AddSeconds(45) &&
                    (rejectedToken == null || rejectedToken != login.Token))
                    return login.Token;
                if (!protocolV2 && login.ExpiresUtc <= DateTime.UtcNow)
                {
                    RequireLogin();
                    throw new CloudApiException(401, "原有登录已过期，请重新登录。", "legacy_expired");
                }
                // An expired refresh token forces re-login, except while a saved refresh request
                // is still pending; that request is sent again.
                if (protocolV2 && !renewing && login.RefreshExpiresUtc <= DateTime.UtcNow)
                {
                    RequireLogin();
                    throw new CloudApiException(401, "长期未连接云端，请重新登录。", "refresh_expired");
                }
                // During the back-off after a 404 from the upgrade endpoint, the old token keeps
                // being used unless the server has just refused it.
                if (!protocolV2 && legacyUpgradeRetryUtc > DateTime.UtcNow && rejectedToken == null)
                    return login.Token;
                // Rethrows the failure of the attempt made while this caller waited, keeping its
                // original stack trace, so waiters do not repeat a request that just failed.
                if (observedAttempt != authAttempt && lastAuthFailure != null)
                    ExceptionDispatchInfo.Capture(lastAuthFailure).Throw();
                attempted = true;
                lastAuthFailure = null;
                // Renewal works on a copy. The new request ids are saved to disk before anything
                // is sent, so after a crash or restart the same request id and refresh token are
                // sent again.
                CloudSession requested = login.Copy();
                JObject response;
                if (protocolV2)
                {
                    if (!renewing)
                    {
                        requested.PendingRefreshRequestId = Guid.NewGuid().ToString();
                        requested.PendingRefreshToken = requested.RefreshToken;
                        CloudStore.SaveSession(requested);
                        Session = requested;
                    }
                    Session = requested;
                    // The refresh request carries no access token; it is authenticated only by the
                    // pending refresh token and its request id.
                    response = await api.Json("/auth/desktop/refresh", new {
                        refreshToken = requested.PendingRefreshToken,
                        requestId = requested.PendingRefreshRequestId
                    }, cancellationToken: cancel);
                }
                else
                {
                    // The upgrade request id and any missing device id are created once and saved,
                    // so retries reuse them; the upgrade call itself is authenticated with the old
                    // access token.
                    if (string.IsNullOrEmpty(requested.PendingUpgradeRequestId))
                    {
                        requested.PendingUpgradeRequestId = Guid.NewGuid().ToString();
                        requested.DeviceId = requested.DeviceId ?? Guid.NewGuid().ToString();
                        CloudStore.SaveSession(requested);
                        Session = requested;
                    }
                    Session = requested;
                    try
                    {
                        response = await api.Json("/auth/desktop/upgrade", new {
                            requestId = requested.PendingUpgradeRequestId,
                            deviceName = Environment.MachineName, deviceId = requested.DeviceId
                        }, requested.Token, cancellationToken: cancel);
                    }
                    catch (CloudApiException error) when (error.Status == 404)
                    {
                        CheckSyncAllowed(cancel);
                        // Older server: keep the original signed-in session and try later.
                        legacyUpgradeRetryUtc = DateTime.UtcNow.AddMinutes(5);
                        // When the old token has been refused, keeping it would not help, so the
                        // 404 is rethrown instead of being answered with that token.
                        if (rejectedToken != null) throw;
                        return requested.Token;
                    }
                }
                CheckSyncAllowed(cancel);
                // The renewed login must name the same user and, for version 2, the same session;
                // a mismatch abandons the account through RequireLogin instead of switching
                // identity silently.
                CloudSession renewed = CloudSession.FromResponse(response, requested.DeviceId);
                if (renewed.UserId != requested.UserId ||
                    (protocolV2 && renewed.SessionId != requested.SessionId))
                {
                    RequireLogin();
                    throw new InvalidDataException("续期账号校验不一致，已停止同步。");
                }
                // If Session was replaced while the request was outstanding, the renewed login is
                // dropped so it cannot overwrite the newer state.
                if (disposed || !ReferenceEquals(Session, requested))
                    throw new OperationCanceledException();
                CloudStore.SaveSession(renewed);
                Session = renewed;
                return renewed.Token;
            }
            catch (CloudApiException error)
            {
                // Only failures of a real attempt are recorded for waiters. Credential errors
                // force re-login unless the call was canceled or incognito mode is on.
                if (attempted) lastAuthFailure = error;
                if (InvalidCredential(error) && !cancel.IsCancellationRequested && !Storage.Incognito)
                    RequireLogin();
                throw;
            }
            catch (Exception error)
            {
                // Cancellations are not recorded, so a canceled attempt is never replayed as a
                // failure to callers that were waiting.
                if (attempted && !(error is OperationCanceledException)) lastAuthFailure = error;
                throw;
            }
            finally
            {
                // Incremented with Interlocked because observedAttempt is read with Volatile.Read
                // outside the gate.
                if (attempted) Interlocked.Increment(ref authAttempt);
                authGate.Release();
            }
        }
        private string DirectoryPath => InitConfig.GetConfigValue("notesPath");
        /// <summary>
        /// Rejects index names that carry directory parts or lack the .rtf extension. For example,
        /// "..\\x.rtf" differs from its own file name part and throws before any path is built.
        /// </summary>
        private string PathOf(string name)
        {
            if (name != Path.GetFileName(name) ||
                !name.EndsWith(".rtf", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("同步索引中的文件名无效。");
            return Path.Combine(DirectoryPath, name);
        }
        /// <summary>
        /// Writes the whole state under the current user id; callers must have a non-null Session.
        /// </summary>
        private void Persist() => CloudStore.SaveState(Session.UserId, state);

        /// <summary>
        /// Notes whose record has ConflictOf set get the conflict-copy suffix; a filename without a
        /// record, or a null state, keeps its title.
        /// </summary>
        internal string DisplayTitle(string filename, string title)
        {
            return state?.Notes.TryGetValue(filename, out CloudRecord row) == true && row.ConflictOf != null
                ? title + "（冲突副本）"
                : title;
        }

        internal void Saved(string path = null)
        {
            // The cached hash is invalidated even when signed out or in incognito mode, so later
            // hash checks read the file again.
            CloudStore.InvalidateHash(path);
            if (Session == null || Storage.Incognito || NeedsLogin) return;
            schedule.Saved(DateTime.UtcNow);
            // While a pass is running, only Changed is raised, so the pass's own status text is
            // not overwritten by the saved message.
            if (Busy) { if (!disposed) Changed?.Invoke(); }
            else Update("本机已保存，等待同步");
        }

        private void TodoChanged() => Saved(null);

        /// <summary>
        /// 无痕模式由界面立即启用/关闭；未登录或登录已过期时离开无痕也不能把本地已登录状态当成可用。
        /// </summary>
        internal void ApplyPrivacyMode()
        {
            // Both directions reset the account token and clear the avatar, dropping in-flight
            // history, transfer and avatar work started under the previous mode.
            if (disposed) return;
            ResetAccountLifetime(); ClearAvatar();
            if (Storage.Incognito)
            {
                UpdateTimer();
                running?.Cancel();
                Update(PrivacyPausedStatus);
                return;
            }
            schedule.Reset();
            // With no session in memory the login is re-read from disk. RestoreSavedSession sets
            // Status without raising an event, so Changed is raised here.
            if (Session == null)
            {
                RestoreSavedSession();
                Changed?.Invoke();
            }
            else Update(NeedsLogin ? "请重新登录" : "已登录，等待同步");
            UpdateTimer();
        }

        private void UpdateTimer()
        {
            // The timer runs only when automatic sync was requested at construction, an API
            // endpoint is configured and incognito mode is off.
            if (automaticSync && api.IsConfigured && !Storage.Incognito) timer.Start(); else timer.Stop();
        }

        /// <summary>
        /// LINQ All stops at the first failed save, so notes after it are not saved in that call.
        /// With no open notes it returns true.
        /// </summary>
        internal static bool FlushOpen() => OpenNotes().All(note => note.SaveCurrentNoteSafe());

        /// <summary>
        /// Taken as an array so the editor list cannot change while callers iterate it; with no
        /// live instance the empty default is used.
        /// </summary>
        private static ICloudNote[] OpenNotes() => (Current?.openNotes() ?? DefaultOpenNotes()).ToArray();
        /// <summary>
        /// Paths are compared case-insensitively, so callers must pass the full path as returned by
        /// Path.GetFullPath for a match.
        /// </summary>
        private static IEnumerable<ICloudNote> OpenNotesAt(string fullPath) => OpenNotes()
            .Where(note => string.Equals(note.FilePath, fullPath, StringComparison.OrdinalIgnoreCase));

        private static IEnumerable<ICloudNote> DefaultOpenNotes() => Enumerable.Empty<ICloudNote>();

        internal async Task SignIn(CloudSession session)
        {
            if (Storage.Incognito) throw new InvalidOperationException("无痕模式下不启用账号同步。");
            // The account token is captured before waiting, so a sign-in that was queued behind
            // another account change is abandoned instead of overriding it.
            CancellationToken requestedDuring = accountLifetime.Token;
            running?.Cancel();
            await gate.WaitAsync();
            await authGate.WaitAsync();
            try
            {
                requestedDuring.ThrowIfCancellationRequested();
                if (Storage.Incognito) throw new InvalidOperationException("无痕模式下不启用账号同步。");
                // Never load cloud work by replacing open RTF documents underneath an
                // unsaved draft; the user must first decide how to handle that draft.
                if (!FlushOpen()) throw new IOException("便签尚未保存，请先处理保存失败提示。");
                // The new account's state is read before the session is saved, so a failed read
                // leaves the previous login on disk and in memory.
                CloudState loaded = CloudStore.ReadState(session.UserId);
                CloudStore.SaveSession(session);
                // The last sync time is kept only when the same user signs in again.
                if (Session?.UserId != session.UserId) LastSyncUtc = null;
                Session = session; state = loaded;
                CloudStore.UserId = session.UserId; NeedsLogin = false;
                ResetAccountLifetime(); ClearAvatar();
                retryTodos = false; todoStatus = null;
                legacyUpgradeRetryUtc = DateTime.MinValue; lastAuthFailure = null;
                TodoStore.AccountChanged(); CloseOtherAccountNotes();
                Storage.NotifyNotesChanged();
                schedule.Reset();
                Update("已登录，等待同步");
            }
            finally
            {
                authGate.Release();
                gate.Release();
            }
            // The first sync runs after both semaphores are released, because RunSync needs gate
            // itself.
            await SyncNow();
        }

        /// <summary>
        /// Closes every open note whose file the now-current account may not show, after FlushOpen
        /// has saved them.
        /// </summary>
        private static void CloseOtherAccountNotes()
        {
            foreach (ICloudNote note in OpenNotes())
                if (note.FilePath != null && !CloudStore.CanShow(note.FilePath)) note.Close();
        }

        /// <summary>
        /// Local state is cleared and the notes are closed before the server is contacted, so
        /// signing out works offline. Revoking is best effort with a three-second limit while both
        /// semaphores are held; failure only changes the status text.
        /// </summary>
        internal async Task SignOut()
        {
            CancellationToken requestedDuring = accountLifetime.Token;
            running?.Cancel();
            await gate.WaitAsync();
            await authGate.WaitAsync();
            try
            {
                requestedDuring.ThrowIfCancellationRequested();
                if (!FlushOpen())
                    throw new IOException("便签尚未保存，暂不能退出账号。");
                CloudSession endingSession = Session;
                CloudStore.ClearSession();
                Session = null; state = null; CloudStore.UserId = null;
                NeedsLogin = false; LastSyncUtc = null; ResetAccountLifetime(); ClearAvatar();
                retryTodos = false; todoStatus = null;
                schedule.Reset();
                TodoStore.AccountChanged(); CloseOtherAccountNotes();
                Storage.NotifyNotesChanged();
                Update("已退出，本地副本仍保留在原目录");
                if (endingSession != null)
                {
                    using (CancellationTokenSource revoke =
                               new CancellationTokenSource(TimeSpan.FromSeconds(3)))
                    {
                        try
                        {
                            // A version 2 session is revoked by refresh token, preferring the
                            // pending one sent in an unfinished refresh; an older session is
                            // revoked with its access token instead.
                            if (endingSession.RefreshToken?.Length == 43)
                                await api.Json("/auth/desktop/logout",
                                    new { refreshToken = endingSession.PendingRefreshToken ?? endingSession.RefreshToken },
                                    cancellationToken: revoke.Token);
                            else if (endingSession.Token?.Length == 43)
                                await api.Json("/auth/logout", new { },
                                    endingSession.Token, cancellationToken: revoke.Token);
                        }
                        catch (Exception)
                        {
                            Update("已在本机退出；网络未连接，云端设备可在官网撤销");
                        }
                    }
                }
            }
            finally { authGate.Release(); gate.Release(); }
        }
        internal void Deleted(string path) => RequestDeletion(path, false);
        internal void DeleteFile(string path) => RequestDeletion(path, true);
        /// <summary>
        /// Deleted is for files that are already gone; DeleteFile also removes the file. For an
        /// unindexed file, or while signed out or in incognito mode, the file is simply deleted.
        /// Otherwise the request flag is saved before the file is removed: a failed save restores
        /// the flag and keeps the file, and a failed deletion rolls the flag back.
        /// </summary>
        private void RequestDeletion(string path, bool removeFile)
        {
            if (Storage.Incognito || Session == null || state == null ||
                !state.Notes.TryGetValue(Path.GetFileName(path), out CloudRecord row))
            { if (removeFile) File.Delete(path); return; }
            bool previous = row.DeleteRequested;
            row.DeleteRequested = true; try { Persist(); }
            catch { row.DeleteRequested = previous; throw; }
            if (removeFile)
                try
                {
                    File.Delete(path);
                }
                catch
                {
                    row.DeleteRequested = previous;
                    Persist();
                    throw;
                }
            // The deletion counts as a local change, so the schedule asks for an upload pass.
            schedule.Saved(DateTime.UtcNow);
            try
            {
                Update(NeedsLogin ? "本机删除已保存，重新登录后继续同步" : "删除操作等待同步");
            }
            catch (Exception statusError)
            {
                // The deletion is already saved, so a failure while updating the status is only
                // logged.
                Program.LogError(statusError);
            }
        }

        internal Task SyncNow(bool retryFailures = false) => RunSync(true, retryFailures);
        private async Task RunSync(bool upload, bool retryFailures)
        {
            if (disposed || Busy || Session == null || Storage.Incognito || NeedsLogin) return;
            if (!api.IsConfigured) { Update("此版本未配置服务地址，仅可使用本地功能。"); return; }
            // A zero timeout makes a second caller return at once instead of waiting behind a
            // running pass or account change.
            if (!await gate.WaitAsync(0)) return;
            Busy = true; running = new CancellationTokenSource();
            CancellationToken cancel = running.Token;
            TimeSpan? retryDelay = null;
            try
            {
                // Editors can impose their own transaction. Delay without flushing until
                // their session ends; no note text crosses this synchronization boundary.
                if (OpenNotes().Any(form => form.IsImeComposing)) {
                    Update("正在输入，稍后同步");
                    retryDelay = TimeSpan.FromSeconds(2);
                    return;
                }
                if (!FlushOpen()) throw new IOException("本机保存未完成，暂缓同步。");
                schedule.Begin(upload); Update("正在同步…");
                // The server's user id must equal the session's user id; a changed nickname or
                // avatar is copied into the session, and a failed save of that session is only
                // logged.
                JObject me = await api.Json("/auth/me", null, Session.Token, null, cancel);
                CheckSyncAllowed(cancel);
                JToken user = me["user"];
                if (user?.Value<string>("id") != Session.UserId) throw new IOException("账号校验不一致，已停止同步。");
                string nickname = user.Value<string>("nickname");
                string avatarId = user.Value<string>("avatarId");
                if (Session.Nickname != nickname || Session.AvatarId != avatarId)
                {
                    Session.Nickname = nickname; Session.AvatarId = avatarId;
                    try { CloudStore.SaveSession(Session); } catch (Exception error) { Program.LogError(error); }
                    Changed?.Invoke();
                }
                RefreshAvatar(user["avatarUrl"]);
                await SyncTodos(upload, cancel);
                if (!Directory.Exists(DirectoryPath)) Directory.CreateDirectory(DirectoryPath);
                await Bootstrap(cancel);
                bool indexedFiles = false;
                // Every file of this account without a record gets an empty one at revision 0, so
                // the loop below exports it as new.
                foreach (string file in Directory.GetFiles(DirectoryPath, "*.rtf"))
                {
                    string name = Path.GetFileName(file);
                    if (!CloudStore.BelongsTo(name, Session.UserId) || state.Notes.ContainsKey(name)) continue;
                    state.Notes[name] = new CloudRecord(); indexedFiles = true;
                }
                if (indexedFiles) Persist();
                // Iterates a snapshot, because Apply on the conflict path can add records to the
                // dictionary.
                foreach (var item in state.Notes.ToArray())
                {
                    cancel.ThrowIfCancellationRequested();
                    if (!CloudStore.BelongsTo(item.Key, Session.UserId)) continue;
                    CloudRecord record = item.Value; string path = PathOf(item.Key);
                    // A deletion that has not yet become a pending delete is cancelled when the
                    // file exists again.
                    if (record.DeleteRequested && record.Pending?.Value<string>("action") != "delete" &&
                        File.Exists(path)) { record.DeleteRequested = false; Persist(); }
                    string stamp = CloudStore.QuickStamp(path);
                    // A permanent failure recorded for the same file stamp is skipped unless the
                    // user asked to retry failures; a changed file, a deletion or a retryable
                    // error is tried again.
                    if (!retryFailures && record.LastError != null &&
                        record.ErrorStamp == stamp && !record.DeleteRequested &&
                        record.RetryableError == false)
                        continue;
                    activeFile = item.Key; Changed?.Invoke();
                    try
                    {
                        // IncomingHash means a cloud version was being installed. If the file is
                        // missing or still holds the local or incoming content, the note is left
                        // to the Deferred retry. Any other content is a newer local edit, so the
                        // markers are dropped and it uploads normally.
                        if (record.IncomingHash != null && !record.DeleteRequested)
                        {
                            if (!File.Exists(path) ||
                                MatchesLocal(record, await Task.Run(() => CloudStore.FileHash(path), cancel)))
                                continue;
                            record.IncomingHash = record.IncomingFinalHash = null;
                            Persist();
                        }
                        // A detection-only pass sends nothing; it tells the schedule that a change
                        // exists, and pulling still happens below.
                        if (!upload)
                        {
                            bool changed = record.Pending != null || record.DeleteRequested;
                            if (!changed && File.Exists(path) && !record.Deleted)
                                changed = await Task.Run(() => CloudStore.FileHash(path), cancel) != record.LocalHash;
                            if (changed) schedule.Discovered(DateTime.UtcNow);
                            continue;
                        }
                        // An existing Pending from an interrupted pass is sent again with its
                        // original operationId instead of being rebuilt.
                        if (record.Pending == null)
                        {
                            string action = null; JObject document = null; string hash = null;
                            if (record.DeleteRequested)
                            {
                                // A note that never reached the server is marked deleted locally
                                // without any request.
                                if (record.Revision == 0 && record.Pending == null)
                                {
                                    record.Deleted = true;
                                    record.DeleteRequested = false;
                                    Persist();
                                    continue;
                                }
                                action = "delete";
                            }
                            else if (File.Exists(path) && !record.Deleted &&
                                     CloudStore.BelongsTo(item.Key, Session.UserId))
                            {
                                hash = await Task.Run(
                                    () => CloudStore.FileHash(path), cancel);
                                // The hash is read again after exporting. If the file changed
                                // during the export, the document is not sent and the note waits
                                // for the next pass.
                                if (hash != record.LocalHash)
                                {
                                    CloudStore.Claim(item.Key, Session.UserId);
                                    document = await CloudDocuments.Export(path, api, Session, state,
                                        Persist, cancel, record.Revision > 0);
                                    // Do not transmit bytes whose image generation or append
                                    // failed to quiesce; retry the remaining stable state later.
                                    if (hash != await Task.Run(() => CloudStore.FileHash(path), cancel))
                                        continue;
                                    // A null document means there is nothing to upload. Recording
                                    // the hash as local-only empty stops repeated exports until
                                    // the file changes again.
                                    if (document == null)
                                    {
                                        record.LocalHash = hash;
                                        record.LocalStamp = CloudStore.QuickStamp(path);
                                        record.LocalOnlyEmpty = true;
                                        record.ErrorStamp = record.LastError = null;
                                        record.RetryableError = false;
                                        Persist();
                                        continue;
                                    }
                                    record.LocalOnlyEmpty = false;
                                    action = "upsert";
                                }
                                else if (record.LocalStamp != stamp || record.LastError != null ||
                                         record.RetryableError == true)
                                {
                                    record.LocalStamp = stamp;
                                    record.ErrorStamp = record.LastError = null;
                                    record.RetryableError = false;
                                    Persist();
                                }
                            }
                            if (action == null) continue;
                            // The operation is saved before sending. It holds a new operation id,
                            // the remote id (null for a note never uploaded) and the revision it
                            // is based on.
                            record.Pending = new JObject {
                                ["operationId"]=Guid.NewGuid().ToString(),["noteId"]=record.RemoteId,
                                ["baseRevision"]=record.Revision,["action"]=action };
                            if (document != null) record.Pending["document"] = document;
                            record.PendingHash = hash;
                            Persist();
                        }
                        // One operation per request, so each note's result and failure stay
                        // separate.
                        JObject response = await api.Json("/sync/push",
                            new JObject { ["operations"]=new JArray(record.Pending.DeepClone()) },
                            Session.Token, null, cancel);
                        JObject result = (JObject)response["results"]?[0] ??
                            throw new IOException("同步响应无效。");
                        JObject remote = (JObject)result["note"];
                        string outcome = result.Value<string>("status");
                        // On conflict the pending operation is dropped. If the file exists, the
                        // IOException records a retryable error and leaves the revision unchanged.
                        // If the file is gone, the hash and revision are reset and the server's
                        // note is force-applied so the cloud copy is written locally.
                        if (outcome == "conflict")
                        {
                            record.DeleteRequested = false;
                            record.Pending = null;
                            if (File.Exists(path)) { Persist();
                                throw new IOException("便签有新的本机修改，稍后保留冲突副本。"); }
                            record.LocalHash = "";
                            record.Revision = 0;
                            Persist();
                            await Apply(remote, cancel, force:true);
                            continue;
                        }
                        // After an upsert the local hash becomes the hash that was sent. The stamp
                        // is stored only if the file still has that content; otherwise it is null
                        // and the note shows as pending.
                        if (record.Pending.Value<string>("action") == "upsert")
                        {
                            record.LocalHash = record.PendingHash;
                            record.LocalStamp = File.Exists(path) &&
                                record.LocalHash == await Task.Run(
                                    () => CloudStore.FileHash(path), cancel)
                                    ? CloudStore.QuickStamp(path) : null;
                        }
                        // With conflict_copy the server stored the upload as another note. The
                        // record takes the new id with ConflictOf pointing at the old one, and its
                        // source device is reset so it is read from the new note.
                        if (outcome == "conflict_copy")
                        {
                            record.ConflictOf = record.RemoteId;
                            record.SourceDevice = null;
                        }
                        record.RemoteId = remote.Value<string>("id");
                        record.Revision = remote.Value<long>("revision");
                        CaptureSourceDevice(record, remote);
                        // deletedAt given as a date or a string counts as deleted; a missing or
                        // null value counts as present.
                        record.Deleted = remote["deletedAt"]?.Type == JTokenType.Date || remote["deletedAt"]?.Type == JTokenType.String;
                        if (record.Pending.Value<string>("action") == "delete") record.DeleteRequested = false;
                        record.Pending = null;
                        record.PendingHash = null;
                        record.ErrorStamp = record.LastError = null;
                        record.RetryableError = false;
                        record.IncomingHash = null;
                        record.IncomingFinalHash = null;
                        Persist();
                    }
                    catch (Exception error) when (NoteFailure(error))
                    {
                        record.LastError=FailureMessage(error); record.ErrorStamp=stamp;
                        record.RetryableError=
                            (error is IOException && !(error is InvalidDataException));
                        if (error is CloudApiException) { record.Pending = null; record.PendingHash = null; }
                        Persist();
                    }
                    finally { activeFile = null; Changed?.Invoke(); }
                }
                // Remote versions that failed to install earlier are tried before new ones are
                // pulled.
                foreach (JObject remote in state.Deferred.Values.ToArray()) await Receive(remote, cancel);
                JObject page;
                do
                {
                    // Pulls pages of 20 starting from the saved cursor until hasMore is false; the
                    // cursor is saved only when it changes, and each page is saved before the next
                    // one is requested.
                    page = await api.Json("/sync/pull?cursor=" + Uri.EscapeDataString(state.Cursor) + "&limit=20",
                        null, Session.Token, null, cancel);
                    foreach (JObject remote in page["changes"]) await Receive(remote, cancel);
                    string nextCursor = page.Value<string>("cursor"); bool more = page.Value<bool>("hasMore");
                    if (state.Cursor != nextCursor) { state.Cursor = nextCursor; Persist(); }
                    if (!more) break;
                } while (true);
                LastSyncUtc = DateTime.UtcNow;
                // Only errors whose stamp matches the file's current stamp count as failures, so
                // notes edited since they failed are not counted.
                int failed = state.Notes.Count(p => p.Value.LastError != null && p.Value.ErrorStamp == CloudStore.QuickStamp(PathOf(p.Key)));
                // Any retryable note failure brings the next attempt forward to 30 seconds.
                if (state.Notes.Values.Any(r => r.LastError != null && r.RetryableError == true))
                    retryDelay = TimeSpan.FromSeconds(30);
                string noteStatus = failed > 0 ? failed + " 条便签同步失败，其他便签已同步"
                    : state.Deferred.Count > 0 ? "部分便签正在编辑，稍后继续同步"
                    : schedule.HasPendingUpload ? "本机已保存，等待同步" : "已同步";
                Update(todoStatus == null ? noteStatus : noteStatus + "；" + todoStatus);
            }
            catch (OperationCanceledException)
            {
                // Covers the user cancelling, an account change and incognito mode; local files
                // are left untouched.
                if (!disposed) Update(Storage.Incognito ? PrivacyPausedStatus : "本机内容已保留，稍后继续同步");
            }
            catch (CloudApiException error)
            {
                if (InvalidCredential(error)) { RequireLogin(); Update("登录已失效，本机内容已保留，请重新登录"); }
                else if (error.Code == "access_expired") Update("连接云端暂未完成，本机已保存，稍后继续同步");
                else Update("同步未完成：" + error.Message);
                // A 429 rate limit waits 120 seconds; every other API failure waits 30.
                retryDelay = TimeSpan.FromSeconds(error.Status == 429 ? 120 : 30);
            }
            catch (Exception error)
            {
                Update("同步未完成，本机内容已保留：" + error.Message);
                retryDelay = TimeSpan.FromSeconds(30);
            }
            finally
            {
                // The retry delay, null after success, goes to the schedule; activeFile is cleared
                // and gate released on every exit path.
                schedule.Complete(DateTime.UtcNow, retryDelay); activeFile = null; Busy = false;
                running.Dispose(); running = null; gate.Release();
                if (!disposed) Changed?.Invoke();
            }
        }
        /// <summary>
        /// A changed avatar version clears the old image, raising Changed only if one was shown. A
        /// download starts only when none is in flight, no image is loaded and a token exists; it
        /// has an eight-second timeout and is not awaited.
        /// </summary>
        private void RefreshAvatar(JToken url)
        {
            Guid? version = CloudApi.AvatarVersion(url?.Type == JTokenType.String ? (string)url : null);
            if (avatarVersion != version)
            {
                bool hadImage = AvatarImage != null; ClearAvatar(); avatarVersion = version;
                if (hadImage) Changed?.Invoke();
            }
            if (!version.HasValue || AvatarImage != null || avatarDownload != null ||
                NeedsLogin || disposed || string.IsNullOrEmpty(Session?.Token)) return;
            CancellationTokenSource download = new CancellationTokenSource(
                TimeSpan.FromSeconds(8)); avatarDownload = download;
            _ = LoadAvatar(version.Value, Session.Token, download);
        }
        /// <summary>
        /// The downloaded image is discarded if the download was cancelled or replaced meanwhile.
        /// Errors are logged only when not cancelled, and the cancellation source is always
        /// disposed.
        /// </summary>
        private async Task LoadAvatar(Guid version, string token, CancellationTokenSource download)
        {
            try
            {
                byte[] bytes = await api.DownloadAvatar(version, token, download.Token);
                if (download.IsCancellationRequested || !ReferenceEquals(avatarDownload, download)) return;
                AvatarImage = bytes; Changed?.Invoke();
            }
            catch (OperationCanceledException) { }
            catch (Exception error) { if (!download.IsCancellationRequested) Program.LogError(error); }
            finally { if (ReferenceEquals(avatarDownload, download)) avatarDownload = null; download.Dispose(); }
        }
        /// <summary>
        /// Detaches the download source before cancelling it, so the running LoadAvatar sees a
        /// different field and neither keeps its bytes nor clears the newer field.
        /// </summary>
        private void ClearAvatar()
        {
            CancellationTokenSource download = avatarDownload; avatarDownload = null;
            avatarVersion = null; AvatarImage = null; download?.Cancel();
        }

        private bool retryTodos;
        private string todoStatus;

        private async Task<string> PushTodos(int version, CancellationToken cancel)
        {
            string owner = Session.UserId;
            bool includeDetails = version >= 2;
            if (!TodoStore.TryFlush()) throw new IOException("待办尚未保存，暂缓同步。");
            if (!TodoStore.HasPendingCloudChanges(owner, includeDetails)) return null;
            if (version < 1) return "当前服务暂不支持待办同步";
            cancel.ThrowIfCancellationRequested();
            JArray batch = new JArray(); List<TodoItem> sent = new List<TodoItem>();
            int bytes = 0; int skipped = 0;
            foreach (TodoItem item in TodoStore.PrepareCloudChanges(owner, includeDetails))
            {
                JObject change;
                // A deleted item is sent only as its id, revision and UTC deletion time.
                if (item.DeletedAt != null) change = JObject.FromObject(new
                { id = item.CloudId, revision = item.CloudRevision, deletedAt = item.DeletedAt.Value.ToUniversalTime() });
                else
                {
                    if (string.IsNullOrWhiteSpace(item.Text) || item.Text.IndexOf('\0') >= 0 ||
                        Encoding.UTF8.GetByteCount(item.Text) > 262144)
                    { skipped++; continue; }
                    change = JObject.FromObject(new { id = item.CloudId, revision = item.CloudRevision,
                        text = item.Text, createdAt = item.Created == default ? new DateTime(1970, 1, 1, 0, 0, 0,
                            DateTimeKind.Utc) : item.Created.ToUniversalTime(), dueAt = item.Due?.ToUniversalTime(),
                        done = item.Done, doneAt = item.DoneAt?.ToUniversalTime(), repeat = (int)item.Repeat });
                    if (includeDetails && item.CloudDetailsPending)
                    {
                        string notes = item.Notes ?? "";
                        if (notes.IndexOf('\0') >= 0 || Encoding.UTF8.GetByteCount(notes) > 32768)
                        { skipped++; continue; }
                        change["priority"] = (int)item.Priority;
                        change["notes"] = notes;
                        change["pinned"] = item.Pinned;
                    }
                }
                // The estimate is the compact JSON length in UTF-8 plus one byte. The batch is
                // flushed before adding the item that would pass a limit, so with 50 queued the
                // 51st starts a new batch.
                int estimated = Encoding.UTF8.GetByteCount(change.ToString(Formatting.None)) + 1;
                if (sent.Count == 50 || bytes + estimated > 3145728)
                { await PushTodoBatch(batch, sent, owner, includeDetails, cancel); batch = new JArray(); sent.Clear(); bytes = 0; }
                batch.Add(change); sent.Add(item); bytes += estimated;
            }
            if (sent.Count > 0) await PushTodoBatch(batch, sent, owner, includeDetails, cancel);
            return skipped == 0 ? null
                : skipped + " 条待办超出云端内容限制或为空，本机已保留";
        }

        /// <summary>
        /// The response must report ok. Without details every sent item is acknowledged. With
        /// details only ids in the accepted list, compared case-insensitively, are acknowledged; if
        /// any are missing an IOException follows so the rest wait for a newer download.
        /// </summary>
        private async Task PushTodoBatch(JArray batch, IReadOnlyList<TodoItem> sent, string owner,
                                         bool includedDetails, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            JObject response = await api.Json("/todos", new JObject { ["todos"] = batch }, Session.Token, null, cancel);
            cancel.ThrowIfCancellationRequested();
            if (response.Value<bool?>("ok") != true) throw new InvalidDataException("待办同步响应无效。");
            if (!includedDetails)
            {
                TodoStore.AcknowledgeCloudChanges(owner, sent, false);
                return;
            }
            JArray saved = response["accepted"] as JArray;
            if (saved == null) throw new InvalidDataException("待办同步缺少保存回执。");
            HashSet<string> savedIds = new HashSet<string>(saved.Values<string>(), StringComparer.OrdinalIgnoreCase);
            List<TodoItem> accepted = sent.Where(item => savedIds.Contains(item.CloudId)).ToList();
            TodoStore.AcknowledgeCloudChanges(owner, accepted, true);
            if (accepted.Count != sent.Count) throw new IOException("部分待办需下载最新版本后再同步。");
        }

        /// <summary>
        /// Runs only for a fresh state: cursor "0" and not yet complete. Without server support it
        /// is marked complete and the normal pull starts from "0". Each page is saved, so a restart
        /// resumes from BootstrapAfter, and later pages must repeat the first page's cursor.
        /// </summary>
        private async Task Bootstrap(CancellationToken cancel)
        {
            if (state.BootstrapComplete || state.Cursor != "0") return;
            if (!await api.SupportsBootstrap(cancel))
            {
                state.BootstrapComplete = true;
                Persist();
                return;
            }
            Update("正在下载云端便签…");
            bool more;
            do
            {
                string path = "/sync/bootstrap?limit=20";
                if (state.BootstrapCursor != null)
                    path += "&cursor=" + Uri.EscapeDataString(state.BootstrapCursor);
                if (state.BootstrapAfter != null)
                    path += "&after=" + Uri.EscapeDataString(state.BootstrapAfter);
                JObject page = await api.Json(path, null, Session.Token, null, cancel);
                string cursor = page.Value<string>("cursor");
                string after = page.Value<string>("nextAfter");
                // The cursor must be a non-negative integer, and after the first page it must not
                // change; otherwise the download stops before anything is applied.
                if (!long.TryParse(cursor, out long boundary) || boundary < 0 ||
                    (state.BootstrapCursor != null && state.BootstrapCursor != cursor))
                    throw new InvalidDataException("云端初次同步检查点无效。");
                more = page.Value<bool>("hasMore");
                // While more pages remain, nextAfter must be a hyphenated Guid that differs from
                // the previous one, so paging cannot repeat the same page forever.
                if (more && (!Guid.TryParseExact(after, "D", out _) || after == state.BootstrapAfter))
                    throw new InvalidDataException("云端初次同步分页无效。");
                if (state.BootstrapCursor == null)
                {
                    state.BootstrapCursor = cursor;
                    Persist();
                }
                foreach (JObject remote in page["notes"] as JArray ?? throw new InvalidDataException("云端便签列表无效。"))
                {
                    await Receive(remote, cancel);
                }
                state.BootstrapAfter = more ? after : null;
                if (!more)
                {
                    // Start the create-only survey at boundary; any edit that lands during
                    // this traversal has a greater opaque version and is requested later.
                    state.Cursor = cursor;
                    state.BootstrapComplete = true;
                    state.BootstrapCursor = null;
                }
                Persist();
            }
            while (more);
            Update("正在同步…");
        }

        /// <summary>
        /// These errors belong to one note and are stored on its record; any other exception ends
        /// the pass. HTTP 400, 413 and 422 are the API statuses treated this way.
        /// </summary>
        private static bool NoteFailure(Exception error) =>
            error is InvalidDataException || error is IOException ||
            (error is CloudApiException api &&
             (api.Status == 400 || api.Status == 413 || api.Status == 422));
        /// <summary>
        /// A 413 gets a fixed size-limit message; every other error keeps its own message.
        /// </summary>
        private static string FailureMessage(Exception error)
        {
            return (error as CloudApiException)?.Status == 413
                ? "图片或便签超过云端大小限制；本机原图已保留。"
                : error.Message;
        }
        /// <summary>
        /// True when the file holds the last synced content or either incoming hash of an install
        /// in progress, so a half-finished cloud install is not mistaken for a local edit.
        /// </summary>
        private static bool MatchesLocal(CloudRecord record, string hash) =>
            hash == record.LocalHash || (record.IncomingHash != null &&
                               (hash == record.IncomingHash || hash == record.IncomingFinalHash));
        /// <summary>
        /// Allows writing only when every open note saves, nothing is pending or being deleted, and
        /// the file holds known content. The stamp is taken before hashing and compared afterwards,
        /// so a write during hashing returns false; a missing file may always be written.
        /// </summary>
        private async Task<bool> CanInstall(string path, CloudRecord record, CancellationToken cancel)
        {
            if (!FlushOpen() || record.Pending != null || record.DeleteRequested)
                return false;
            string stamp = CloudStore.QuickStamp(path);
            string pre = File.Exists(path) ? await Task.Run(
                () => CloudStore.FileHash(path), cancel) : null;
            return FlushOpen() && stamp == CloudStore.QuickStamp(path) &&
                record.Pending == null && !record.DeleteRequested &&
                (pre == null || MatchesLocal(record, pre));
        }
        private async Task Receive(JObject remote, CancellationToken cancel)
        {
            // Guid.Parse rejects a malformed id with a FormatException, which NoteFailure does not
            // cover, so it ends the whole pass.
            Guid remoteId = Guid.Parse(remote.Value<string>("id"));
            string idKey = remoteId.ToString();
            // A deferred copy with a higher revision replaces the incoming one, so an older page
            // never undoes a newer version that is still waiting.
            if (state.Deferred.TryGetValue(idKey, out JObject newerRemote) &&
                newerRemote.Value<long>("revision") > remote.Value<long>("revision"))
                remote = newerRemote;
            bool changed = false;
            // A successful install removes the deferred copy; a per-note failure stores or
            // refreshes it below so the next pass retries it.
            try { await Apply(remote, cancel); changed = state.Deferred.Remove(idKey); }
            catch (Exception error) when (NoteFailure(error))
            {
                if (!state.Deferred.TryGetValue(idKey, out JObject previous) ||
                    !JToken.DeepEquals(remote, previous))
                { state.Deferred[idKey] = (JObject)remote.DeepClone(); changed = true; }
                CloudRecord row = state.Notes.Values.FirstOrDefault(r => r.RemoteId == idKey);
                // Data and API errors are marked as not retryable on the note; transient IO errors
                // only leave the deferred copy for the next pass.
                if (row != null && (error is InvalidDataException || error is CloudApiException))
                {
                    string name = state.Notes.First(p => p.Value == row).Key;
                    // Record capability/data problems separately from transient network
                    // failures so normal refresh does not loop once per second forever.
                    string message = FailureMessage(error);
                    string failureStamp = CloudStore.QuickStamp(PathOf(name));
                    // Preserve the explanatory message for this exact local file version. Otherwise generic refresh code overwrites it and retries the same permanent failure forever.
                    if (row.LastError == message && row.ErrorStamp == failureStamp &&
                        row.RetryableError == false) { }
                    else { row.LastError = message; row.ErrorStamp = failureStamp;
                           row.RetryableError=false; changed = true; }
                }
            }
            if (changed) Persist();
        }
        /// <summary>
        /// Installs one remote note. Records are found by remote id; a new note gets a
        /// cloud-&lt;id&gt;.rtf name, with a random suffix when that name is taken or belongs to
        /// another account. A revision not above the local one only updates the source device,
        /// unless force is set.
        /// </summary>
        private async Task Apply(JObject remote, CancellationToken cancel, bool force = false)
        {
            CheckSyncAllowed(cancel);
            Guid remoteId = Guid.Parse(remote.Value<string>("id"));
            string idKey = remoteId.ToString();
            KeyValuePair<string, CloudRecord> found=state.Notes.FirstOrDefault(pair => pair.Value.RemoteId==idKey);
            string name = found.Key ?? "cloud-" + idKey + ".rtf";
            if (found.Key != null && !CloudStore.BelongsTo(name, Session.UserId))
                throw new InvalidDataException("此本地便签属于其他账号，已暂停合并。");
            // Preserve authentic titles, but ensure an unused/legacy stored name can never be
            // overwritten and the UUID index is enough to avoid silent merges.
            if (found.Key == null && (state.Notes.ContainsKey(name) || File.Exists(PathOf(name)) ||
                                      !CloudStore.BelongsTo(name, Session.UserId)))
                name = "cloud-" + idKey + "-" + Guid.NewGuid().ToString("N") + ".rtf";
            CloudRecord record = found.Value ?? new CloudRecord { RemoteId = idKey };
            long revision = remote.Value<long>("revision");
            if (revision <= record.Revision && !force)
            {
                bool changedSource = CaptureSourceDevice(record, remote);
                if (changedSource)
                {
                    Persist(); Changed?.Invoke();
                }
                return;
            }

            string path = Path.GetFullPath(PathOf(name));
            // An open editor that cannot save blocks the install, so unsaved text is never
            // replaced under it.
            foreach (ICloudNote openNote in OpenNotesAt(path))
                if (!openNote.SaveCurrentNoteSafe())
                    throw new IOException("打开的便签尚未保存，暂缓接收云端版本。");
            if (!force && !await CanInstall(path, record, cancel))
                throw new IOException("便签仍有本机修改，稍后合并云端版本。");
            CheckSyncAllowed(cancel);
            bool deleted = remote["deletedAt"] != null && remote["deletedAt"].Type != JTokenType.Null;
            if (deleted)
            {
                // The file is first copied into the account's recycle folder as
                // <id>-<revision>.rtf, then deleted, and any editor showing it is closed without
                // saving.
                if (File.Exists(path))
                {
                    Storage.Write(Path.Combine(CloudStore.Root, Session.UserId, "recycle",
                        idKey + "-" + revision + ".rtf"), temporaryPath => File.Copy(path, temporaryPath));
                    File.Delete(path);
                }
                foreach (ICloudNote note in OpenNotesAt(path))
                    note.DiscardAndClose();
            }
            else
            {
                JObject document = (JObject)remote["document"];
                // The document is converted to file bytes and hashed before any disk write;
                // CanInstall is then checked again, because the conversion awaited and the file
                // may have changed meanwhile.
                byte[] native = await CloudDocuments.NativeBytes(
                    await CloudDocuments.Import(document, api, Session.Token, cancel), cancel);
                string contentHash = await Task.Run(() => CloudStore.Hash(native), cancel);
                if (!await CanInstall(path, record, cancel))
                    throw new IOException("便签正在编辑，稍后合并云端版本。");
                CheckSyncAllowed(cancel);
                CloudStore.Claim(name, Session.UserId);
                NoteMetadata meta = Storage.Metadata(path);
                int themeId = document.Value<int>("themeId");
                string preservedMetadataPath = path + ".meta.json";
                // When the incoming theme id equals the wire form of the local theme and a
                // metadata file or its backup exists, the local theme id is kept.
                if (themeId != meta.ThemeId && themeId == CloudDocuments.WireThemeId(meta.ThemeId) &&
                    (File.Exists(preservedMetadataPath) || File.Exists(preservedMetadataPath + ".bak")))
                    themeId = meta.ThemeId;
                // Both hashes use the form <content hash>:<theme id>, matching what the local hash
                // records after the write.
                record.IncomingHash = contentHash + ":" + meta.ThemeId;
                record.IncomingFinalHash = contentHash + ":" + themeId;
                state.Notes[name] = record;
                // Incoming hashes and a deferred copy are saved before the file is written. If the
                // write is interrupted, the next pass sees matching content and retries the
                // install instead of uploading it as a local edit.
                state.Deferred[idKey] = (JObject)remote.DeepClone();
                Persist();
                Storage.Write(path, temporaryPath => File.WriteAllBytes(temporaryPath, native));
                meta.ThemeId = themeId;
                Storage.WriteText(preservedMetadataPath, JsonConvert.SerializeObject(meta));
                foreach (ICloudNote note in OpenNotesAt(path)) note.ReloadCloud();
                CloudStore.InvalidateHash(path);
                // The local hash becomes the final incoming hash. The deferred copy stays until
                // Receive removes it; after a forced Apply it is removed the next time the
                // deferred list is processed.
                record.LocalHash = record.IncomingFinalHash;
                record.LocalStamp = CloudStore.QuickStamp(path);
                record.ErrorStamp = record.LastError = null;
                record.RetryableError = false;
                record.LocalOnlyEmpty = false;
            }
            record.IncomingHash = null;
            record.IncomingFinalHash = null;
            record.Revision = revision;
            record.Deleted = deleted;
            // ConflictOf follows the server on every install, so it is cleared when the remote
            // note has none.
            record.ConflictOf = remote.Value<string>("conflictOf");
            CaptureSourceDevice(record, remote);
            state.Notes[name] = record;
            Persist();
            Storage.NotifyNotesChanged();
        }

        /// <summary>
        /// Runs once. It cancels the account token and any running pass, stops the timer, disposes
        /// the API client and clears Current only while it still points at this instance.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            TodoStore.Changed -= TodoChanged;
            accountLifetime.Cancel(); accountLifetime.Dispose();
            ClearAvatar();
            timer.Stop(); running?.Cancel(); api.Dispose();
            if (ReferenceEquals(Current, this)) Current = null;
        }
    }
}
