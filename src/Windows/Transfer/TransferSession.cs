/*
 * Runs one send or receive at a time for a signed-in reception and exposes its progress as fields
 * that listeners re-read whenever Changed fires. Every operation goes through RunAsync, which
 * stores a linked cancellation source in operation, resets the result fields, may suspend the
 * reception listener, and afterwards restores the listener and raises Changed and Finished.
 * Sending registers a pickup code and waits for a receiver. Short codes claim a bundle, while
 * other codes open a longer-lived pickup link whose offers are received one by one for as long as
 * it reports itself reusable. TransferOffer cleans display text and formats sizes for the
 * confirmation prompt.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace VelleTix.Windows.Transfer
{
    // Serializes automatic receives and explicit pickup operations.
    internal sealed class TransferSession : IDisposable
    {
        /// <summary>
        /// Supplies TransferLifetime, IsSignedIn and SetSuspended; each operation and the legacy
        /// link check or toggle listener suspension through it.
        /// </summary>
        private readonly FileTransferReception reception;
        /// <summary>
        /// Asked for a destination folder for each offer; its token is cancelled after 115 seconds
        /// or when the operation ends, and any folder returned after that is discarded.
        /// </summary>
        private readonly Func<TransferOffer, CancellationToken, Task<string>> confirm;
        /// <summary>
        /// Linked to reception.TransferLifetime and cancelled in Dispose, so it is the common
        /// parent of every operation and of the legacy link.
        /// </summary>
        private readonly CancellationTokenSource lifetime;
        /// <summary>
        /// Non-null only while RunAsync is running an action; Busy reads it, Cancel cancels it, and
        /// Feedback compares against it to drop stale progress.
        /// </summary>
        private CancellationTokenSource operation;

        /// <summary>
        /// Holds a pickup connection that outlives a single operation, with its own cancellation
        /// linked to the session lifetime so it can be cut without ending the session.
        /// </summary>
        private sealed class LegacyPickup : IDisposable
        {
            private readonly CancellationTokenSource stop;
            internal CancellationToken Token { get; }
            internal IFileTransferConnection Connection { get; set; }
            internal bool CanReuse { get; set; }
            internal string Route { get; set; }

            internal LegacyPickup(CancellationToken parent)
            {
                stop = CancellationTokenSource.CreateLinkedTokenSource(parent);
                Token = stop.Token;
            }

            internal void Cancel()
            {
                // Also skips the call when the linked parent has already cancelled the token.
                if (!Token.IsCancellationRequested) stop.Cancel();
            }

            public void Dispose()
            {
                // Cancelling first signals anything waiting on Token before the connection it uses
                // is disposed.
                Cancel();
                Connection?.Dispose();
                stop.Dispose();
            }
        }

        /// <summary>
        /// The current link; EndLegacy only ends a link that is still this one, so a stale link
        /// cannot clear a newer one.
        /// </summary>
        private LegacyPickup legacy;
        /// <summary>
        /// Set only after a legacy connect succeeds; TakeAsync refuses the same code a second time.
        /// </summary>
        private string lastLegacyCode;
        private bool disposed;

        internal TransferSession(FileTransferReception reception,
            Func<TransferOffer, CancellationToken, Task<string>> confirm)
        {
            this.reception = reception;
            this.confirm = confirm;
            lifetime = CancellationTokenSource.CreateLinkedTokenSource(reception.TransferLifetime);
        }

        internal event Action Changed;
        internal event Action Finished;

        internal CancellationToken Token { get { return lifetime.Token; } }
        internal bool HasEnded { get { return disposed || lifetime.IsCancellationRequested; } }
        internal bool Busy { get { return operation != null; } }
        internal bool HasLegacyConnection { get { return legacy?.Connection != null; } }
        internal bool IsReceiving { get; private set; }
        internal bool InProgress { get; private set; }
        internal bool Failed { get; private set; }
        internal bool Declined { get; private set; }
        internal bool Succeeded { get; private set; }
        internal string Status { get; private set; }
        internal string FileLabel { get; private set; }
        internal string Code { get; private set; }
        internal string SavedFolder { get; private set; }
        internal string Route { get; private set; }
        internal string Diagnostic { get; private set; }
        internal long Length { get; private set; }
        internal long Moved { get; private set; }

        internal Task SendAsync(string[] paths)
        {
            // A send is not started while a legacy link is held; the call just returns a completed
            // task.
            if (paths == null || paths.Length == 0 || legacy != null) return Task.CompletedTask;
            return RunAsync(false, "正在准备文件…", async token =>
            {
                FileTransferBundle bundle = await Task.Run(() => FileTransferBundle.Create(paths, token), token);
                FileLabel = TransferOffer.Clean(bundle.Name); Length = bundle.Length;
                Guid offerId = Guid.NewGuid();
                bool sent;
                using (FileTransferPickup pickup = new FileTransferPickup())
                {
                    try
                    {
                        var registration = await pickup.RegisterAsync(offerId, token);
                        Code = registration.Code; SetStatus("请把取件码发给接收方。");
                        // The code is cleared once a receiver key arrives, so it is no longer
                        // shown.
                        string key = await pickup.WaitForReceiverAsync(offerId, registration.ExpiresIn, token); Code = null;
                        SetStatus("正在连接接收方…");
                        // The encrypted connection wraps the raw wire and is opened as the sending
                        // side (true); the receiving paths pass false.
                        using (IFileTransferConnection wire = await FileTransferP2p.ConnectAsync(key, token))
                        using (IFileTransferConnection connection = await EncryptedFileTransfer.OpenAsync(
                            wire, key, true, token))
                        {
                            Route = FileTransferP2p.TransferRoute(wire);
                            SetStatus("等待对方确认接收。"); sent = await FileTransferBundle.SendAsync(
                                connection, bundle, Feedback(), token);
                        }
                    }
                    finally { Code = null; await pickup.CancelAsync(offerId); }
                }
                // A false result from SendAsync is reported as the receiver declining rather than
                // as a failure.
                Succeeded = sent; Declined = !sent; Status = sent ? "文件已传输。" : "对方没有接收。";
            }, external: CancellationToken.None);
        }

        internal async Task TakeAsync(string input)
        {
            string code;
            // Calls made while busy or after the session ended are ignored without a status
            // change.
            if (Busy || HasEnded) return;
            if (!FileTransferInvite.TryRead(input, out code)) { SetStatus("请输入或粘贴有效的取件码。"); return; }
            if (legacy != null) { SetStatus("请先断开当前取件连接。"); return; }
            // Short codes use the claim-and-bundle path; any other valid code opens a legacy link
            // unless it was the last one used.
            if (FileTransferInvite.IsShortCode(code))
                await RunAsync(true, "正在连接发送方…", token => TakeBundleAsync(code, token));
            else if (lastLegacyCode == code) SetStatus("此取件码已使用，请获取新的取件码。");
            else await ConnectLegacyAsync(code);
        }

        /// <summary>
        /// Claims the code to get a key, accepts the peer, reads the offer with a 30-second
        /// timeout, asks for a folder, then receives; ReceiveAsync runs even without a folder, and
        /// a null result counts as not saved.
        /// </summary>
        private async Task TakeBundleAsync(string code, CancellationToken token)
        {
            using (FileTransferPickup pickup = new FileTransferPickup())
            {
                string key = await pickup.ClaimAsync(code, token);
                using (IFileTransferConnection wire = await FileTransferP2p.AcceptAsync(key, token))
                using (IFileTransferConnection connection = await EncryptedFileTransfer.OpenAsync(wire, key, false, token))
                {
                    Route = FileTransferP2p.TransferRoute(wire);
                    FileTransferBundle offer = await FileTransferBundle.ReadOfferAsync(connection, token, timeoutSeconds: 30);
                    SetOffer(offer.Name, offer.Length);
                    TransferOffer summary = new TransferOffer(offer.Sender, offer.Name, offer.Length,
                        folder => offer.ValidateDestination(folder), offer);
                    var confirmed = await ConfirmAsync(summary, token);
                    // InProgress is set only when a folder was chosen, so a decline never shows as
                    // receiving.
                    if (confirmed.folder != null) BeginTransfer();
                    SavedFolder = await FileTransferBundle.ReceiveAsync(connection, offer, confirmed.folder, Feedback(), token);
                    FinishReceive(SavedFolder != null, confirmed.timedOut);
                }
            }
        }

        internal Task ReceiveIncomingAsync(IFileTransferConnection connection,
            IncomingTransfer offer, CancellationToken token)
        {
            // When no operation can start, the offer is still answered, using a resolver that
            // yields no path and no progress reporter.
            if (Busy || HasEnded || !reception.IsSignedIn || token.IsCancellationRequested)
                return FileTransferProtocol.ReceiveAsync(connection, offer, _ => null, null, token);
            // The listener is not suspended for these receives, and the caller's token is linked
            // so it can stop the operation too.
            return RunAsync(true, "请确认接收文件。",
                current => ReceiveSingleAsync(connection, offer, current),
                suspendListener: false, external: token);
        }

        private async Task ReceiveSingleAsync(IFileTransferConnection connection,
            IncomingTransfer offer, CancellationToken token)
        {
            SetOffer(offer.Name, offer.Length);
            TransferOffer summary = new TransferOffer(offer.Sender, offer.Name, offer.Length,
                folder =>
                {
                    string candidate = TargetPath(folder, offer.Name);
                    if (File.Exists(candidate) || Directory.Exists(candidate))
                        throw new IOException("已有同名文件或文件夹，请选择其他位置。");
                });
            var confirmed = await ConfirmAsync(summary, token);
            var target = confirmed;
            if (target.folder != null) BeginTransfer();
            // The resolver ignores its argument and builds the path from the chosen folder, or
            // yields null on decline.
            bool saved = await FileTransferProtocol.ReceiveAsync(connection, offer,
                _ => target.folder == null ? null : TargetPath(target.folder, offer.Name),
                Feedback(), token);
            if (saved) SavedFolder = target.folder;
            FinishReceive(saved, confirmed.timedOut);
        }

        /// <summary>
        /// Returns folder joined with name only when the name resolves to a direct child of folder.
        /// Example: folder C:\In and name a.txt give root C:\In\ and full C:\In\a.txt, which is
        /// longer, shares the prefix and has no separator after it, so it is accepted. An empty
        /// folder is resolved against the current directory.
        /// </summary>
        private static string TargetPath(string folder, string name)
        {
            if (string.IsNullOrEmpty(name) || name == "." || name == ".."
                || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new IOException("文件名无效。");
            string candidate = Path.Combine(folder, name);
            string root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(candidate);
            // Rejects a path no longer than the root, one outside the root (compared
            // case-insensitively), and one with a further separator, meaning a nested path.
            if (full.Length <= root.Length || !full.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                || full.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, root.Length) >= 0)
                throw new IOException("文件名无效。");
            return candidate;
        }

        private async Task<(string folder, bool timedOut)> ConfirmAsync(
            TransferOffer offer, CancellationToken token)
        {
            using (CancellationTokenSource deadline = new CancellationTokenSource(TimeSpan.FromSeconds(115)))
            using (CancellationTokenSource selection = CancellationTokenSource.CreateLinkedTokenSource(
                token, deadline.Token))
            {
                string folder = await confirm(offer, selection.Token);
                // The folder is dropped if either the operation or the deadline cancelled;
                // timedOut lets FinishReceive choose the timeout message.
                return (selection.IsCancellationRequested ? null : folder, deadline.IsCancellationRequested);
            }
        }

        private async Task ConnectLegacyAsync(string code)
        {
            // The link is stored before connecting, so TakeAsync and SendAsync already see it as
            // held.
            LegacyPickup link = new LegacyPickup(lifetime.Token);
            legacy = link;
            bool connected = await RunAsync(true, "正在连接发送方…", async token =>
            {
                // Cancelling the operation also cancels the link while connecting; after RunAsync
                // returns, the link depends only on the session lifetime.
                using (token.Register(link.Cancel))
                {
                    IFileTransferConnection wire = await FileTransferP2p.AcceptAsync(code, link.Token);
                    try
                    {
                        var opened = await EncryptedFileTransfer.OpenPickupAsync(
                            wire, code, false, link.Token);
                        // A connection opened after cancellation is disposed instead of being kept
                        // on the link.
                        if (token.IsCancellationRequested)
                        {
                            opened.connection.Dispose(); token.ThrowIfCancellationRequested();
                        }
                        link.Connection = opened.connection; link.CanReuse = opened.reusable;
                        link.Route = FileTransferP2p.TransferRoute(wire); token.ThrowIfCancellationRequested();
                    }
                    catch { wire.Dispose(); throw; }
                }
                SetStatus("取件已连接，等待对方发送。");
            }, suspendListener: true, external: CancellationToken.None);
            // Ends the link if connecting failed or never started, the session was disposed, or a
            // different link replaced this one meanwhile.
            if (!connected || disposed || !ReferenceEquals(legacy, link))
            {
                EndLegacy(link);
                return;
            }
            lastLegacyCode = code;
            await ReceiveLegacyAsync(link);
        }

        /// <summary>
        /// Reads one offer at a time (120-second idle timeout when reusable, 30 otherwise) and
        /// passes each to ReceiveSingleAsync through RunAsync. The loop stops when the link is not
        /// reusable or a receive fails or is cancelled; cancelling a receive therefore also ends
        /// the link.
        /// </summary>
        private async Task ReceiveLegacyAsync(LegacyPickup link)
        {
            string ended = null;
            try
            {
                do
                {
                    IncomingTransfer offer = await FileTransferProtocol.ReadOfferAsync(
                        link.Connection, link.Token, timeoutSeconds: link.CanReuse ? 120 : 30);
                    // The finally block still runs, but EndLegacy does nothing when another link
                    // has replaced this one.
                    if (!ReferenceEquals(legacy, link) || disposed) return;
                    if (Busy)
                        await FileTransferProtocol.ReceiveAsync(link.Connection, offer, _ => null, null, link.Token);
                    else if (!await RunAsync(true, "请确认接收文件。",
                        token => { Route = link.Route; return ReceiveSingleAsync(link.Connection, offer, token); },
                        external: link.Token))
                        break;
                } while (link.CanReuse);
            }
            catch (Exception exception) when (exception is OperationCanceledException || exception is ObjectDisposedException)
            {
                // Cancellation of the link's own token means it was ended on purpose, so no
                // message is shown.
                if (!link.Token.IsCancellationRequested) ended = "取件连接已断开。";
            }
            catch (TimeoutException) { ended = "取件连接已空闲超时。"; }
            catch (Exception problem) when (!(problem is OutOfMemoryException))
            {
                ended = "取件连接已断开。";
            }
            finally
            {
                // The message is shown only if this call ended the link and no running operation
                // or success message would be overwritten.
                if (EndLegacy(link) && ended != null && !Busy && !Succeeded) SetStatus(ended);
            }
        }

        internal void DisconnectLegacy()
        {
            if (EndLegacy(legacy)) SetStatus("已断开取件连接。");
        }

        /// <summary>
        /// Returns true only when it ended the current link; unless disposed it resumes the
        /// listener and raises Changed.
        /// </summary>
        private bool EndLegacy(LegacyPickup link)
        {
            if (link == null || !ReferenceEquals(legacy, link)) return false;
            legacy = null; link.Dispose();
            if (!disposed) { reception.SetSuspended(false); Changed?.Invoke(); }
            return true;
        }

        /// <summary>
        /// Returns true when the action completes and false when it throws or cannot start; a
        /// refused start leaves all state untouched.
        /// </summary>
        private async Task<bool> RunAsync(bool receive, string status,
            Func<CancellationToken, Task> action, bool suspendListener = true,
            CancellationToken external = default(CancellationToken))
        {
            if (Busy || HasEnded || !reception.IsSignedIn || external.IsCancellationRequested) return false;
            using (CancellationTokenSource current = CancellationTokenSource
                .CreateLinkedTokenSource(lifetime.Token, external))
            {
                operation = current; IsReceiving = receive; InProgress = false;
                Declined = Succeeded = Failed = false; Diagnostic = Route = FileLabel = SavedFolder = Code = null;
                Length = Moved = 0;
                if (suspendListener) reception.SetSuspended(true);
                SetStatus(status);
                try
                {
                    await action(current.Token);
                    return true;
                }
                catch (Exception problem)
                    when (!(problem is OutOfMemoryException))
                {
                    // An exception after cancellation is reported as cancelled, not as a failure.
                    Failed = !current.IsCancellationRequested;
                    // Only FileTransferDirectTimeoutException supplies a diagnostic, and it is
                    // logged.
                    Diagnostic = Failed ? (problem as FileTransferDirectTimeoutException)?.Diagnostic : null;
                    if (Diagnostic != null) Program.LogError(new IOException(Diagnostic));
                    SetStatus(Failed ? problem.Message : "已取消。"); return false;
                }
                finally
                {
                    // Cleared before the events so handlers already see Busy as false.
                    operation = null; InProgress = false;
                    if (!disposed)
                    {
                        // The listener stays suspended after an operation only while a legacy link
                        // is held and the local port is fixed.
                        if (suspendListener) reception.SetSuspended(legacy != null && FileTransferP2p.HasFixedLocalPort);
                        Changed?.Invoke(); Finished?.Invoke();
                    }
                }
            }
        }

        private void SetOffer(string name, long length)
        {
            FileLabel = TransferOffer.Clean(name); Length = length; SetStatus("");
        }

        private void BeginTransfer()
        {
            InProgress = true; SetStatus("正在接收…");
        }

        private void FinishReceive(bool saved, bool timedOut)
        {
            Succeeded = saved;
            SetStatus(saved ? "文件已保存。" : timedOut ? "确认超时，请让对方重新发送。" : "已拒绝接收。");
        }

        /// <summary>
        /// Captures the operation current at creation; Progress&lt;T&gt; can deliver reports later,
        /// so they are dropped once that operation ended, was cancelled, or a result was set.
        /// </summary>
        private IProgress<long> Feedback()
        {
            CancellationTokenSource current = operation;
            return new Progress<long>(bytes =>
            {
                if (ReferenceEquals(operation, current) && current != null &&
                    !current.IsCancellationRequested && !Succeeded && !Declined)
                {
                    InProgress = true; Moved = bytes;
                    SetStatus((IsReceiving ? "接收中" : "发送中") + " · " + TransferOffer.Size(bytes)
                              + " / " + TransferOffer.Size(Length));
                }
            });
        }

        internal void SetStatus(string text)
        {
            // Null becomes an empty string; no event is raised after Dispose.
            Status = text ?? ""; if (!disposed) Changed?.Invoke();
        }

        internal void SetPicking(bool active)
        {
            // Uses the same rule as RunAsync's finally, plus suspension while active is true.
            if (!disposed) reception.SetSuspended(active || (legacy != null && FileTransferP2p.HasFixedLocalPort));
        }

        internal void ResetResult()
        {
            // Ignored while busy; Length, Moved and InProgress are left as they are.
            if (Busy) return;
            Declined = Succeeded = Failed = false; Diagnostic = Route = FileLabel = SavedFolder = Code = null; SetStatus("");
        }

        internal void Cancel() { operation?.Cancel(); }

        public void Dispose()
        {
            if (disposed) return;
            // disposed is set first so EndLegacy skips the listener and events; the lifetime is
            // cancelled before the link is disposed.
            disposed = true; lifetime.Cancel(); EndLegacy(legacy); lifetime.Dispose();
        }
    }

    internal sealed class TransferOffer
    {
        internal string Sender { get; }
        internal string Name { get; }
        internal string Details { get; }
        internal Action<string> ValidateFolder { get; }

        internal TransferOffer(string sender, string name, long length,
            Action<string> validateFolder, FileTransferBundle bundle = null)
        {
            Sender = Clean(sender); Name = Clean(name);
            // Example: a bundle of 3 files and 1 folder with length 2048 gives "3 个文件 · 1 个文件夹 · 2
            // KiB".
            Details = bundle == null ? Size(length)
                : string.Format("{0} 个文件 · {1} 个文件夹 · {2}",
                    bundle.FileCount, bundle.FolderCount, Size(length));
            ValidateFolder = validateFolder;
        }

        internal static string Clean(string text)
        {
            // Removes control and Unicode format characters, such as direction overrides, so names
            // cannot alter how the text displays; null gives "".
            return new string((text ?? "").Where(character => !char.IsControl(character)
                && char.GetUnicodeCategory(character) != System.Globalization.UnicodeCategory.Format).ToArray());
        }

        /// <summary>
        /// Uses binary units with up to two decimals: 1023 gives "1023 B", 1536 gives "1.5 KiB",
        /// 1048576 gives "1 MiB".
        /// </summary>
        internal static string Size(long bytes)
        {
            if (bytes < 1024) return string.Format("{0} B", bytes);
            if (bytes < 1048576) return string.Format("{0:0.##} KiB", bytes / 1024.0);
            return string.Format("{0:0.##} MiB", bytes / 1048576.0);
        }
    }
}
