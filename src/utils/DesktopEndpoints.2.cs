/*
 * Loads service addresses once, in the static constructor, from a JSON resource embedded in the
 * assembly, and exposes them as read-only properties. If the resource is absent, the JSON does not
 * parse, or the website root or API base is not an acceptable HTTPS URL, the constructor returns
 * before any property is set, so all four stay null and callers must check for that. The legacy
 * update URL is optional and can be null on its own.
 */
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VelleTix.utils;

internal static class DesktopEndpoints
{
    internal const string MissingMessage = "此版本未配置服务地址，仅可使用本地功能。";
    private const string ResourceName = "VelleTix.desktop-endpoints.json";
    private const int RendezvousPort = 43763;

    internal static Uri WebsiteRoot { get; }
    internal static Uri ApiBase { get; }
    internal static string RendezvousEndpoint { get; }
    internal static Uri LegacyUpdateApi { get; }

    static DesktopEndpoints()
    {
        using var stream = typeof(DesktopEndpoints).Assembly.GetManifestResourceStream(ResourceName);
        if (stream == null) return;
        using var reader = new StreamReader(stream);
        JObject settings;
        try { settings = JObject.Parse(reader.ReadToEnd()); }
        catch (JsonException) { return; }
        var website = ReadHttpsUrl(settings, "websiteRoot");
        var api = ReadHttpsUrl(settings, "apiBase");
        if (website == null || website.AbsolutePath != "/" || api == null) return;
        WebsiteRoot = website;
        ApiBase = new Uri(api.AbsoluteUri.TrimEnd('/') + "/");
        RendezvousEndpoint = ReadRendezvous(settings, website);
        LegacyUpdateApi = ReadHttpsUrl(settings, "legacyUpdateApi");
    }

    private static Uri? ReadHttpsUrl(JObject settings, string name)
    {
        // Accepts only absolute https URLs with a host and no user info, query or fragment; a
        // missing key, a non-string value or any other URL yields null.
        if (!Uri.TryCreate(ReadString(settings, name), UriKind.Absolute, out var url) ||
            url.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(url.Host) ||
            url.UserInfo.Length != 0 || url.Query.Length != 0 || url.Fragment.Length != 0) return null;
        return url;
    }

    private static string? ReadRendezvous(JObject settings, Uri website)
    {
        var text = ReadString(settings, "rendezvousEndpoint");
        // With no configured value, the endpoint defaults to the website's host with the fixed
        // port, returned as host and port.
        if (string.IsNullOrEmpty(text)) return new UriBuilder("udp", website.Host, RendezvousPort).Uri.Authority;
        if (!Uri.TryCreate("udp://" + text, UriKind.Absolute, out var endpoint) ||
            string.IsNullOrEmpty(endpoint.Host) || endpoint.Port <= 0 || endpoint.UserInfo.Length != 0 ||
            endpoint.AbsolutePath != "/" || endpoint.Query.Length != 0 || endpoint.Fragment.Length != 0) return null;
        return endpoint.Authority;
    }

    private static string? ReadString(JObject settings, string name)
    {
        // Only string tokens are used, and they are trimmed; numbers, booleans or JSON null give
        // null rather than their text.
        return settings[name]?.Type == JTokenType.String ? ((string)settings[name]!).Trim() : null;
    }
}
