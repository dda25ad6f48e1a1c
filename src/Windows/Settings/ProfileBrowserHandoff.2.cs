/*
 * Runs a one-shot loopback HTTP exchange in which the browser trades a challenge for a code and is
 * then redirected to the website's profile login with that code. Open listens on a free localhost
 * port and opens the login page with the port and a random state in the URL fragment. It then
 * accepts connections until one sends a valid request. ReadChallenge validates each request,
 * issueCode turns the challenge into a code, and Reply writes the HTTP answer. The whole exchange
 * is limited to two minutes, and each connection's header read to two seconds.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace VelleTix.Windows.Settings;

static class ProfileBrowserHandoff
{
    const string LoginPath = "login/?desktop=profile";
    const int MaxHeaderBytes = 16 * 1024;
    /// <summary>
    /// Accepts exactly 43 base64url characters, the shape NewState produces. Both incoming
    /// challenges and issued codes are checked against it.
    /// </summary>
    static readonly Regex Token = new Regex(
        "\\A[A-Za-z0-9_-]{43}\\z", RegexOptions.CultureInvariant);

    internal static async Task Open(Uri website, Func<string, string> openWebsite,
        Func<string, CancellationToken, Task<string>> issueCode,
        CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        if (website == null)
        {
            throw new InvalidOperationException("此版本未配置服务地址，仅可使用本地功能。");
        }
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint after
        // Start.
        var listener = new TcpListener(IPAddress.Loopback, 0)
        {
            ExclusiveAddressUse = true
        };
        using (var timeout = CancellationTokenSource
            .CreateLinkedTokenSource(cancel))
        {
            timeout.CancelAfter(TimeSpan.FromMinutes(2));
            listener.Start();
            try
            {
                // Stopping the listener on timeout makes a pending accept fail, and the catch
                // below turns that into a TimeoutException.
                using (timeout.Token.Register(listener.Stop))
                {
                    int portNumber = ((IPEndPoint)listener.LocalEndpoint).Port;
                    string port = portNumber.ToString(CultureInfo.InvariantCulture);
                    string state = NewState();
                    string error = openWebsite(LoginPath + "#port=" + port +
                                               "&state=" + state);
                    if (error != null) throw new InvalidOperationException(error);
                    while (true)
                    {
                        timeout.Token.ThrowIfCancellationRequested();
                        // Registering Close on the overall token aborts this client's reads and
                        // writes when the two-minute limit ends.
                        using (var client = await listener.AcceptTcpClientAsync())
                        using (timeout.Token.Register(client.Close))
                        {
                            string challenge;
                            using (var read = CancellationTokenSource
                                .CreateLinkedTokenSource(timeout.Token))
                            {
                                // A client that hasn't finished its headers within two seconds is
                                // closed, and the resulting error skips to the next connection
                                // instead of ending the loop.
                                read.CancelAfter(TimeSpan.FromSeconds(2));
                                using (read.Token.Register(client.Close))
                                {
                                    try
                                    {
                                        challenge = await ReadChallenge(client.GetStream(),
                                            port, state, read.Token);
                                    }
                                    catch (Exception failure) when (IsConnectionError(failure))
                                    {
                                        continue;
                                    }
                                }
                            }
                            // A rejected request gets a 400 reply and the loop keeps waiting, so
                            // stray local connections don't end the exchange.
                            if (challenge == null)
                            {
                                await Reply(client, "400 Bad Request",
                                    "无效的资料编辑请求。");
                                continue;
                            }
                            string code;
                            try
                            {
                                code = await issueCode(challenge, timeout.Token);
                                // A code that arrives after the limit is discarded. Every failure
                                // in this block sends a 503 reply before the exception continues
                                // upward.
                                timeout.Token.ThrowIfCancellationRequested();
                                if (code == null || !Token.IsMatch(code))
                                    throw new InvalidDataException("网页登录响应无效。");
                            }
                            catch
                            {
                                await Reply(client, "503 Service Unavailable",
                                    "暂时无法打开资料页，请回到小羊便签重试。");
                                throw;
                            }
                            string destination = new Uri(website,
                                "login/?desktop=profile#code=" + code).AbsoluteUri;
                            await Reply(client, "302 Found", "", destination);
                            return;
                        }
                    }
                }
            }
            catch (Exception error)
                when (timeout.IsCancellationRequested && (IsConnectionError(error) ||
                                                          error is InvalidOperationException))
            {
                // This is reached only after the linked token fired, with an error from the
                // stopped listener, a closed client or a cancelled wait. InvalidOperationException
                // is included because accepting on a stopped listener throws it. Caller
                // cancellation is rethrown as such; otherwise the time limit ran out.
                cancel.ThrowIfCancellationRequested();
                throw new TimeoutException("网页登录已超时，请再点一次编辑资料。");
            }
            finally
            {
                // The listener is stopped on every exit path, which releases the port.
                listener.Stop();
            }
        }
    }

    private static string NewState()
    {
        // 32 bytes encode to 44 base64 characters ending in one '='. Trimming it and swapping +
        // and / for - and _ gives 43 URL-safe characters that match Token.
        byte[] bytes = new byte[32];
        using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            random.GetBytes(bytes);
        return Convert.ToBase64String(bytes).TrimEnd('=')
            .Replace('+', '-').Replace('/', '_');
    }

    private static bool IsConnectionError(Exception error)
    {
        // OperationCanceledException also covers TaskCanceledException from cancelled reads.
        return error is System.IO.IOException ||
               error is SocketException ||
               error is ObjectDisposedException ||
               error is OperationCanceledException;
    }

    private static async Task<string> ReadChallenge(NetworkStream stream,
        string port, string state, CancellationToken cancel)
    {
        var buffer = new byte[MaxHeaderBytes];
        int used = 0;
        while (used < buffer.Length)
        {
            int count = await stream.ReadAsync(buffer, used,
                buffer.Length - used, cancel);
            if (count == 0) return null;
            used += count;
            // The whole buffer is decoded again after each read until the blank line ending the
            // headers appears. End of stream, or 16 KiB filled without that blank line, yields
            // null.
            string text = Encoding.ASCII.GetString(buffer, 0, used);
            int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (end < 0) continue;
            string[] lines = text.Substring(0, end).Split(new[] { "\r\n" },
                StringSplitOptions.None);
            string[] request = lines[0].Split(' ');
            string prefix = "/profile/" + state + "?challenge=";
            // With state S, only "GET /profile/S?challenge=" followed by 43 token characters and
            // "HTTP/1.1" passes. Any extra query text makes the candidate fail Token.
            if (request.Length != 3 || request[0] != "GET" ||
                request[2] != "HTTP/1.1" ||
                !request[1].StartsWith(prefix, StringComparison.Ordinal))
                return null;
            string candidate = request[1].Substring(prefix.Length);
            if (!Token.IsMatch(candidate)) return null;
            bool host = false;
            for (int i = 1; i < lines.Length; i++)
                if (lines[i].StartsWith("Host:",
                    StringComparison.OrdinalIgnoreCase))
                {
                    if (host || lines[i].Substring(5).Trim() !=
                        "127.0.0.1:" + port) return null;
                    host = true;
                }
            return host ? candidate : null;
        }
        return null;
    }

    private static async Task Reply(TcpClient client, string status,
        string message, string destination = null)
    {
        // The redirect passes an empty message, so its Content-Length is 0 and no body is written.
        byte[] body = Encoding.UTF8.GetBytes(message);
        string text = "HTTP/1.1 " + status +
            "\r\nConnection: close\r\nCache-Control: no-store" +
            "\r\nReferrer-Policy: no-referrer" +
            "\r\nContent-Type: text/plain; charset=utf-8" +
            "\r\nContent-Length: " + body.Length.ToString(
                CultureInfo.InvariantCulture) + "\r\n" +
            (destination == null ? "" : "Location: " + destination + "\r\n") +
            "\r\n";
        byte[] header = Encoding.ASCII.GetBytes(text);
        // Connection errors are swallowed only for replies without a destination; a failed
        // redirect write propagates to Open.
        try
        {
            NetworkStream stream = client.GetStream();
            await stream.WriteAsync(header, 0, header.Length);
            if (body.Length != 0) await stream.WriteAsync(body, 0, body.Length);
        }
        catch (Exception error) when (destination == null && IsConnectionError(error))
        {
        }
    }
}
