/*
 * Pairs two signed-in devices through an 8-character pickup code and derives a shared secret with
 * ECDH on a 256-bit curve over the cloud pickup endpoints. One side calls RegisterAsync with a
 * Guid and its public key, shows the returned code, and polls WaitForReceiverAsync until the
 * peer's key appears. The other side calls ClaimAsync with that code and its own key, and gets
 * back the id and the first key. Both sides call Derive with the same id. The key pair lives as
 * long as the instance, and CancelAsync deletes a registration as a best-effort step.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace VelleTix;

internal sealed class FileTransferPickup : IDisposable
{
	private const string Path = "/transfers/pickup";
	private const int PublicKeyLength = 64;
	private static readonly byte[] PublicKeyHeader = [0x45, 0x43, 0x4B, 0x31, 32, 0, 0, 0];
	private readonly VelleTix.utils.CloudSync cloud;
	private readonly VelleTix.utils.CloudSession session;
	/// <summary>
	/// With HashAlgorithm set to SHA-256, DeriveKeyMaterial returns a SHA-256 hash of the agreed
	/// secret with SecretPrepend placed in front of it.
	/// </summary>
	private readonly System.Security.Cryptography.ECDiffieHellmanCng exchange;
	/// <summary>
	/// This is the 64 point bytes of the exported blob, encoded as unpadded base64url with the blob
	/// header dropped.
	/// </summary>
	private readonly System.String publicKey;

	internal FileTransferPickup()
	{
		cloud = VelleTix.utils.CloudSync.Current;
		if (cloud?.CanUseAccountTransfer != true) throw new System.InvalidOperationException("请先登录小羊便签。");
		session = cloud.Session;
		exchange = new System.Security.Cryptography.ECDiffieHellmanCng(256)
		{
			HashAlgorithm = System.Security.Cryptography.CngAlgorithm.Sha256,
		};
		try
		{
			var raw = exchange.Key.Export(System.Security.Cryptography.CngKeyBlobFormat.EccPublicBlob);
			publicKey = Encode(raw, PublicKeyHeader.Length, PublicKeyLength);
		}
		catch
		{
			exchange.Dispose();
			throw;
		}
	}

	/// <summary>
	/// Rejects the response unless the echoed id matches, expiresIn is 1 to 300 seconds, and the
	/// code passes TryRead as a short code.
	/// </summary>
	internal async System.Threading.Tasks.Task<(System.String code, System.Int32 expiresIn)> RegisterAsync(
		System.Guid id, System.Threading.CancellationToken token)
	{
		var response = await PostPairingAsync(Path, new { id = id.ToString("D"), publicKey }, token);
		var expiresIn = response.Value<System.Int32>("expiresIn");
		if (ReadId(response) != id || expiresIn <= 0 || expiresIn > 300 ||
			!FileTransferInvite.TryRead(response.Value<System.String>("code"), out var code) ||
			!FileTransferInvite.IsShortCode(code))
			throw new System.IO.InvalidDataException("无法读取取件码，请重试。");
		return (code, expiresIn);
	}

	/// <summary>
	/// Polls every 1.5 seconds until the peer's key appears. If the deadline fires while the
	/// caller's token is still live, the result is TimeoutException; caller cancellation propagates
	/// as is.
	/// </summary>
	internal async System.Threading.Tasks.Task<System.String> WaitForReceiverAsync(
		System.Guid id, System.Int32 expiresIn, System.Threading.CancellationToken token)
	{
		using var deadline = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token);
		deadline.CancelAfter(System.TimeSpan.FromSeconds(expiresIn));
		try
		{
			while (true)
			{
				var response = await RequestAsync(System.Net.Http.HttpMethod.Get, Path + "/" + id.ToString("D"), null, deadline.Token);
				var encoded = response.Value<System.String>("publicKey");
				if (!System.String.IsNullOrEmpty(encoded)) return Derive(id, encoded);
				await System.Threading.Tasks.Task.Delay(1500, deadline.Token);
			}
		}
		catch (System.OperationCanceledException) when (!token.IsCancellationRequested)
		{
			throw new System.TimeoutException("取件码已过期，请重新生成。");
		}
	}

	/// <summary>
	/// The transfer id comes from the server and is checked by ReadId. A missing key makes Derive
	/// throw InvalidDataException.
	/// </summary>
	internal async System.Threading.Tasks.Task<System.String> ClaimAsync(
		System.String code, System.Threading.CancellationToken token)
	{
		var response = await PostPairingAsync(Path + "/claim", new { code, publicKey }, token);
		return Derive(ReadId(response), response.Value<System.String>("publicKey"));
	}

	internal async System.Threading.Tasks.Task CancelAsync(System.Guid id)
	{
		using var timeout = new System.Threading.CancellationTokenSource(System.TimeSpan.FromSeconds(2));
		try { await RequestAsync(System.Net.Http.HttpMethod.Delete, Path + "/" + id.ToString("D"), null, timeout.Token); }
		catch (System.Exception e) when (e is System.Net.Http.HttpRequestException or System.IO.IOException or System.OperationCanceledException or
			VelleTix.utils.CloudApiException or System.InvalidOperationException or Newtonsoft.Json.JsonException) { }
	}

	/// <summary>
	/// Retries once after 350 ms on HttpRequestException, unless cancellation is already requested.
	/// A second failure propagates, and API errors are never retried.
	/// </summary>
	private async System.Threading.Tasks.Task<JObject> PostPairingAsync(
		System.String path, System.Object body, System.Threading.CancellationToken token)
	{
		try { return await RequestAsync(HttpMethod.Post, path, body, token); }
		catch (System.Net.Http.HttpRequestException) when (!token.IsCancellationRequested)
		{
			await System.Threading.Tasks.Task.Delay(350, token);
			return await RequestAsync(HttpMethod.Post, path, body, token);
		}
	}

	/// <summary>
	/// The filters are tried in order, so a pickup_unavailable code wins over its status. For
	/// example, a 404 carrying that code reports expiry rather than an unsupported server.
	/// Unmatched CloudApiException values propagate unchanged.
	/// </summary>
	private async System.Threading.Tasks.Task<JObject> RequestAsync(
		HttpMethod method, System.String path, System.Object body, System.Threading.CancellationToken token)
	{
		try
		{
			return await cloud.AccountTransferRequest(method, path, session, body, token);
		}
		catch (VelleTix.utils.CloudApiException e) when (e.Code == "pickup_unavailable")
		{
			throw new System.IO.IOException(method == HttpMethod.Get ? "取件码已过期，请重新生成。" : "取件码无效、已使用或已过期。");
		}
		catch (VelleTix.utils.CloudApiException e) when (e.Status is 404 or 405 or 501)
		{
			throw new System.IO.IOException("当前服务器还未开通 8 位取件码。");
		}
		catch (VelleTix.utils.CloudApiException e) when (e.Status == 429)
		{
			throw new System.IO.IOException("操作太频繁，请稍后再试。");
		}
		catch (VelleTix.utils.CloudApiException e) when (e.Code == "pickup_busy")
		{
			throw new System.IO.IOException("还有一个取件码在等对方接收，请稍后再试。");
		}
	}

	private static System.Guid ReadId(JObject response)
	{
		// Accepts only the hyphenated "D" form and rejects the all-zero Guid.
		if (!System.Guid.TryParseExact(response.Value<System.String>("id"), "D", out var id) ||
			id == System.Guid.Empty)
			throw new System.IO.InvalidDataException("配对服务返回的传输编号有误。");
		return id;
	}

	private System.String Derive(System.Guid id, System.String encoded)
	{
		// 64 point bytes take 88 base64 characters, including two '=' characters; Encode trims
		// those, which leaves 86.
		if (encoded?.Length is not 86)
			throw new System.IO.InvalidDataException("配对公钥有误。");
		try
		{
			var point = System.Convert.FromBase64String(
				encoded.Replace('-', '+').Replace('_', '/') + "==");
			// Re-encoding and comparing rejects any string whose padding bits make it decode to
			// the same bytes from a different text.
			if (point.Length is not PublicKeyLength || Encode(point, 0, point.Length) != encoded)
				throw new System.IO.InvalidDataException("配对公钥有误。");
			var raw = new System.Byte[PublicKeyHeader.Length + PublicKeyLength];
			System.Buffer.BlockCopy(PublicKeyHeader, 0, raw, 0, PublicKeyHeader.Length);
			System.Buffer.BlockCopy(point, 0, raw, PublicKeyHeader.Length, point.Length);
			using var peerKey = System.Security.Cryptography.CngKey.Import(raw, System.Security.Cryptography.CngKeyBlobFormat.EccPublicBlob);
			// Putting the transfer id in the prefix binds the derived secret to this pairing, so
			// both peers must use the same id.
			exchange.SecretPrepend = System.Text.Encoding.ASCII.GetBytes("VelleTix pickup v2 " + id.ToString("D"));
			var secret = exchange.DeriveKeyMaterial(peerKey);
			try { return Encode(secret, 0, secret.Length); }
			finally { System.Array.Clear(secret, 0, secret.Length); }
		}
		catch (System.Exception e) when (e is System.FormatException or
			System.Security.Cryptography.CryptographicException)
		{
			throw new System.IO.InvalidDataException("配对公钥有误。", e);
		}
	}

	/// <summary>
	/// Converts to unpadded base64url; Derive reverses this by swapping the characters back and
	/// adding "==".
	/// </summary>
	private static System.String Encode(System.Byte[] data, System.Int32 offset, System.Int32 length) =>
		System.Convert.ToBase64String(data, offset, length)
			.TrimEnd('=').Replace('+', '-').Replace('/', '_');

	public void Dispose() => exchange.Dispose();
}
