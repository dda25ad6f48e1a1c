/*
 * Pairs two computers signed in to the same cloud account for a direct, encrypted connection. A
 * receiver registers under /transfers/receivers and polls its offer path for a code. A sender
 * lists registered receivers, creates a code with FileTransferP2p and posts it to the chosen
 * receiver's offer path. Both sides then open the peer link with that code, the sender connecting
 * and the receiver accepting, and wrap it with EncryptedFileTransfer keyed by the same code. Each
 * operation's cancellation source links the login's lifetime with the caller's token. On success
 * it passes to AccountConnection, which disposes it with the connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using VelleTix.utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VelleTix
{
    internal sealed class AccountTransferDevice
    {
        internal string Id { get; }
        internal string Name { get; }
        internal CloudSync Cloud { get; }
        /// <summary>
        /// Captured at discovery. ConnectAsync links its operation to this login's lifetime rather
        /// than re-reading CloudSync.Current.
        /// </summary>
        internal CloudSession Login { get; }

        internal AccountTransferDevice(string id, string name, CloudSync cloud, CloudSession login)
        {
            Id = id;
            Name = name;
            Cloud = cloud;
            Login = login;
        }

        public override string ToString() { return Name; }
    }

    internal static class FileTransferAccount
    {
        private const string Receivers = "/transfers/receivers";
        private const string RegistrationUnavailable =
            "同账号接收暂未启用，请使用取件码。";

        internal static bool IsAvailable
        {
            get { return CloudSync.Current?.CanUseAccountTransfer == true; }
        }

        internal static async Task<IReadOnlyList<AccountTransferDevice>> DiscoverAsync(
            CancellationToken token)
        {
            CloudSync cloud = RequireCloud();
            CloudSession login = cloud.Session;
            using (CancellationTokenSource operation = StartOperation(cloud, login, token))
            {
                JObject response = await Request(
                    cloud, login, HttpMethod.Get, Receivers, null, operation.Token);
                // A missing or non-array list is a format error. Bad entries inside the list are
                // skipped one by one.
                JArray receivers = response["receivers"] as JArray;
                if (receivers == null)
                    throw new InvalidDataException("接收设备列表格式不正确。");

                List<AccountTransferDevice> devices = new List<AccountTransferDevice>();
                foreach (JToken token_ in receivers)
                {
                    JObject receiver = token_ as JObject;
                    if (receiver == null) continue;
                    string id = receiver.Value<string>("id");
                    // Entries without a usable id are dropped so ReceiverPath never throws for
                    // them. Blank names fall back to a generic label.
                    if (!ValidReceiverId(id)) continue;
                    string name = receiver.Value<string>("name")?.Trim();
                    devices.Add(new AccountTransferDevice(
                        id, string.IsNullOrEmpty(name) ? "Windows 电脑" : name, cloud, login));
                }
                return devices;
            }
        }

        internal static async Task<IFileTransferConnection> ConnectAsync(
            AccountTransferDevice device, CancellationToken token)
        {
            if (device == null) throw new ArgumentNullException("device");
            // Not a using block: on success the source moves into the returned AccountConnection,
            // and only a failure disposes it here.
            CancellationTokenSource operation = StartOperation(device.Cloud, device.Login, token);
            try
            {
                // The sender creates the code; the receiver only reads it from the offer endpoint.
                string code = FileTransferP2p.CreateCode();
                await Request(device.Cloud, device.Login, HttpMethod.Post,
                    ReceiverPath(device.Id) + "/offer", new { code }, operation.Token);
                return await ConnectDirectAsync(code, true, operation);
            }
            catch
            {
                operation.Dispose();
                throw;
            }
        }

        internal static async Task<IFileTransferConnection> AcceptAsync(
            IProgress<string> progress, CancellationToken token, Action onReady = null)
        {
            CloudSync cloud = RequireCloud();
            CloudSession login = cloud.Session;
            CancellationTokenSource operation = StartOperation(cloud, login, token);
            string receiverPath = null;
            try
            {
                JObject registration = await Request(cloud, login, HttpMethod.Post,
                    Receivers, new { }, operation.Token);
                // ReceiverPath validates the id. If it throws, receiverPath stays null and no
                // delete is attempted.
                receiverPath = ReceiverPath(registration.Value<string>("id"));
                int expiresIn = registration.Value<int>("expiresIn");
                // The lifetime must be 1–600 seconds, and it bounds the wait below.
                if (expiresIn <= 0 || expiresIn > 600)
                    throw new InvalidDataException("接收设备的有效期格式不正确。");
                // Called only after a valid registration. FileTransferReception uses it to mark
                // the account ready.
                onReady?.Invoke();
                progress?.Report("等待登录同一账号的电脑发送文件…");
                string code;
                using (CancellationTokenSource deadline =
                    CancellationTokenSource.CreateLinkedTokenSource(operation.Token))
                {
                    deadline.CancelAfter(TimeSpan.FromSeconds(expiresIn));
                    try
                    {
                        code = await WaitForOfferAsync(cloud, login, receiverPath + "/offer", deadline.Token);
                    }
                    catch (OperationCanceledException)
                        when (!operation.IsCancellationRequested)
                    {
                        throw new TimeoutException("接收等待已超时，请重新开启接收。");
                    }
                }
                progress?.Report("正在建立跨网直连…");
                return await ConnectDirectAsync(code, false, operation);
            }
            catch
            {
                operation.Dispose();
                throw;
            }
            finally
            {
                // Runs on success and on failure. The registration is deleted before the
                // connection is returned or the error propagates.
                if (receiverPath != null)
                    await CloseRegistrationAsync(cloud, login, receiverPath);
            }
        }

        private static async Task<string> WaitForOfferAsync(
            CloudSync cloud, CloudSession login, string path, CancellationToken token)
        {
            while (true)
            {
                JObject offer = await Request(cloud, login, HttpMethod.Get, path, null, token);
                // The offer is present once the body has a code key. Until then, polling repeats
                // every 2 s until the deadline cancels it.
                if (offer["code"] != null)
                {
                    string code = offer.Value<string>("code");
                    try
                    {
                        // Decoding only validates the code. The bytes are wiped and the string is
                        // passed on.
                        byte[] secret = FileTransferP2p.DecodeCode(code);
                        Array.Clear(secret, 0, secret.Length);
                    }
                    catch (ArgumentException ex)
                    {
                        throw new InvalidDataException("同账号配对响应无效。", ex);
                    }
                    return code;
                }
                await Task.Delay(TimeSpan.FromSeconds(2), token);
            }
        }

        private static async Task<IFileTransferConnection> ConnectDirectAsync(
            string code, bool sender, CancellationTokenSource operation)
        {
            // The sender flag picks the side: the sender connects and the receiver accepts.
            IFileTransferConnection wire = await (sender
                ? FileTransferP2p.ConnectAsync(code, operation.Token)
                : FileTransferP2p.AcceptAsync(code, operation.Token));
            try
            {
                IFileTransferConnection connection =
                    await EncryptedFileTransfer.OpenAsync(wire, code, sender, operation.Token);
                return new AccountConnection(connection, operation);
            }
            catch
            {
                wire.Dispose();
                throw;
            }
        }

        private static CloudSync RequireCloud()
        {
            CloudSync cloud = CloudSync.Current;
            if (cloud?.CanUseAccountTransfer != true)
                throw new InvalidOperationException("请在两台电脑登录同一个小羊账号后重试。");
            return cloud;
        }

        private static CancellationTokenSource StartOperation(
            CloudSync cloud, CloudSession login, CancellationToken token)
        {
            // Cancelled as soon as either the login's transfer lifetime or the caller's token is.
            return CancellationTokenSource.CreateLinkedTokenSource(
                cloud.AccountTransferLifetime(login), token);
        }

        private static async Task<JObject> Request(
            CloudSync cloud, CloudSession login, HttpMethod method,
            string path, object body, CancellationToken token)
        {
            try
            {
                // Mapping order matters. A 404, 405 or 501 on the bare receivers path means
                // registration is not enabled, while a 404 or 410 on any other path means that
                // receiver is gone. For example, a 404 from GET /transfers/receivers/abc/offer
                // gives the receiver-left message.
                return await cloud.AccountTransferRequest(method, path, login, body, token);
            }
            catch (CloudApiException ex) when (
                (ex.Status == 404 || ex.Status == 405 || ex.Status == 501) && path == Receivers)
            {
                throw new IOException(RegistrationUnavailable, ex);
            }
            catch (CloudApiException ex) when (ex.Status == 404 || ex.Status == 410)
            {
                throw new IOException("接收设备已离开，请重新查找。", ex);
            }
            catch (HttpRequestException ex)
            {
                throw new IOException("暂时无法连接跨网配对服务，请检查网络。", ex);
            }
        }

        private static async Task CloseRegistrationAsync(
            CloudSync cloud, CloudSession login, string path)
        {
            // A fresh 2-second timeout, unrelated to the operation, lets cleanup run even after
            // the operation was cancelled.
            using (CancellationTokenSource timeout =
                new CancellationTokenSource(TimeSpan.FromSeconds(2)))
            {
                try { await cloud.AccountTransferRequest(HttpMethod.Delete, path, login, null, timeout.Token); }
                catch (Exception ex) when (
                    ex is OperationCanceledException || ex is HttpRequestException ||
                    ex is CloudApiException || ex is InvalidOperationException ||
                    ex is IOException || ex is JsonException)
                {
                    // 接收端本地等待已经结束；安全地忽略网络或服务端清理失败。
                }
            }
        }

        private static string ReceiverPath(string id)
        {
            if (!ValidReceiverId(id)) throw new InvalidDataException("接收设备标识格式不正确。");
            return Receivers + "/" + id;
        }

        private static bool ValidReceiverId(string id)
        {
            // Ids must be 1–64 ASCII letters, digits, '-' or '_', so no '/', '?' or '#' can reach
            // the request path.
            if (string.IsNullOrEmpty(id) || id.Length > 64) return false;
            foreach (char c in id)
            {
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') ||
                      (c >= '0' && c <= '9') || c == '-' || c == '_'))
                {
                    return false;
                }
            }
            return true;
        }

        private sealed class AccountConnection : IFileTransferConnection
        {
            private readonly IFileTransferConnection inner;
            private readonly CancellationTokenSource lifetime;
            /// <summary>
            /// Read once here, so reads and writes never access the source itself.
            /// </summary>
            private readonly CancellationToken operationToken;
            private int disposed;

            internal AccountConnection(
                IFileTransferConnection inner, CancellationTokenSource lifetime)
            {
                this.inner = inner;
                this.lifetime = lifetime;
                operationToken = lifetime.Token;
            }

            public async Task<byte[]> ReadAsync(CancellationToken token)
            {
                // Either the operation's token (login lifetime or original caller token) or this
                // call's token can cancel each read.
                using (CancellationTokenSource combined = CancellationTokenSource
                    .CreateLinkedTokenSource(operationToken, token))
                {
                    return await inner.ReadAsync(combined.Token).ConfigureAwait(false);
                }
            }

            public async Task WriteAsync(byte[] data, CancellationToken token)
            {
                using (CancellationTokenSource combined = CancellationTokenSource
                    .CreateLinkedTokenSource(operationToken, token))
                {
                    await inner.WriteAsync(data, combined.Token).ConfigureAwait(false);
                }
            }

            public void Dispose()
            {
                // Interlocked lets only the first Dispose call proceed, even under concurrent
                // calls. Disposing the source also removes its links to the login lifetime and
                // caller token.
                if (Interlocked.Exchange(ref disposed, 1) != 0) return;
                inner.Dispose();
                lifetime.Dispose();
            }
        }
    }
}
