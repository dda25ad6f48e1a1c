/*
 * Loads service addresses once, in the static constructor, from a JSON resource embedded in the
 * assembly, and exposes them as read-only properties. The website root and API base must be
 * absolute https URLs with a host and no user info, query or fragment, and the root's path must be
 * "/". If the resource is missing or unparsable, or either of those two URLs fails, every property
 * stays null. The rendezvous and legacy values are optional and may be null on their own.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;

namespace VelleTix.utils;

/// <summary>Service addresses embedded by the build; an old config file must not influence them.</summary>
internal static class DesktopEndpoints
{
    internal const string MissingMessage = "此版本未配置服务地址，仅可使用本地功能。";
    private const string ResourceName = "VelleTix.desktop-endpoints.json";
    private const int RendezvousPort = 43763;

    internal static Uri WebsiteRoot { get; }
    internal static Uri ApiBase { get; }
    /// <summary>authority（host 或 host:port）；不存在时按首页主机和默认端口补全。</summary>
    internal static string RendezvousEndpoint { get; }
    /// <summary>旧版应用内更新端点。</summary>
    internal static Uri LegacyUpdateApi { get; }

    static DesktopEndpoints()
    {
        using var stream = typeof(DesktopEndpoints).Assembly.GetManifestResourceStream(ResourceName);
        if (stream is null) return;
        using var reader = new StreamReader(stream);
        JObject settings;
        try { settings = JObject.Parse(reader.ReadToEnd()); }
        catch (JsonException) { return; }

        var website = ReadHttpsUrl(settings, "websiteRoot");
        var api = ReadHttpsUrl(settings, "apiBase");
        if (website is null || website.AbsolutePath != "/" || api is null) return;
        WebsiteRoot = website;
        ApiBase = new Uri(api.AbsoluteUri.TrimEnd('/') + "/");
        RendezvousEndpoint = ReadRendezvous(settings, website);
        LegacyUpdateApi = ReadHttpsUrl(settings, "legacyUpdateApi");
    }

    static Uri ReadHttpsUrl(JObject settings, string name)
    {
        return Uri.TryCreate(ReadString(settings, name), UriKind.Absolute, out var url) &&
               url.Scheme == Uri.UriSchemeHttps && !string.IsNullOrEmpty(url.Host) &&
               url.UserInfo.Length == 0 && url.Query.Length == 0 && url.Fragment.Length == 0
            ? url : null;
    }

    static string ReadRendezvous(JObject settings, Uri website)
    {
        var value = ReadString(settings, "rendezvousEndpoint");
        if (string.IsNullOrEmpty(value))
            return new UriBuilder("udp", website.Host, RendezvousPort).Uri.Authority;  // 保留 IPv6 的 []
        return Uri.TryCreate("udp://" + value, UriKind.Absolute, out var endpoint) &&
               !string.IsNullOrEmpty(endpoint.Host) && endpoint.Port > 0 &&
               endpoint.UserInfo.Length == 0 && endpoint.AbsolutePath == "/" &&
               endpoint.Query.Length == 0 && endpoint.Fragment.Length == 0
            ? endpoint.Authority : null;
    }

    static string ReadString(JObject settings, string name)
    {
        // JSON numbers, objects and nulls read as null. Strings are trimmed.
        return settings[name]?.Type == JTokenType.String ? ((string)settings[name]).Trim() : null;
    }
}
