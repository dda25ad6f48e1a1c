/*
 * Recognises text in a bitmap through the OCR service. The image is encoded as a base64 PNG, a new
 * access token is requested for every call, and the image is posted to one of two APIs. The
 * words_result array is then either joined into text or turned into regions with pixel boxes.
 */
namespace VelleTix.Windows.Capture;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Newtonsoft.Json.Linq;
using VelleTix.utils;

/// <summary>
/// A recognised line and its box in the image's pixels.
/// </summary>
internal sealed class CaptureTextRegion
{
    internal CaptureTextRegion(string text, Int32Rect bounds)
    {
        Text = text;
        Bounds = bounds;
    }

    internal string Text { get; }
    internal Int32Rect Bounds { get; }
}

/// <summary>
/// Baidu OCR: an access token from the OAuth endpoint (API key and secret from
/// ServiceCredentials), then general_basic for plain text or general for lines with locations,
/// each posted as a base64 PNG.
/// </summary>
internal static class CaptureOcr
{
    private const string TokenEndpoint = "https://aip.baidubce.com/oauth/2.0/token";
    private const string OcrEndpoint = "https://aip.baidubce.com/rest/2.0/ocr/v1/";
    /// <summary>
    /// One shared client for the class; each request times out after 20 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    internal static async Task<string> RecognizeAsync(BitmapSource image, CancellationToken token)
    {
        JArray words = await RequestAsync("general_basic", image, token).ConfigureAwait(false);
        // Entries without "words" join as empty lines.
        return string.Join(Environment.NewLine, words.Select(word => word.Value<string>("words")));
    }

    internal static async Task<IReadOnlyList<CaptureTextRegion>> RecognizeLocatedAsync(BitmapSource image, CancellationToken token)
    {
        JArray words = await RequestAsync("general", image, token).ConfigureAwait(false);
        return words.Select(word =>
        {
            JToken box = word["location"];
            // The service's left, top, width and height fill Int32Rect in that order.
            return new CaptureTextRegion(word.Value<string>("words") ?? "", new Int32Rect(box.Value<int>("left"), box.Value<int>("top"),
                box.Value<int>("width"), box.Value<int>("height")));
        }).ToList();
    }

    private static async Task<JArray> RequestAsync(string api, BitmapSource image, CancellationToken token)
    {
        string apiKey = ServiceCredentials.Get("ocrApiKey");
        string secret = ServiceCredentials.Get("ocrSecretKey");
        string png;
        using (var stream = new MemoryStream())
        {
            CaptureBitmap.Write(stream, image, false);
            png = Convert.ToBase64String(stream.ToArray());
        }
        var tokenRequest = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials", ["client_id"] = apiKey, ["client_secret"] = secret,
        });
        JObject grant = await PostAsync(TokenEndpoint, tokenRequest, token).ConfigureAwait(false);
        // A refused grant, such as the 401 body let through by PostAsync, has no access_token and
        // ends up here.
        string accessToken = grant.Value<string>("access_token") ?? throw new InvalidOperationException("文字识别服务授权失败。");
        // The token is escaped as a query value because it is appended to the URL by hand.
        JObject result = await PostAsync(OcrEndpoint + api + "?access_token=" + Uri.EscapeDataString(accessToken),
            new FormUrlEncodedContent(new Dictionary<string, string> { ["image"] = png }), token).ConfigureAwait(false);
        // Checked before words_result, so a service error reports its own message.
        if (result["error_code"] != null) throw new InvalidOperationException("文字识别服务返回错误：" + result.Value<string>("error_msg"));
        return result["words_result"] as JArray ?? throw new InvalidOperationException("文字识别服务响应无效。");
    }

    private static async Task<JObject> PostAsync(string url, HttpContent content, CancellationToken token)
    {
        using HttpResponseMessage response = await Http.PostAsync(url, content, token).ConfigureAwait(false);
        // The token endpoint refuses wrong keys with 401 and the reason in its body.
        if (response.StatusCode != System.Net.HttpStatusCode.Unauthorized) response.EnsureSuccessStatusCode();
        // A 401 body is parsed instead of thrown, so the caller can report it. Any other
        // non-success status has already thrown HttpRequestException.
        return JObject.Parse(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false));
    }
}
