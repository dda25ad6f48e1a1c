/*
 * Runs a one-shot HTTP listener on a loopback port chosen by the OS, so that a browser can hand a
 * token back to the app. Wait starts the listener and passes the port to the caller's openWebsite
 * delegate. It then accepts connections one at a time and parses each through Read and ReadValue.
 * A request with a wrong request line, token or Host header gets a 400, and the first valid one
 * comes back as an instance that still owns its open connection. The caller answers the browser
 * through Redirect, RedirectResult, Text or Html, then disposes the instance to close the socket.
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
sealed class BrowserLoopbackCallback : IDisposable {
    /// <summary>
    /// Upper bound on the request head read from one connection; if the blank line ending the
    /// headers has not arrived within this many bytes, the request is rejected.
    /// </summary>
    const int MaxHeaderBytes = 16384;
    /// <summary>
    /// Exactly 43 base64url characters, which is the unpadded length of 32 bytes: 44 base64
    /// characters with one '=' make 43 once trimmed.
    /// </summary>
    static readonly Regex Token = new("\\A[A-Za-z0-9_-]{43}\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Per-connection limit for reading a request and for writing a reply, separate from the
    /// overall wait duration.
    /// </summary>
    static readonly TimeSpan ConnectionTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// The accepted browser connection, held open so a reply can still be sent after the caller has
    /// finished its own work.
    /// </summary>
    readonly TcpClient client;
    internal string Value { get; }
    /// <summary>
    /// True when the request target ended with the resultPreference suffix, which is stripped
    /// before the token is checked.
    /// </summary>
    internal bool HasResultPreference { get; }
    BrowserLoopbackCallback(TcpClient client, string value, bool hasResultPreference) {
        this.client = client;
        Value = value;
        HasResultPreference = hasResultPreference;
    }
    internal static async Task<BrowserLoopbackCallback> Wait(
        string path,
        string parameter,
        Func<string,string> openWebsite,
        TimeSpan duration,
        string invalidMessage,
        string expiredMessage,
        CancellationToken cancel,
        string resultPreference = null) {
        cancel.ThrowIfCancellationRequested();
        // Port 0 lets the OS pick a free port, and ExclusiveAddressUse keeps other sockets from
        // binding the same address and port.
        var listener = new TcpListener(IPAddress.Loopback,0){ExclusiveAddressUse=true};
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancel)
            ;timeout.CancelAfter(duration);
        listener.Start();
        try {
            // Stopping the listener is how the timeout interrupts AcceptTcpClientAsync, which is
            // called without a token.
            using(timeout.Token.Register(listener.Stop)){
                int port=((IPEndPoint)listener.LocalEndpoint).Port;
                if(port<1024)throw new InvalidOperationException("无法打开本机登录回调，请稍后重试。");
            string hostPort=port.ToString(CultureInfo.InvariantCulture);
            string error=openWebsite(hostPort);
            if(error!=null)throw new InvalidOperationException(error);
            while(true){
                timeout.Token.ThrowIfCancellationRequested();
                var client=await listener.AcceptTcpClientAsync();
                // Every connection except the returned one is disposed in the finally, including
                // rejected ones after their 400 reply.
                bool accepted=false;
                try{
                    var callback=await Read(client,hostPort,path+'?'+parameter+'=',resultPreference,timeout.Token);
                    if(callback.Value==null){
                        await Reply(client,"400 Bad Request",invalidMessage);
                        continue;
                    }
                    // Checked again after the read, so that a request finishing just as the time
                    // runs out is not accepted.
                    timeout.Token.ThrowIfCancellationRequested();
                    accepted=true;
                    return new BrowserLoopbackCallback(client,callback.Value,callback.HasResultPreference);
                }finally{
                    if(!accepted)client.Dispose();
                }
            }
            }
        }catch(Exception error)when(timeout.IsCancellationRequested
            &&(IsConnectionError(error)||error is InvalidOperationException)){
            // Only reached when the linked timeout fired. If the caller's own token caused it,
            // OperationCanceledException is thrown instead of the timeout message.
            cancel.ThrowIfCancellationRequested();
            throw new TimeoutException(expiredMessage);
        }finally{
            // Runs on success too; the returned connection was already accepted and stays usable.
            listener.Stop();
        }
    }
    /// <summary>
    /// Draws 32 bytes from a cryptographic generator, giving a 43-character string that IsToken
    /// accepts.
    /// </summary>
    internal static string NewToken() {
        var bytes=new byte[32];
        using var random=RandomNumberGenerator.Create();
        random.GetBytes(bytes);
        return Encode(bytes);
    }
    /// <summary>
    /// Base64url without padding ('=' trimmed, '+' to '-', '/' to '_'), so the value can sit in a
    /// URL path or query without escaping.
    /// </summary>
    internal static string Encode(byte[] value)=>Convert.ToBase64String(value)
        .TrimEnd('=').Replace('+','-').Replace('/','_');
    internal static bool IsToken(string value)=>value!=null&&Token.IsMatch(value);
    /// <summary>
    /// Exceptions from a dropped, closed or timed-out connection.
    /// </summary>
    static bool IsConnectionError(Exception error)=>error is IOException
        ||error is SocketException||error is ObjectDisposedException
        ||error is OperationCanceledException;
    /// <summary>
    /// Gives each connection ConnectionTimeout to send its request. On expiry the client is closed
    /// and the pending read throws, which yields (null,false) like any invalid request.
    /// </summary>
    static async Task<(string Value,bool HasResultPreference)> Read(TcpClient client,string port,
        string prefix,string resultPreference,CancellationToken cancel) {
        using var read=CancellationTokenSource.CreateLinkedTokenSource(cancel);
        read.CancelAfter(ConnectionTimeout);
        using(read.Token.Register(client.Close))try{
            return await ReadValue(client.GetStream(),port,prefix,resultPreference,read.Token);
        }catch(Exception error)when(IsConnectionError(error)){
            return(null,false);
        }
    }
    /// <summary>
    /// Reads until the blank line after the headers, then validates it. For example, with prefix
    /// "/register/s?code=" and resultPreference "&amp;result=site", the target
    /// "/register/s?code=&lt;43 chars&gt;&amp;result=site" yields the token and true.
    /// </summary>
    static async Task<(string Value,bool HasResultPreference)> ReadValue(NetworkStream stream,string port,
        string prefix,string resultPreference,CancellationToken cancel) {
        var buffer=new byte[MaxHeaderBytes];
        int used=0;
        while(used<buffer.Length){
            int read=await stream.ReadAsync(buffer,used,buffer.Length-used,cancel);
            if(read==0)return(null,false);
            used+=read;
            // The whole buffer is decoded again on each pass; non-ASCII bytes become '?', which
            // then fail the token or Host checks.
            string received=Encoding.ASCII.GetString(buffer,0,used);
            int headerEnd=received.IndexOf("\r\n\r\n",StringComparison.Ordinal);
            if(headerEnd<0)continue;
            var lines=received.Substring(0,headerEnd).Split(new[]{"\r\n"},StringSplitOptions.None);
            var parts=lines[0].Split(' ');
            // Only an exact three-part request line passes, so extra spaces, other methods or
            // HTTP/1.0 are rejected.
            if(parts.Length!=3||parts[0]!="GET"||parts[2]!="HTTP/1.1"
                ||!parts[1].StartsWith(prefix,StringComparison.Ordinal))return(null,false);
            string value=parts[1].Substring(prefix.Length);
            bool hasResultPreference=resultPreference!=null
                &&value.EndsWith(resultPreference,StringComparison.Ordinal);
            if(hasResultPreference)value=value.Substring(0,value.Length-resultPreference.Length);
            // Checked after the suffix is stripped, so any other trailing query text leaves a
            // non-token value and is rejected.
            if(!IsToken(value))return(null,false);
            bool host=false;
            for(int i=1;i<lines.Length;i++){
                if(lines[i].StartsWith("Host:",StringComparison.OrdinalIgnoreCase)){
                    if(host||!string.Equals(lines[i].Substring(5).Trim(),"127.0.0.1:"+port,
                        StringComparison.Ordinal))return(null,false);
                    host=true;
                }
            }
            return host?(value,hasResultPreference):(null,false);
        }
        // Reached when 16384 bytes arrive without a header end.
        return(null,false);
    }
    /// <summary>
    /// Connection errors while writing a redirect propagate to the caller, because a destination is
    /// given and ignoreDisconnected is false.
    /// </summary>
    internal Task Redirect(Uri destination)=>Reply(client,"302 Found","","text/plain",destination.AbsoluteUri);
    /// <summary>
    /// Same as Redirect, but as a 303, and a browser that has already disconnected is not treated
    /// as an error.
    /// </summary>
    internal Task RedirectResult(Uri destination)=>Reply(client,"303 See Other",
        "","text/plain",destination.AbsoluteUri,ignoreDisconnected:true);
    internal Task Text(string status,string message)=>Reply(client,status,message);
    internal Task Html(string status,string message)=>Reply(client,status,message,"text/html");
    /// <summary>
    /// Sends a complete response with an exact Content-Length and Connection: close, limited to
    /// ConnectionTimeout, after which the client is closed. Connection errors are swallowed for
    /// plain replies and for RedirectResult.
    /// </summary>
    static async Task Reply(TcpClient client,string status,string message,
        string contentType="text/plain",string destination=null,bool ignoreDisconnected=false) {
        byte[] body=Encoding.UTF8.GetBytes(message);
        string headerText="HTTP/1.1 "+status+"\r\nConnection: close\r\n"
            +"Cache-Control: no-store\r\nReferrer-Policy: no-referrer\r\n"
            +"X-Content-Type-Options: nosniff\r\nContent-Type: "+contentType
            +"; charset=utf-8\r\nContent-Length: "+body.Length.ToString(CultureInfo.InvariantCulture)
            +"\r\n"+(destination==null?"":"Location: "+destination+"\r\n")+"\r\n";
        byte[] header=Encoding.ASCII.GetBytes(headerText);
        using var write=new CancellationTokenSource(ConnectionTimeout);
        using(write.Token.Register(client.Close))try {
            var stream=client.GetStream();
            await stream.WriteAsync(header,0,header.Length,write.Token);
            if(body.Length!=0)await stream.WriteAsync(body,0,body.Length,write.Token);
        }catch(Exception error)when((destination==null||ignoreDisconnected)&&IsConnectionError(error)){
            return;
        }
    }
    /// <summary>
    /// Closes the browser connection, so any reply must already have been sent.
    /// </summary>
    public void Dispose()=>client.Dispose();
}
