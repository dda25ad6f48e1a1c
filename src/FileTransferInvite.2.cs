/*
 * Normalizes typed or pasted input into a transfer code. It trims the input and strips the site's
 * transfer link prefix when a website root is set. It then accepts an 8-character short code from
 * the restricted alphabet, uppercased, or a 43-character code that FileTransferP2p.DecodeCode
 * accepts.
 */
using System;

namespace VelleTix;

internal static class FileTransferInvite
{
	private const int EncodedCodeLength = 43;
	internal const int ShortCodeLength = 8;
	// Excludes visually confusable characters.
	private const string ShortCodeAlphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

	/// <summary>
	/// "abcd2345" returns true with code "ABCD2345"; an 8-character value containing '1' returns
	/// false, leaving code null.
	/// </summary>
	internal static bool TryRead(string input, out string code)
	{
		code = null;
		var value = input?.Trim();
		var website = VelleTix.utils.DesktopEndpoints.WebsiteRoot;
		if (website is not null)
		{
			var prefix = new Uri(website, "transfer/").AbsoluteUri + "#";
			if (value?.StartsWith(prefix, StringComparison.Ordinal) == true)
				value = value.Substring(prefix.Length);
		}
		if (value?.Length == ShortCodeLength)
		{
			value = value.ToUpperInvariant();
			foreach (var c in value)
				if (ShortCodeAlphabet.IndexOf(c) < 0) return false;
		}
		else if (!IsCanonicalCode(value))
		{
			return false;
		}
		code = value;
		return true;
	}

	/// <summary>
	/// Checks only the length, so it is meaningful only on a code already accepted by TryRead.
	/// </summary>
	internal static bool IsShortCode(string code) => code?.Length == ShortCodeLength;

	private static bool IsCanonicalCode(string code)
	{
		if (code?.Length != EncodedCodeLength) return false;
		try
		{
			var scalar = FileTransferP2p.DecodeCode(code);
			System.Array.Clear(scalar, 0, scalar.Length);
			return true;
		}
		catch (ArgumentException)
		{
			return false;
		}
	}
}
