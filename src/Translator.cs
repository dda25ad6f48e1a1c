/*
 * Posts text to the translation endpoint and returns one string per entry of the reply's
 * trans_result. Translate blocks until the reply arrives and joins the results with newlines.
 * TranslateLinesAsync joins its lines, lets the service detect the source language and insists on
 * one result per input line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using VelleTix.utils;

namespace VelleTix
{
    /// <summary>
    /// Baidu general text translation (api/trans/vip/translate): the request is signed with
    /// MD5(appid + q + salt + key), and lines sent joined by '\n' come back one result each. Keys
    /// come from ServiceCredentials, which refuses when this build carries none.
    /// </summary>
    internal sealed class Translator
    {
        private const string Endpoint = "https://fanyi-api.baidu.com/api/trans/vip/translate";
        /// <summary>
        /// One shared client for all instances; each request times out after 20 seconds.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        internal string Translate(string text, string from, string to)
        {
            // Blocks the calling thread. GetResult rethrows the original exception rather than an
            // AggregateException.
            return string.Join("\n", RequestAsync(text, from, to, CancellationToken.None).GetAwaiter().GetResult());
        }

        internal async Task<IReadOnlyList<string>> TranslateLinesAsync(string[] lines, string to, CancellationToken token)
        {
            IReadOnlyList<string> results = await RequestAsync(string.Join("\n", lines), "auto", to, token).ConfigureAwait(false);
            // A line that itself contains '\n' is sent as two lines, so the counts differ and this
            // throws.
            if (results.Count != lines.Length) throw new InvalidOperationException("翻译结果与原文行数不一致。");
            return results;
        }

        private static async Task<IReadOnlyList<string>> RequestAsync(string text, string from, string to, CancellationToken token)
        {
            string appId = ServiceCredentials.Get("translateAppId");
            string key = ServiceCredentials.Get("translateKey");
            // A random non-negative number below int.MaxValue, sent as decimal text.
            string salt = RandomNumberGenerator.GetInt32(int.MaxValue).ToString();
            // The signature covers exactly the q text posted below and is sent as lowercase hex.
            string sign = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(appId + text + salt + key))).ToLowerInvariant();
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["q"] = text, ["from"] = from, ["to"] = to, ["appid"] = appId, ["salt"] = salt, ["sign"] = sign,
            });
            using (HttpResponseMessage response = await Http.PostAsync(Endpoint, form, token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                JObject body = JObject.Parse(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false));
                // A reply with no error_code, or with "52000", is treated as success; any other
                // code throws with the service's message.
                if (body["error_code"] != null && body.Value<string>("error_code") != "52000")
                    throw new InvalidOperationException("翻译服务返回错误：" + body.Value<string>("error_msg"));
                if (!(body["trans_result"] is JArray results)) throw new InvalidOperationException("翻译服务响应无效。");
                // An entry without "dst" becomes an empty string, so the count still matches.
                return results.Select(result => result.Value<string>("dst") ?? "").ToList();
            }
        }
    }
}
