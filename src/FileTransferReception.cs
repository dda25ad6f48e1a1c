/*
 * Keeps at most one listener open for files sent by another computer on the same account, and
 * reports state through Changed. Every setter, each real account change and the end of each listen
 * pass call UpdateListening. It starts a listener only when started, signed in, enabled, not
 * suspended, and either waiting is allowed or a file is being received; otherwise it cancels the
 * listener. A pass registers through FileTransferAccount.AcceptAsync with retries and backoff,
 * reads one offer and hands the connection to the present callback. Its finally block frees the
 * slot and calls UpdateListening, which starts the next pass.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using VelleTix.utils;
using Newtonsoft.Json;

namespace VelleTix
{
    // 接收登录同一账号的电脑发来的文件。
    internal sealed class FileTransferReception : IDisposable
    {
        private readonly CloudSync cloud;
        private readonly Func<IFileTransferConnection, IncomingTransfer, CancellationToken, Task> present;
        private CancellationTokenSource listening;
        /// <summary>
        /// The last lifetime token seen. AccountChanged compares against it, so cloud changes that
        /// keep the same session are ignored.
        /// </summary>
        private CancellationToken observedSession;
        private bool started;
        private bool suspended;
        private bool disposed;
        private bool backgroundEnabled;
        private bool toolActive;
        private bool receivingFile;
        private string lastDirectFailure;

        internal bool IsSignedIn { get { return !disposed && cloud?.CanUseAccountTransfer == true; } }
        internal CancellationToken TransferLifetime
        {
            get
            {
                // When signed out, an already-cancelled token is returned, so anything linked to
                // it stops at once.
                return IsSignedIn
                    ? cloud.AccountTransferLifetime(cloud.Session)
                    : new CancellationToken(true);
            }
        }
        internal bool CanWaitForFiles { get { return backgroundEnabled || toolActive; } }
        internal bool AccountReady { get; private set; }
        internal string LastDirectDiagnostic
        {
            // Hidden while signed out or not waiting, but the stored value is kept.
            get { return IsSignedIn && CanWaitForFiles ? lastDirectFailure : null; }
        }
        internal bool Enabled { get; private set; } = true;
        internal event Action Changed;

        internal FileTransferReception(
            CloudSync cloud, Func<IFileTransferConnection, IncomingTransfer, CancellationToken, Task> present)
        {
            this.cloud = cloud;
            this.present = present;
            observedSession = TransferLifetime;
            if (cloud != null) cloud.Changed += AccountChanged;
        }

        internal void Start()
        {
            started = true;
            UpdateListening();
        }

        internal void SetEnabled(bool enabled)
        {
            if (Enabled == enabled || disposed) return;
            Enabled = enabled;
            if (!enabled) lastDirectFailure = null;
            UpdateListening();
            Changed?.Invoke();
        }

        internal void SetSuspended(bool value)
        {
            if (suspended == value || disposed) return;
            suspended = value;
            UpdateListening();
        }

        internal void SetBackgroundEnabled(bool enabled)
        {
            if (backgroundEnabled == enabled || disposed) return;
            backgroundEnabled = enabled;
            UpdateListening();
            Changed?.Invoke();
        }

        internal void SetToolActive(bool active)
        {
            if (toolActive == active || disposed) return;
            toolActive = active;
            UpdateListening();
            Changed?.Invoke();
        }

        private void UpdateListening()
        {
            if (!started || !IsSignedIn || !Enabled || suspended ||
                (!CanWaitForFiles && !receivingFile))
            {
                // Cancel leaves listening set until ListenAsync's finally clears it. A re-enable
                // before then returns early, and that finally restarts the listener.
                listening?.Cancel();
                return;
            }
            if (listening != null) return;
            listening = CancellationTokenSource.CreateLinkedTokenSource(TransferLifetime);
            // Not awaited. ListenAsync swallows every exception except OutOfMemoryException.
            _ = ListenAsync(listening);
        }

        private async Task ListenAsync(CancellationTokenSource current)
        {
            try
            {
                using (IFileTransferConnection connection = await WaitForAccountAsync(current.Token))
                {
                    IncomingTransfer offer = await FileTransferProtocol.ReadOfferAsync(
                        connection, current.Token, 30);
                    // An offer that arrives just as the pass is cancelled is not presented.
                    current.Token.ThrowIfCancellationRequested();
                    await PresentOfferAsync(connection, offer, current.Token);
                }
            }
            catch (OperationCanceledException) when (current.IsCancellationRequested)
            {
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
            }
            finally
            {
                // Runs after success, cancellation and failure alike. After Dispose, IsSignedIn is
                // false, so the UpdateListening call below starts nothing.
                receivingFile = false;
                listening = null;
                current.Dispose();
                UpdateListening();
            }
        }

        private Task PresentOfferAsync(
            IFileTransferConnection connection, IncomingTransfer offer, CancellationToken token)
        {
            // Set before the callback, so a later UpdateListening keeps this pass alive while the
            // file is handled, even if waiting is switched off.
            receivingFile = true;
            UpdateDirectDiagnostic(null);
            return present(connection, offer, token);
        }

        private async Task<IFileTransferConnection> WaitForAccountAsync(CancellationToken token)
        {
            int delay = 5;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                // Captured before the attempt, so a diagnostic from a session that has since
                // changed is dropped.
                string sessionId = cloud.Session?.SessionId;
                try
                {
                    return await FileTransferAccount.AcceptAsync(
                        null, token, () =>
                        {
                            // AccountReady becomes true only once the registration succeeded, and
                            // never after cancellation.
                            if (!token.IsCancellationRequested) SetAccountReady(true);
                        });
                }
                catch (FileTransferDirectTimeoutException ex)
                    when (!token.IsCancellationRequested)
                {
                    if (IsSignedIn && cloud.Session?.SessionId == sessionId)
                        UpdateDirectDiagnostic(ex.Diagnostic);
                    delay = 5;
                    continue;
                }
                catch (TimeoutException) when (!token.IsCancellationRequested && AccountReady)
                {
                    delay = 5;
                    continue;
                }
                catch (Exception ex) when (!token.IsCancellationRequested && !(ex is OutOfMemoryException))
                {
                }
                finally
                {
                    // Also runs on success, so AccountReady is true only while waiting for an
                    // offer.
                    SetAccountReady(false);
                }
                // Other failures back off 5, 10, 20, 40, 80, then 120 seconds for every later
                // failure. A timeout retry resets the delay to 5.
                await Task.Delay(TimeSpan.FromSeconds(delay), token);
                delay = Math.Min(delay * 2, 120);
            }
        }

        private void SetAccountReady(bool value)
        {
            if (AccountReady == value) return;
            AccountReady = value;
            Changed?.Invoke();
        }

        private void AccountChanged()
        {
            CancellationToken current = TransferLifetime;
            if (observedSession == current) return;
            observedSession = current;
            lastDirectFailure = null;
            UpdateListening();
            Changed?.Invoke();
        }

        private void UpdateDirectDiagnostic(string diagnostic)
        {
            if (lastDirectFailure == diagnostic) return;
            lastDirectFailure = diagnostic;
            Changed?.Invoke();
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            if (cloud != null) cloud.Changed -= AccountChanged;
            // Only cancels the listener. ListenAsync's finally disposes the source.
            Changed = null;
            listening?.Cancel();
        }
    }
}
