/*
 * Runs desktop sign-up through the browser. The website handles registration and returns a code
 * over a loopback callback, and the app exchanges that code for a session with a hashed-verifier
 * check. CheckAccount runs before and after each await, so the flow stops once incognito mode is
 * on or a working session exists. After a callback, the browser is always sent a final page or
 * redirect, marked success or manual.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VelleTix.utils;
namespace VelleTix.Windows.Settings;
static class DesktopRegistrationHandoff {
    /// <summary>
    /// Total time allowed for the browser to finish registering.
    /// </summary>
    static readonly TimeSpan Limit=TimeSpan.FromMinutes(12);
    const string SiteResultPreference="&result=site";
    const string RegisterPath="login/?mode=register&desktop=register&result=site";
    const string ConsumePath="/auth/desktop-registration/consume";
    internal static async Task Open(Uri website,Func<string,string> openWebsite,CloudApi api,
        CloudSync sync,CancellationToken cancel) {
        CheckAccount(sync,cancel);
        if(website==null||!api.IsConfigured)
            throw new InvalidOperationException("此版本未配置服务地址，仅可使用本地功能。");
        // state goes into the callback path, so only a request carrying this value can succeed.
        // verifier never leaves the app; only its SHA-256 challenge is sent.
        string state=BrowserLoopbackCallback.NewToken();
        string verifier=BrowserLoopbackCallback.NewToken();
        string challenge;
        using(var sha=SHA256.Create())challenge=BrowserLoopbackCallback.Encode(
            sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
        using var callback=await BrowserLoopbackCallback.Wait(
            "/register/"+state,"code",
            port=>openWebsite("login/?mode=register&desktop=register&result=site#port="+port
                +"&state="+state+"&challenge="+challenge),
            Limit,"此登录链接已失效。","等待已超时。注册成功后，可在这里用新账号登录。",
            cancel,SiteResultPreference);
        try {
            CheckAccount(sync,cancel);
            // A fresh id per registration, sent with the code exchange and kept in the resulting
            // session.
            string deviceId=Guid.NewGuid().ToString();
            var response=await api.Json(ConsumePath,new{
                code=callback.Value,verifier,
                deviceName=Environment.MachineName,deviceId
            },null,null,cancel);
            CheckAccount(sync,cancel);
            await sync.SignIn(CloudSession.FromResponse(response,deviceId),cancel,false);
        }catch{
            await CompleteBrowser(callback,website,false);
            throw;
        }
        await CompleteBrowser(callback,website,true);
    }
    /// <summary>
    /// A 303 redirect to the site's result page when the callback carried the result suffix,
    /// otherwise a rendered HTML page with 200 or 503.
    /// </summary>
    static Task CompleteBrowser(BrowserLoopbackCallback callback,Uri website,bool signedIn)=>
        callback.HasResultPreference
            ?callback.RedirectResult(new Uri(website,"login/?desktop=result&status="
                +(signedIn?"success":"manual")))
            :callback.Html(signedIn?"200 OK":"503 Service Unavailable",
                RegistrationResultPage.Render(website,signedIn));
    /// <summary>
    /// Throws OperationCanceledException in incognito mode, or when a session exists that does not
    /// need login.
    /// </summary>
    static void CheckAccount(CloudSync sync,CancellationToken cancel) {
        cancel.ThrowIfCancellationRequested();
        if(Storage.Incognito||sync.Session!=null&&!sync.NeedsLogin)
            throw new OperationCanceledException();
    }
}
