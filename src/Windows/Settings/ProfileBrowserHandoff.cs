/*
 * Hands the desktop session to the website's profile editor through a loopback callback. A random
 * state token is generated, and a local callback is awaited on that state path. Its port and the
 * state are placed in the fragment of the login page URL opened in the browser. The value the
 * browser returns is exchanged through issueCode for a code. The waiting browser is then
 * redirected to the login page with that code in the fragment. The whole exchange shares one
 * two-minute timeout linked to the caller's token, and an expiry surfaces as a TimeoutException.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace VelleTix.Windows.Settings
{
    using VelleTix.Windows.Presentation;

    internal static class ProfileBrowserHandoff
    {
        private const string LoginPath = "login/?desktop=profile";
        private const string ExpiredMessage = "网页登录已超时，请再点一次编辑资料。";
        private static readonly TimeSpan Limit = TimeSpan.FromMinutes(2);

        internal static async Task Open(Uri website, Func<string, string> openWebsite,
            Func<string, CancellationToken, Task<string>> issueCode, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            // A missing website root fails before any listener is started or browser opened.
            if (website == null) throw new InvalidOperationException("此版本未配置服务地址，仅可使用本地功能。");
            string state = BrowserLoopbackCallback.NewToken();
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                // Either the caller's token or the two-minute limit cancels every await below.
                timeout.CancelAfter(Limit);
                try
                {
                    using (BrowserLoopbackCallback callback = await BrowserLoopbackCallback.Wait(
                        "/profile/" + state, "challenge",
                        port => openWebsite(LoginPath + "#port=" + port + "&state=" + state),
                        Limit, "无效的资料编辑请求。", ExpiredMessage,
                        timeout.Token))
                    {
                        string code;
                        try
                        {
                            code = await issueCode(callback.Value, timeout.Token);
                            timeout.Token.ThrowIfCancellationRequested();
                            // The code must pass the token format check before it is placed into
                            // the redirect URL.
                            if (!BrowserLoopbackCallback.IsToken(code))
                                throw new InvalidDataException("网页登录响应无效。");
                        }
                        catch
                        {
                            // On any failure after the browser has called back, the waiting tab
                            // gets a 503 text page before the error is rethrown, so it is not left
                            // hanging.
                            await callback.Text("503 Service Unavailable",
                                "暂时无法打开资料页，请回到小羊便签重试。");
                            throw;
                        }
                        await callback.Redirect(new Uri(website, LoginPath + "#code=" + code));
                    }
                }
                catch (OperationCanceledException) when (timeout.IsCancellationRequested)
                {
                    cancel.ThrowIfCancellationRequested();
                    throw new TimeoutException(ExpiredMessage);
                }
            }
        }
    }
}
