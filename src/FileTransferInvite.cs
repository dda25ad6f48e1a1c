/*
 * Turns user input into a transfer code. It trims the input and strips the website's transfer link
 * prefix when a website root is set. It then accepts either an 8-character short code, upper-cased
 * and checked character by character, or a 43-character code that FileTransferP2p.DecodeCode can
 * parse. On any rejection, TryRead returns false and leaves code null.
 */
using System;
using VelleTix.utils;

namespace VelleTix
{
    // 读取分享码或取件码。
    internal static class FileTransferInvite
    {
        private const int EncodedCodeLength = 43;
        private const string ShortCodeAlphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

        internal const int ShortCodeLength = 8;

        internal static bool TryRead(string input, out string code)
        {
            code = null;
            string value = input?.Trim();

            // 兼容完整的取件链接。
            Uri website = DesktopEndpoints.WebsiteRoot;
            if (website != null)
            {
                // Only this exact prefix, ending in '#', is removed, compared ordinally. The part
                // after the '#' is then checked like typed input.
                string prefix = new Uri(website, "transfer/").AbsoluteUri + "#";
                if (value?.StartsWith(prefix, StringComparison.Ordinal) == true)
                    value = value.Substring(prefix.Length);
            }

            if (value?.Length == ShortCodeLength)
            {
                value = value.ToUpperInvariant();
                foreach (char c in value)
                {
                    if (ShortCodeAlphabet.IndexOf(c) < 0) return false;
                }
            }
            else if (!IsCanonicalCode(value))
            {
                return false;
            }

            code = value;
            return true;
        }

        internal static bool IsShortCode(string code)
        {
            return code?.Length == ShortCodeLength;
        }

        private static bool IsCanonicalCode(string code)
        {
            if (code?.Length != EncodedCodeLength) return false;
            try
            {
                byte[] secret = FileTransferP2p.DecodeCode(code);
                // The decoded bytes only prove the code parses, so they are wiped at once.
                Array.Clear(secret, 0, secret.Length);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
