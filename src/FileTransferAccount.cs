/*
 * Pairs two Windows devices signed into the same cloud account through the cloud transfer
 * endpoints, then opens an encrypted direct connection between them. A receiver registers with a
 * POST to the receivers path and polls its offer path until a sender posts a freshly created code.
 * Once the receiver has read a valid id, it deletes its registration in a finally block. A sender
 * lists receivers with DiscoverAsync and posts a code to the chosen one with ConnectAsync. Both
 * sides then pass that same code to FileTransferP2p and EncryptedFileTransfer, under a
 * cancellation source linked to the session lifetime and the caller's token, which the returned
 * AccountConnection then owns.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace VelleTix;

/// <summary>A receiving Windows device currently available to the user's own account.</summary>
internal sealed class AccountTransferDevice
{
	/// <summary>
	/// Id has passed ValidReceiverId in DiscoverAsync, so it can be appended to the receivers path
	/// as a single segment.
	/// </summary>
	internal string Id { get; }
	internal string Name { get; }
	/// <summary>
	/// ConnectAsync builds its lifetime token and sends its offer with these captured values rather
	/// than with CloudSync.Current.
	/// </summary>
	internal VelleTix.utils.CloudSync Cloud { get; }
	internal VelleTix.utils.CloudSession Login { get; }

	internal AccountTransferDevice(
		string id, string name, VelleTix.utils.CloudSync cloud, VelleTix.utils.CloudSession login)
	{
		Id = id;
		Name = name;
		Cloud = cloud;
		Login = login;
	}

	public override string ToString() => Name;
}

internal static class FileTransferAccount
{
	/// <summary>
	/// Besides being the base path, Request compares against this exact string to choose the
	/// "service not enabled" message.
	/// </summary>
	private const string Receivers = "/transfers/receivers";

	/// <summary>
	/// Unlike RequireCloud, this check never throws, so callers can test availability before
	/// calling the other methods.
	/// </summary>
	internal static bool IsAvailable =>
		VelleTix.utils.CloudSync.Current?.CanUseAccountTransfer == true;

	/// <summary>
	/// Rows that are not objects, or whose id fails ValidReceiverId, are skipped without error, so
	/// the result can be empty. A missing or blank name gets a default label. The operation source
	/// is disposed when the method returns, because it covers only the one GET.
	/// </summary>
	internal static async Task<IReadOnlyList<AccountTransferDevice>> DiscoverAsync(
		CancellationToken token)
	{
		var cloud = RequireCloud();
		var login = cloud.Session;
		using var operation = StartOperation(cloud, login, token);
		var response = await Request(cloud, login, HttpMethod.Get, Receivers, null,
			operation.Token);
		if (response["receivers"] is not JArray rows)
			throw new InvalidDataException("接收设备列表格式不正确。");

		var devices = new List<AccountTransferDevice>();
		foreach (var row in rows)
		{
			if (row is not JObject source) continue;
			var id = source.Value<string>("id");
			if (!ValidReceiverId(id)) continue;
			var name = source.Value<string>("name")?.Trim();
			devices.Add(new AccountTransferDevice(id, string.IsNullOrEmpty(name) ? "Windows 电脑" : name, cloud, login));
		}
		return devices;
	}

	/// <summary>
	/// Posts the offer first so that the receiver's WaitForOfferAsync can see the code, then
	/// connects as the sending side. On success the returned AccountConnection owns the operation
	/// source; on any failure it is disposed here.
	/// </summary>
	internal static async Task<IFileTransferConnection> ConnectAsync(
		AccountTransferDevice device, CancellationToken token)
	{
		if (device is null) throw new ArgumentNullException(nameof(device));
		var operation = StartOperation(device.Cloud, device.Login, token);
		try
		{
			var code = FileTransferP2p.CreateCode();
			await Request(device.Cloud, device.Login, HttpMethod.Post,
				ReceiverPath(device.Id) + "/offer", new { code }, operation.Token);
			return await ConnectDirectAsync(code, true, operation);
		}
		catch
		{
			operation.Dispose();
			throw;
		}
	}

	/// <summary>
	/// Accepts a lifetime of 1 to 600 seconds from the registration response. onReady runs only
	/// after that check and before the wait starts. The catch disposes the operation before the
	/// finally deletes the registration, which works because CloseRegistrationAsync uses its own
	/// timeout.
	/// </summary>
	internal static async Task<IFileTransferConnection> AcceptAsync(
		System.IProgress<string> progress, CancellationToken token, Action onReady = null)
	{
		var cloud = RequireCloud();
		var login = cloud.Session;
		var operation = StartOperation(cloud, login, token);
		string receiverPath = null;
		try
		{
			var response = await Request(cloud, login, HttpMethod.Post, Receivers, new { },
				operation.Token);
			// If the id is invalid, ReceiverPath throws before receiverPath is set, so the finally
			// block skips the delete call.
			receiverPath = ReceiverPath(response.Value<string>("id"));
			var expiresIn = response.Value<int>("expiresIn");
			if (expiresIn <= 0 || expiresIn > 600)
				throw new InvalidDataException("接收设备的有效期格式不正确。");

			onReady?.Invoke();
			progress?.Report("等待登录同一账号的电脑发送文件…");
			string code;
			using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(operation.Token))
			{
				deadline.CancelAfter(TimeSpan.FromSeconds(expiresIn));
				try
				{
					code = await WaitForOfferAsync(cloud, login, receiverPath + "/offer",
						deadline.Token);
				}
				catch (OperationCanceledException) when (!operation.IsCancellationRequested)
				{
					throw new TimeoutException("接收等待已超时，请重新开启接收。");
				}
			}

			progress?.Report("正在建立跨网直连…");
			return await ConnectDirectAsync(code, false, operation);
		}
		catch
		{
			operation.Dispose();
			throw;
		}
		finally
		{
			if (receiverPath is not null)
				await CloseRegistrationAsync(cloud, login, receiverPath);
		}
	}

	/// <summary>
	/// Polls every 2 seconds until the response carries a code. The code is decoded only to
	/// validate it, and the decoded bytes are cleared at once. A decode failure becomes
	/// InvalidDataException, and request errors propagate.
	/// </summary>
	private static async Task<string> WaitForOfferAsync(VelleTix.utils.CloudSync cloud,
		VelleTix.utils.CloudSession login, string path, CancellationToken token)
	{
		while (true)
		{
			var response = await Request(cloud, login, HttpMethod.Get, path, null,
				token);
			if (response["code"] is not null)
			{
				var code = response.Value<string>("code");
				try
				{
					var scalar = FileTransferP2p.DecodeCode(code);
					Array.Clear(scalar, 0, scalar.Length);
				}
				catch (ArgumentException e)
				{
					throw new InvalidDataException("同账号配对响应无效。", e);
				}
				return code;
			}
			await Task.Delay(TimeSpan.FromSeconds(2), token);
		}
	}

	/// <summary>
	/// The sender flag chooses which side of the direct connection to take; both peers pass the
	/// same code to the encrypted handshake. If the handshake fails, the raw wire is disposed here,
	/// while disposing the operation is left to the caller's catch.
	/// </summary>
	private static async Task<IFileTransferConnection> ConnectDirectAsync(
		string code, bool sender, CancellationTokenSource operation)
	{
		var wire = await (sender
			? FileTransferP2p.ConnectAsync(code, operation.Token)
			: FileTransferP2p.AcceptAsync(code, operation.Token));
		try
		{
			return new AccountConnection(await EncryptedFileTransfer.OpenAsync(
				wire, code, sender, operation.Token), operation);
		}
		catch
		{
			wire.Dispose();
			throw;
		}
	}

	private static VelleTix.utils.CloudSync RequireCloud()
	{
		var cloud = VelleTix.utils.CloudSync.Current;
		if (cloud?.CanUseAccountTransfer != true)
			throw new InvalidOperationException("请在两台电脑登录同一个小羊账号后重试。");
		return cloud;
	}

	/// <summary>
	/// The result cancels when either the session's transfer lifetime or the caller's token is
	/// cancelled.
	/// </summary>
	private static CancellationTokenSource StartOperation(
		VelleTix.utils.CloudSync cloud, VelleTix.utils.CloudSession login, CancellationToken token) =>
		CancellationTokenSource.CreateLinkedTokenSource(
			cloud.AccountTransferLifetime(login), token);

	private static async Task<JObject> Request(VelleTix.utils.CloudSync cloud,
		VelleTix.utils.CloudSession login, HttpMethod method, string path,
		object body, CancellationToken token)
	{
		try
		{
			return await cloud.AccountTransferRequest(method, path, login, body, token);
		}
		catch (VelleTix.utils.CloudApiException e) when (e.Status is 404 or 405 or 501 && path == Receivers)
		{
			throw new IOException("跨网配对服务暂未启用，可以先使用局域网互传。", e);
		}
		catch (VelleTix.utils.CloudApiException e) when (e.Status is 404 or 410)
		{
			throw new IOException("接收设备已离开，请重新查找。", e);
		}
		catch (HttpRequestException e)
		{
			throw new IOException("暂时无法连接跨网配对服务，请检查网络。", e);
		}
	}

	/// <summary>
	/// A best-effort delete with its own 2-second timeout, so it still runs when the operation
	/// token is already cancelled. The listed exceptions are swallowed so that cleanup never
	/// replaces the original result or error.
	/// </summary>
	private static async Task CloseRegistrationAsync(VelleTix.utils.CloudSync cloud,
		VelleTix.utils.CloudSession login, string path)
	{
		using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
		try
		{
			await cloud.AccountTransferRequest(HttpMethod.Delete, path, login, null,
				timeout.Token);
		}
		catch (Exception e) when (e is OperationCanceledException or HttpRequestException or
			VelleTix.utils.CloudApiException or InvalidOperationException or IOException or JsonException)
		{
		}
	}

	private static string ReceiverPath(string id)
	{
		if (!ValidReceiverId(id)) throw new InvalidDataException("接收设备标识格式不正确。");
		return Receivers + "/" + id;
	}

	/// <summary>
	/// Accepts 1 to 64 ASCII letters, digits, '-' or '_'. For example, "a/b" is rejected, so an id
	/// can never add path segments or query text.
	/// </summary>
	private static bool ValidReceiverId(string id)
	{
		if (string.IsNullOrEmpty(id) || id.Length > 64) return false;
		foreach (var c in id)
		{
			var safe = c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or
				(>= '0' and <= '9') or '-' or '_';
			if (!safe) return false;
		}
		return true;
	}

	/// <summary>
	/// Wraps the encrypted connection and owns the operation source. Each read and write is linked
	/// to both the operation token and the caller's token, so ending the account session cancels
	/// transfers in progress.
	/// </summary>
	private sealed class AccountConnection : IFileTransferConnection
	{
		private readonly IFileTransferConnection inner;
		private readonly CancellationTokenSource lifetime;
		/// <summary>
		/// This is captured at construction because reading lifetime.Token after the source is
		/// disposed would throw ObjectDisposedException.
		/// </summary>
		private readonly CancellationToken operationToken;
		private int disposed;

		internal AccountConnection(IFileTransferConnection inner, CancellationTokenSource lifetime)
		{
			this.inner = inner;
			this.lifetime = lifetime;
			this.operationToken = lifetime.Token;
		}

		public async Task<byte[]> ReadAsync(CancellationToken token)
		{
			using var combined = CancellationTokenSource.CreateLinkedTokenSource(
				operationToken, token);
			return await inner.ReadAsync(combined.Token).ConfigureAwait(false);
		}

		public async Task WriteAsync(byte[] data, CancellationToken token)
		{
			using var combined = CancellationTokenSource.CreateLinkedTokenSource(
				operationToken, token);
			await inner.WriteAsync(data, combined.Token).ConfigureAwait(false);
		}

		public void Dispose()
		{
			// Only the first call disposes anything, even when several calls race.
			if (Interlocked.Exchange(ref disposed, 1) != 0) return;
			inner.Dispose();
			lifetime.Dispose();
		}
	}
}
