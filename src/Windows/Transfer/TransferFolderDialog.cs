/*
 * Lets the user pick a folder through hand-declared COM interop with the shell's common item
 * dialog, and looks up the Downloads known folder. Choose configures the dialog, seeds a start
 * folder through ApplyStartingFolder, shows it modally over the owner through ShowOnOwner, and
 * reads the chosen item back as a file-system path. COM objects and native strings obtained along
 * the way are released or freed in finally blocks. Cancellation by the user, or through the token
 * before or during display, yields null. Other failing HRESULTs are thrown.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace VelleTix.Windows.Transfer
{
    internal static partial class TransferFolderDialog
    {
        /// <summary>
        /// Choose compares Show's result with this value before ThrowExceptionForHR, so a cancel is
        /// not raised. ShowOnOwner returns it and passes it to Close, so token cancellation looks
        /// the same as a user cancel.
        /// </summary>
        private const int Cancelled = unchecked((int)0x800704C7);
        /// <summary>
        /// These option bits are OR-ed into the dialog's existing options.
        /// </summary>
        private const uint NoChangeDirectory = 0x00000008;
        private const uint PickFolders = 0x00000020;
        private const uint ForceFileSystem = 0x00000040;
        private const uint PathMustExist = 0x00000800;
        /// <summary>
        /// This format makes GetDisplayName return a full file-system path.
        /// </summary>
        private const uint FileSystemPath = 0x80058000;

        internal static string DownloadsFolder()
        {
            Guid downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");
            // A negative HRESULT yields null. The finally block frees the returned COM-allocated
            // buffer on both paths.
            int result = SHGetKnownFolderPath(ref downloads, 0, IntPtr.Zero, out IntPtr ptr);
            try { return result < 0 ? null : Marshal.PtrToStringUni(ptr); }
            finally { Marshal.FreeCoTaskMem(ptr); }
        }

        internal static string Choose(Window owner, string initialFolder,
            System.Threading.CancellationToken token, bool sending = false)
        {
            // Must be called on the owner's UI thread, since EnsureHandle in ShowOnOwner touches
            // the Window.
            if (token.IsCancellationRequested) return null;
            IFileDialog dialog = (IFileDialog)new FileOpenDialog();
            try
            {
                // The current options are read first so that OR-ing keeps the dialog's defaults.
                Marshal.ThrowExceptionForHR(dialog.GetOptions(out uint options));
                Marshal.ThrowExceptionForHR(dialog.SetOptions(options | NoChangeDirectory | PickFolders |
                    ForceFileSystem | PathMustExist));
                Marshal.ThrowExceptionForHR(dialog.SetTitle(sending ? "选择要发送的文件夹" : "选择保存位置"));
                Marshal.ThrowExceptionForHR(dialog.SetOkButtonLabel("选择此文件夹"));
                // A start folder that is empty or cannot be parsed is skipped, leaving the
                // dialog's own default.
                ApplyStartingFolder(dialog, initialFolder);
                int hr = ShowOnOwner(dialog, owner, token);
                // The token is checked again after Show, so a cancellation that lands just as the
                // user confirms discards the pick.
                if (hr == Cancelled || token.IsCancellationRequested) return null;
                Marshal.ThrowExceptionForHR(hr);
                Marshal.ThrowExceptionForHR(dialog.GetResult(out IShellItem item));
                try
                {
                    Marshal.ThrowExceptionForHR(item.GetDisplayName(FileSystemPath, out IntPtr namePtr));
                    try { return Marshal.PtrToStringUni(namePtr); }
                    finally { Marshal.FreeCoTaskMem(namePtr); }
                }
                finally { Marshal.ReleaseComObject(item); }
            }
            finally { Marshal.ReleaseComObject(dialog); }
        }

        private static int ShowOnOwner(IFileDialog dialog, Window owner,
            System.Threading.CancellationToken token)
        {
            // IFileDialog::Show 的 Win32 消息泵内联调用 token 回调，其同线程 Invoke 会当场死锁；
            // 编排器在线程池线程取消，回调只许异步投递，Close 只靠本地 showing 标志
            // （关窗后经 dialog 指针投递会把取消打到别人的窗口）。
            Dispatcher dispatcher = owner.Dispatcher;
            // The dispatcher and handle are captured up front, because the cancellation callback
            // may run on a thread-pool thread.
            IntPtr ownerHandle = new WindowInteropHelper(owner).EnsureHandle();
            bool showing = false;
            // The callback only posts work to the UI thread, and Close runs there only while
            // showing is true. If the token is already cancelled, Register runs the callback at
            // once. It posts a Close, then the next check returns Cancelled before showing is set,
            // so that queued Close does nothing.
            using (token.Register(() =>
            {
                if (dispatcher.HasShutdownStarted) return;
                dispatcher.BeginInvoke(DispatcherPriority.Send,
                    new Action(() => { if (showing) dialog.Close(Cancelled); }));
            }))
            {
                if (token.IsCancellationRequested) return Cancelled;
                showing = true;
                // The finally resets showing, so a Close that arrives after Show returns is
                // ignored. Ending the using block unregisters the callback.
                try { return dialog.Show(ownerHandle); }
                finally { showing = false; }
            }
        }

        private static void ApplyStartingFolder(IFileDialog dialog, string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            Guid iid = typeof(IShellItem).GUID;
            // A negative HRESULT or a null item leaves the default untouched. The result of
            // SetDefaultFolder is not checked.
            if (SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out IShellItem item) < 0 || item == null) return;
            try { dialog.SetDefaultFolder(item); }
            finally { Marshal.ReleaseComObject(item); }
        }

        [DllImport("shell32.dll", ExactSpelling = true)]
        private static extern int SHGetKnownFolderPath(ref Guid folderId, uint flags, IntPtr token, out IntPtr path);

        [DllImport("shell32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int SHCreateItemFromParsingName(
            string path,
            IntPtr binding,
            ref Guid iid,
            [MarshalAs(UnmanagedType.Interface)] out IShellItem item);

        [ComImport]
        [Guid("42F85136-DB7E-439C-85F1-E4075D135FC8")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileDialog
        {
            /// <summary>
            /// PreserveSig returns HRESULTs as ints instead of throwing. Methods are declared in
            /// native order up to Close, and only that prefix of the vtable is described.
            /// </summary>
            [PreserveSig] int Show(IntPtr owner);
            // Native vtable order must stay intact for the unused file-type APIs.
            [PreserveSig] int SetFileTypes(uint count, IntPtr filters);
            [PreserveSig] int SetFileTypeIndex(uint index);
            [PreserveSig] int GetFileTypeIndex(out uint index);
            [PreserveSig] int Advise(IntPtr events, out uint cookie);
            [PreserveSig] int Unadvise(uint cookie);
            [PreserveSig] int SetOptions(uint options);
            [PreserveSig] int GetOptions(out uint options);
            [PreserveSig] int SetDefaultFolder(IShellItem folder);
            [PreserveSig] int SetFolder(IShellItem folder);
            [PreserveSig] int GetFolder(out IShellItem folder);
            [PreserveSig] int GetCurrentSelection(out IShellItem item);
            [PreserveSig] int SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
            [PreserveSig] int GetFileName(out IntPtr name);
            [PreserveSig] int SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
            // Native vtable order: OkButtonLabel before FileNameLabel.
            [PreserveSig] int SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
            [PreserveSig] int SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
            [PreserveSig] int GetResult(out IShellItem item);
            [PreserveSig] int AddPlace(IShellItem item, uint placement);
            [PreserveSig] int SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
            [PreserveSig] int Close(int result);
        }

        [ComImport]
        [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            /// <summary>
            /// Only the first three methods are declared. GetDisplayName is the one called; the two
            /// before it keep its vtable slot.
            /// </summary>
            [PreserveSig] int BindToHandler(IntPtr binding, ref Guid handler, ref Guid iid, out IntPtr result);
            [PreserveSig] int GetParent(out IShellItem parent);
            [PreserveSig] int GetDisplayName(uint format, out IntPtr name);
        }

        /// <summary>
        /// The shell's common item dialog (CLSID_FileOpenDialog).
        /// </summary>
        [ComImport]
        [Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
        private class FileOpenDialog { }
    }
}
