/*
 * Keeps one running desktop instance per machine and per profile by holding named mutexes, and
 * lets a later launch either bring the running owner forward or ask it to exit and hand over.
 * DesktopInstance walks the names from InstanceNames and takes one InstanceLease per name. The
 * first lease that is not primary ends the constructor and releases every lease already held. Each
 * lease serializes startup through a "-launch" mutex, claims the main mutex, and listens on named
 * "-show" and "-replace" events whose handlers run on the UI dispatcher. Both a newer manual
 * launch and the install path use the replacement handshake over "-replace-permission" and
 * "-replace-refused".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using VelleTix.utils;

namespace VelleTix.Windows.Runtime
{
	internal sealed class DesktopInstance : IDisposable
	{
		internal const string StartupArgument = "--startup";
		internal const string PrepareInstallArgument = "--prepare-install";
		internal const string SaveBeforeSwitchMessage = "旧版小羊便签尚未确认保存并退出。请在旧版完成输入、处理保存提示，从托盘退出后再打开新版。";
		/// <summary>
		/// The Global\ prefix puts this mutex in the machine-wide kernel namespace, so all sessions
		/// see it; names from ProfileName use Local\ and are per session.
		/// </summary>
		internal const string MachineInstanceName = @"Global\VelleTixWpf-Desktop";
		internal static string DefaultProfile => Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelleTix");
		/// <summary>
		/// Bounds each wait in the replacement handshake and each wait for the old process to exit.
		/// </summary>
		private static readonly TimeSpan ReplacementTimeout = TimeSpan.FromSeconds(2);
		internal bool IsPrimary { get; }
		internal string StartupMessage { get; }
		internal event Action ActivateRequested;
		/// <summary>
		/// The handler receives a check that reports whether the requester still grants permission;
		/// it returns true only if the owner agreed to exit.
		/// </summary>
		internal event Func<Func<bool>, bool> ReplaceRequested;

		/// <summary>
		/// Owns the named objects for one instance name; when the launch claim is busy or another
		/// process keeps the main mutex, the lease stays non-primary.
		/// </summary>
		private sealed class InstanceLease : IDisposable
		{
			private readonly Mutex mutex;
			private readonly EventWaitHandle activation;
			private readonly EventWaitHandle replacement;
			private readonly RegisteredWaitHandle activationListener;
			private readonly RegisteredWaitHandle replacementListener;
			/// <summary>
			/// Set once the owner has agreed to a replacement, so later "-replace" signals are
			/// ignored.
			/// </summary>
			private bool replacementAccepted;

			internal bool IsPrimary { get; }
			internal string StartupMessage { get; }

			internal InstanceLease(string name, Dispatcher dispatcher, bool manualLaunch, Action activate,
				Func<Func<bool>, bool> replace)
			{
				// CloseForInstall takes the same "-launch" mutex, so a starting instance and an
				// install preparation cannot claim the same name at once.
				using (var claim = new Mutex(false, name + "-launch"))
				{
					// The claim is busy; the lease stays non-primary and holds no handles.
					if (!TryOwn(claim, TimeSpan.Zero)) return;
					try
					{
						// Opened before the main mutex so that a non-primary launch can still
						// signal the owner to show itself.
						activation = new EventWaitHandle(false, EventResetMode.AutoReset, name + "-show");
						mutex = new Mutex(false, name);
						IsPrimary = TryOwn(mutex, TimeSpan.Zero);
						if (!IsPrimary)
						{
							// A launch that is not manual just yields to the running owner; only a
							// manual launch tries to take over.
							if (!manualLaunch) return;
							IsPrimary = RequestReplacement(name, mutex, activation, out string message);
							StartupMessage = message;
							if (!IsPrimary) return;
						}
						// Only a primary creates "-replace" and its listeners; other processes
						// check for this event before attempting cooperative replacement.
						replacement = new EventWaitHandle(false, EventResetMode.AutoReset, name + "-replace");
						activationListener = Listen(activation, dispatcher, activate);
						replacementListener = Listen(replacement, dispatcher, () => AcceptReplacement(name, replace));
					}
					catch
					{
						// Frees whatever was created before rethrowing; the finally still releases
						// the launch claim.
						Dispose();
						throw;
					}
					finally
					{
						claim.ReleaseMutex();
					}
				}
			}

			/// <summary>
			/// Runs on the dispatcher when "-replace" fires. The two side events are opened, never
			/// created, so a signal with no live requester does nothing. On refusal
			/// "-replace-refused" is set, which wakes the requester's WaitAny at once instead of
			/// letting it time out.
			/// </summary>
			private void AcceptReplacement(string name, Func<Func<bool>, bool> replace)
			{
				if (replacementAccepted) return;
				if (!EventWaitHandle.TryOpenExisting(name + "-replace-permission", out var permission)) return;
				using (permission)
				{
					if (!EventWaitHandle.TryOpenExisting(name + "-replace-refused", out var rejection)) return;
					using (rejection)
					{
						// permission.WaitOne(0) succeeds only while the requester's auto-reset
						// event is still set, and it consumes it; a requester that timed out and
						// took the event back makes this check fail.
						replacementAccepted = replace(() => permission.WaitOne(0));
						if (!replacementAccepted) rejection.Set();
					}
				}
			}

			public void Dispose()
			{
				// Listeners are unregistered before their events are disposed.
				replacementListener?.Unregister(null);
				activationListener?.Unregister(null);
				replacement?.Dispose();
				activation?.Dispose();
				if (IsPrimary) mutex.ReleaseMutex();
				mutex?.Dispose();
			}
		}

		internal DesktopInstance(Dispatcher dispatcher, bool manualLaunch)
			: this(dispatcher, manualLaunch, MachineInstanceName, DefaultProfile)
		{
		}

		private readonly List<InstanceLease> leases = new List<InstanceLease>();

		/// <summary>
		/// Leases are taken in InstanceNames order: the machine-wide name, then the profile names.
		/// When a lease is not primary, its message is kept and every lease taken so far is
		/// released, so a failed start holds no names. An UnauthorizedAccessException becomes a
		/// message only for manual launches.
		/// </summary>
		internal DesktopInstance(Dispatcher dispatcher, bool manualLaunch, string machineName, string legacyDefaultRoot)
		{
			try
			{
				foreach (var name in InstanceNames(machineName, legacyDefaultRoot))
				{
					var lease = new InstanceLease(name, dispatcher, manualLaunch, () => ActivateRequested?.Invoke(),
						confirm => name == machineName && ReplaceRequested?.Invoke(confirm) == true);
					leases.Add(lease);
					if (!lease.IsPrimary)
					{
						StartupMessage = lease.StartupMessage;
						Dispose();
						return;
					}
				}
				IsPrimary = true;
			}
			catch (UnauthorizedAccessException)
			{
				Dispose();
				if (manualLaunch) StartupMessage = "另一会话中的小羊便签仍在运行，请先保存并退出后再试。";
			}
			catch
			{
				Dispose();
				throw;
			}
		}

		/// <summary>
		/// Yields two names when Storage.Root hashes to the same name as the default profile,
		/// otherwise three.
		/// </summary>
		private static IEnumerable<string> InstanceNames(string machineName, string legacyDefaultRoot)
		{
			yield return machineName;
			var standard = ProfileName(legacyDefaultRoot);
			yield return standard;
			// 同一用户配置下，开发、发布等自定义位置必须共享实例身份。
			var current = ProfileName(Storage.Root);
			if (current != standard) yield return current;
		}

		/// <summary>
		/// Normalizes root to a full path and trims trailing backslashes before an ordinal
		/// case-insensitive comparison, so "C:\X\" and "c:\x" match.
		/// </summary>
		internal static bool UsesLegacyProfile(string root) =>
			string.Equals(Path.GetFullPath(root).TrimEnd('\\'), DefaultProfile,
				StringComparison.OrdinalIgnoreCase);

		/// <summary>
		/// Full path, trailing backslashes trimmed, upper-cased, then a SHA-256 of its UTF-8 bytes
		/// written as 64 hex digits without dashes; paths differing only in case or a trailing
		/// backslash share one name.
		/// </summary>
		private static string ProfileName(string root)
		{
			var path = Path.GetFullPath(root).TrimEnd('\\').ToUpperInvariant();
			using (var sha = SHA256.Create())
			{
				var hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(path)))
					.Replace("-", "");
				return @"Local\VelleTixWpf-" + hash;
			}
		}

		internal static bool TryCloseForInstall(string targetExecutable) =>
			TryCloseForInstall(targetExecutable, MachineInstanceName, DefaultProfile);

		/// <summary>
		/// Returns true when nothing needs closing or each instance name was closed, and false on
		/// any refusal or handled exception.
		/// </summary>
		internal static bool TryCloseForInstall(string targetExecutable, string machineName,
			string legacyDefaultRoot)
		{
			try
			{
				if (!NotesProcess.IsPackagedExecutable(targetExecutable)) return false;
				var target = Path.GetFullPath(targetExecutable);
				// A target file that does not exist is treated as nothing to close.
				if (!File.Exists(target)) return true;
				if (NotesProcess.GetExecutableVersion(target, NotesProcess.CurrentAssembly) == null) return false;
				// 任一实例令启动器等待超时都会放弃整次更新；保留至少一侧仍在运行的配置。
				foreach (var name in InstanceNames(machineName, legacyDefaultRoot))
					if (!CloseForInstall(name, target)) return false;
				return true;
			}
			catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException ||
				ex is Win32Exception || ex is IOException || ex is BadImageFormatException ||
				ex is UnauthorizedAccessException || ex is WaitHandleCannotBeOpenedException)
			{
				Program.LogError(ex);
				return false;
			}
		}

		/// <summary>
		/// Holds the launch claim so no instance starts meanwhile. A free or abandoned main mutex
		/// means no owner. Otherwise the owner process must report a readable version, run from
		/// target and expose "-replace". After the handshake this side owns the mutex, waits up to
		/// ReplacementTimeout for the old process to exit, then releases it.
		/// </summary>
		private static bool CloseForInstall(string name, string target)
		{
			using (var launch = new Mutex(false, name + "-launch"))
			{
				if (!TryOwn(launch, TimeSpan.Zero)) return false;
				try
				{
					if (!Mutex.TryOpenExisting(name, out var owner)) return true;
					using (owner)
					{
						var ownerId = MutexOwner.FindProcessId(owner);
						if (TryOwn(owner, TimeSpan.Zero))
						{
							owner.ReleaseMutex();
							return true;
						}
						// A zero owner id refuses the close.
						if (ownerId == 0) return false;
						using (var process = Process.GetProcessById(ownerId))
						{
							if (NotesProcess.GetVersion(process, NotesProcess.CurrentAssembly,
								    out string processPath) == null ||
								!string.Equals(Path.GetFullPath(processPath), target,
									StringComparison.OrdinalIgnoreCase) ||
								!EventWaitHandle.TryOpenExisting(name + "-replace", out var signal))
								return false;
							using (signal)
								if (!TryReplaceCooperatively(name, owner, signal)) return false;
							try
							{
								return process.WaitForExit((int)ReplacementTimeout.TotalMilliseconds);
							}
							finally
							{
								owner.ReleaseMutex();
							}
						}
					}
				}
				finally
				{
					launch.ReleaseMutex();
				}
			}
		}

		/// <summary>
		/// A repeating (executeOnlyOnce false), untimed (-1) wait; each signal queues the action on
		/// the UI dispatcher.
		/// </summary>
		private static RegisteredWaitHandle Listen(EventWaitHandle signal, Dispatcher dispatcher, Action action) =>
			ThreadPool.RegisterWaitForSingleObject(signal, (state, timedOut) =>
				dispatcher.BeginInvoke(action), null, -1, false);

		/// <summary>
		/// An abandoned mutex counts as owned because WaitOne acquires it before throwing.
		/// </summary>
		private static bool TryOwn(Mutex target, TimeSpan timeout)
		{
			try
			{
				return target.WaitOne(timeout);
			}
			catch (AbandonedMutexException)
			{
				return true; // 原持有者已经退出，当前实例正式接管。
			}
		}

		/// <summary>
		/// Decides how a manual launch meets a running owner: a newer owner is told to show itself
		/// and this launch stays secondary unless the mutex happens to be free; otherwise it asks
		/// the owner to exit and waits for the process. message remains the save-before-switch text
		/// unless ownership is won.
		/// </summary>
		private static bool RequestReplacement(string name, Mutex owner, EventWaitHandle activation, out string message)
		{
			message = SaveBeforeSwitchMessage;
			var ownerProcessId = MutexOwner.FindProcessId(owner);
			if (TryOwn(owner, TimeSpan.Zero))
			{
				message = null;
				return true;
			}
			if (ownerProcessId == 0) return false;
			try
			{
				var currentPath = Environment.ProcessPath;
				using (var process = Process.GetProcessById(ownerProcessId))
				{
					var ownerVersion = NotesProcess.GetVersion(process, NotesProcess.CurrentAssembly,
						out string ownerPath);
					if (ownerVersion != null)
					{
						EventWaitHandle.TryOpenExisting(name + "-replace", out var replacement);
						try
						{
							// 文件版本才是可安装载荷；相同程序集或不可读路径只是保守的版本退回。
							var comparison = ownerVersion.CompareTo(NotesProcess.CurrentVersion);
							if (comparison == 0)
							{
								comparison = NotesProcess.FileVersionOf(ownerPath).CompareTo(NotesProcess.FileVersionOf(currentPath));
							}
							// At equal versions with no "-replace" event, this is false, the
							// cooperative step is skipped too, and only the final TryOwn decides.
							if (comparison > 0 || comparison == 0 &&
								replacement != null && !ShouldReplaceSameVersion(currentPath, ownerPath))
							{
								activation.Set();
								message = null;
								return TryOwn(owner, TimeSpan.Zero);
							}
							if (replacement != null && TryReplaceCooperatively(name, owner, replacement))
							{
								var exited = false;
								try
								{
									exited = process.WaitForExit((int)ReplacementTimeout.TotalMilliseconds);
									if (!exited) return false;
									message = null;
									return true;
								}
								finally
								{
									// The mutex won by the handshake is given back when the old
									// process did not exit in time.
									if (!exited) owner.ReleaseMutex();
								}
							}
						}
						finally
						{
							replacement?.Dispose();
						}
					}
				}
			}
			catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException ||
				ex is Win32Exception || ex is IOException || ex is BadImageFormatException ||
				ex is UnauthorizedAccessException)
			{
				Program.LogError(ex);
			}
			if (!TryOwn(owner, TimeSpan.Zero)) return false;
			message = null;
			return true;
		}

		/// <summary>
		/// Replaces only when this is a packaged executable at a different full path, compared
		/// ignoring case.
		/// </summary>
		internal static bool ShouldReplaceSameVersion(string executablePath, string ownerPath) =>
			NotesProcess.IsPackagedExecutable(executablePath) &&
			!string.Equals(Path.GetFullPath(executablePath), Path.GetFullPath(ownerPath),
				StringComparison.OrdinalIgnoreCase);

		/// <summary>
		/// The permission event is created already set; if it existed, another request is in
		/// progress and this one gives up. After signalling "-replace" it waits for the owner mutex
		/// or for "-replace-refused". On timeout, taking the permission back proves the owner never
		/// consumed it, so the request fails; otherwise the owner agreed and the mutex is awaited
		/// again.
		/// </summary>
		private static bool TryReplaceCooperatively(string name, Mutex owner, EventWaitHandle signal)
		{
			var permission = new EventWaitHandle(true, EventResetMode.AutoReset,
				name + "-replace-permission", out bool ownsPermission);
			try
			{
				using (var rejection = new EventWaitHandle(false, EventResetMode.AutoReset,
					name + "-replace-refused"))
				{
					if (!ownsPermission) return false;
					signal.Set();
					int result;
					try
					{
						result = WaitHandle.WaitAny(new WaitHandle[] { owner, rejection }, ReplacementTimeout);
					}
					catch (AbandonedMutexException ex) when (ex.MutexIndex == 0)
					{
						return true;
					}
					if (result == 0) return true;
					// 258 is WaitHandle.WaitTimeout, the value WaitAny returns when nothing was
					// signalled in time.
					return result == 258 && !permission.WaitOne(0) && TryOwn(owner, ReplacementTimeout);
				}
			}
			finally
			{
				permission?.Dispose();
			}
		}

		/// <summary>
		/// Leases are released in reverse order, so the machine-wide one is released last.
		/// </summary>
		public void Dispose()
		{
			for (int i = leases.Count - 1; i >= 0; i--) leases[i].Dispose();
			leases.Clear();
		}
	}
}
