/*
 * Lazily reads a string-to-string map from an embedded JSON resource on the first Get, then serves
 * values by key. A missing resource gives an empty map. A missing or blank value throws
 * InvalidOperationException, so callers must handle builds without credentials.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace VelleTix.utils;

internal static class ServiceCredentials
{
    private static readonly Lazy<Dictionary<string, string>> Embedded = new(() =>
    {
        using var stream = typeof(ServiceCredentials).Assembly.GetManifestResourceStream("VelleTix.baidu-credentials.json");
        if (stream == null) return new Dictionary<string, string>();
        using var reader = new StreamReader(stream);
        return JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd()) ?? new();
    });

    public static string Get(string key)
    {
        if (Embedded.Value.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
            return value;
        throw new InvalidOperationException("当前构建未包含 OCR / 翻译服务配置。");
    }
}
