/*
 * Keeps this device waiting for incoming files over both the LAN receiver and same-account cloud
 * pairing, and passes the first offer to the present callback. UpdateListening is the single gate:
 * it starts one ListenAsync run when every condition holds and cancels the current run otherwise.
 * Each run races WaitForLanAsync against WaitForAccountAsync, reads the offer from the winner,
 * cancels and disposes the loser, and on exit clears listening and calls UpdateListening again, so
 * listening restarts by itself. Changed reports changes to readiness, settings and diagnostics.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace VelleTix;

internal sealed class FileTransferReception : IDisposable
{
	private readonly VelleTix.utils.CloudSync cloud;
	private readonly Func<IFileTransferConnection, IncomingTransfer, CancellationToken, Task> present;
	private CancellationTokenSource listening;
	/// <summary>
	/// This holds the lifetime token last seen, which lets AccountChanged ignore notifications that
	/// leave the session unchanged.
	/// </summary>
	private CancellationToken observedSession;
	private bool started;
	private bool suspended;
	private bool disposed;
	private bool backgroundEnabled;
	private bool toolActive;
	private bool receivingFile;
	private string lastDirectFailure;

	internal bool Enabled { get; private set; } = true;
	internal bool IsSignedIn => !disposed && (cloud?.CanUseAccountTransfer ?? false);
	internal CancellationToken TransferLifetime =>
		IsSignedIn ? cloud.AccountTransferLifetime(cloud.Session) : new CancellationToken(true);
	internal bool CanWaitForFiles => backgroundEnabled || toolActive;
	internal bool LanReady { get; private set; }
	internal bool AccountReady { get; private set; }
	internal string LastDirectDiagnostic =>
		IsSignedIn && CanWaitForFiles ? lastDirectFailure : null;
	internal event Action Changed;

	internal FileTransferReception(VelleTix.utils.CloudSync cloud,
		Func<IFileTransferConnection, IncomingTransfer, CancellationToken, Task> present)
	{
		this.cloud = cloud;
		this.present = present;
		observedSession = TransferLifetime;
		if (cloud != null) cloud.Changed += AccountChanged;
	}

	internal void Start()
	{
		started = true;
		UpdateListening();
	}

	internal void SetEnabled(bool enabled)
	{
		if (Enabled == enabled || disposed) return;
		Enabled = enabled;
		if (!enabled) lastDirectFailure = null;
		UpdateListening();
		Changed?.Invoke();
	}

	internal void SetSuspended(bool value)
	{
		if (suspended == value || disposed) return;
		suspended = value;
		UpdateListening();
	}

	internal void SetBackgroundEnabled(bool enabled)
	{
		if (backgroundEnabled == enabled || disposed) return;
		backgroundEnabled = enabled;
		UpdateListening();
		Changed?.Invoke();
	}

	internal void SetToolActive(bool active)
	{
		if (toolActive == active || disposed) return;
		toolActive = active;
		UpdateListening();
		Changed?.Invoke();
	}

	private void UpdateListening()
	{
		if (!started || !IsSignedIn || !Enabled || suspended ||
			(!CanWaitForFiles && !receivingFile))
		{
			listening?.Cancel();
			return;
		}
		if (listening != null) return;
		listening = CancellationTokenSource.CreateLinkedTokenSource(TransferLifetime);
		// The task is discarded on purpose; ListenAsync catches its own errors and re-enters
		// UpdateListening when it ends.
		_ = ListenAsync(listening);
	}

	private async Task ListenAsync(CancellationTokenSource current)
	{
		try
		{
			// Separate sources let the losing wait be cancelled without touching the winning
			// connection.
			using var lanStop = CancellationTokenSource.CreateLinkedTokenSource(current.Token);
			using var accountStop = CancellationTokenSource.CreateLinkedTokenSource(current.Token);
			var lan = WaitForLanAsync(lanStop.Token);
			var account = WaitForAccountAsync(accountStop.Token);
			var winner = await Task.WhenAny(lan, account);
			try
			{
				// A faulted winner rethrows here; the finally still closes the other wait, and the
				// outer catch swallows the error.
				using var accepted = await winner;
				var incoming = await FileTransferProtocol.ReadOfferAsync(
					accepted, current.Token, 30);
				current.Token.ThrowIfCancellationRequested();
				if (winner == lan) accountStop.Cancel();
				else lanStop.Cancel();
				// This is set before present runs, so UpdateListening calls made during the
				// transfer keep this run rather than cancelling it.
				receivingFile = true;
				UpdateDirectDiagnostic(null);
				await present(accepted, incoming, current.Token);
			}
			finally
			{
				if (winner != lan)
				{
					lanStop.Cancel();
					await CloseUnselectedAsync(lan);
				}
				if (winner != account)
				{
					accountStop.Cancel();
					await CloseUnselectedAsync(account);
				}
			}
		}
		catch (OperationCanceledException) when (current.IsCancellationRequested) { }
		catch (Exception e) when (e is not OutOfMemoryException) { }
		finally
		{
			receivingFile = false;
			// This is cleared before calling UpdateListening so that a fresh run can start if the
			// conditions still hold.
			listening = null;
			current.Dispose();
			UpdateListening();
		}
	}

	private async Task<IFileTransferConnection> WaitForLanAsync(CancellationToken token)
	{
		// On errors, the retry delay grows 2, 4, 8 … up to 60 seconds. TimeoutException retries
		// without delay, and a successful start resets the delay. LanReady is true only while
		// accepting.
		var delay = 2;
		while (true)
		{
			try
			{
				using var receiver = await Task.Run(() => LanTransferReceiver.Start(), token);
				token.ThrowIfCancellationRequested();
				delay = 2;
				SetLanReady(true);
				return await receiver.AcceptAsync(token);
			}
			catch (TimeoutException) when (!token.IsCancellationRequested)
			{
				continue;
			}
			catch (Exception e) when (!token.IsCancellationRequested && e is not OutOfMemoryException)
			{
			}
			finally { SetLanReady(false); }
			await Task.Delay(TimeSpan.FromSeconds(delay), token);
			delay = Math.Min(delay * 2, 60);
		}
	}

	private async Task<IFileTransferConnection> WaitForAccountAsync(CancellationToken token)
	{
		// The retry delay grows 5, 10, 20 … up to 120 seconds. A direct-connection timeout records
		// its diagnostic only if the session has not changed since the attempt began.
		var delay = 5;
		while (true)
		{
			token.ThrowIfCancellationRequested();
			var sessionId = cloud.Session?.SessionId;
			try
			{
				return await FileTransferAccount.AcceptAsync(null, token,
					() => { if (!token.IsCancellationRequested) SetAccountReady(true); });
			}
			catch (FileTransferDirectTimeoutException e) when (!token.IsCancellationRequested)
			{
				if (IsSignedIn && cloud.Session?.SessionId == sessionId)
					UpdateDirectDiagnostic(e.Diagnostic);
				delay = 5;
				continue;
			}
			catch (TimeoutException) when (!token.IsCancellationRequested && AccountReady)
			{
				delay = 5;
				continue;
			}
			catch (Exception e) when (!token.IsCancellationRequested && e is not OutOfMemoryException)
			{
			}
			finally { SetAccountReady(false); }
			await Task.Delay(TimeSpan.FromSeconds(delay), token);
			delay = Math.Min(delay * 2, 120);
		}
	}

	/// <summary>
	/// Waits for the losing task so that a connection it still produces is disposed rather than
	/// leaked; its errors are ignored.
	/// </summary>
	private static async Task CloseUnselectedAsync(Task<IFileTransferConnection> pending)
	{
		try { (await pending).Dispose(); }
		catch (OperationCanceledException) { }
		catch (Exception e) when (e is not OutOfMemoryException) { }
	}

	private void SetLanReady(bool value)
	{
		if (LanReady == value) return;
		LanReady = value;
		Changed?.Invoke();
	}

	private void SetAccountReady(bool value)
	{
		if (AccountReady == value) return;
		AccountReady = value;
		Changed?.Invoke();
	}

	private void AccountChanged()
	{
		// The code reacts only when the lifetime token differs from the one last seen, then clears
		// the stale diagnostic and re-evaluates listening.
		var token = TransferLifetime;
		if (observedSession == token) return;
		observedSession = token;
		lastDirectFailure = null;
		UpdateListening();
		Changed?.Invoke();
	}

	private void UpdateDirectDiagnostic(string diagnostic)
	{
		if (lastDirectFailure == diagnostic) return;
		lastDirectFailure = diagnostic;
		Changed?.Invoke();
	}

	public void Dispose()
	{
		if (disposed) return;
		disposed = true;
		if (cloud != null) cloud.Changed -= AccountChanged;
		// Clearing Changed stops events from the run's finally. Because IsSignedIn is now false,
		// that finally does not start a new run.
		Changed = null;
		listening?.Cancel();
	}
}
