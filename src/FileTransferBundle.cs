/*
 * Packages local files and folders into a validated manifest, offers it over an
 * IFileTransferConnection and streams the file contents; on the other side it parses that offer
 * and saves the received tree. On the sending side, Create walks the selection into parent-first
 * entries. SendAsync then writes an 8-byte header and the manifest in 32 KiB chunks, waits for
 * accept or refuse, and sends each file followed by its SHA-256 hash. On the receiving side,
 * ReadOfferAsync and ParseOffer rebuild the bundle, and ReceiveAsync writes everything into a
 * staging folder under the chosen directory before Publish moves it into place. Both sides stay in
 * lockstep through one-byte decisions that the sender blocks on after each 1 MiB batch, each file
 * end and each hash.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VelleTix
{
    /// <summary>
    /// Instances come either from Create (outgoing, entries carry local Source paths) or from
    /// ParseOffer (incoming, Source is null), and the private constructor validates both the same
    /// way.
    /// </summary>
    internal sealed class FileTransferBundle
    {
        /// <summary>
        /// These limits are shared by both sides: the constructor and AddSelection enforce entry
        /// count, segment depth and relative path length, while ReadOfferAsync and EncodeOffer cap
        /// the encoded manifest at 4 MiB.
        /// </summary>
        private const int MaxEntries = 10_000;
        private const int MaxDepth = 64;
        private const int MaxRelativePath = 4_096;
        private const int MaxManifestBytes = 4 * 1024 * 1024;
        /// <summary>
        /// ChunkBytes divides BatchBytes exactly (32 chunks per batch), so batch boundaries always
        /// fall on chunk boundaries; the % BatchBytes == 0 and batch == BatchBytes tests depend on
        /// this.
        /// </summary>
        private const int ChunkBytes = 32 * 1024;
        private const int BatchBytes = 1024 * 1024;
        /// <summary>
        /// The header is these four bytes followed by the manifest length as a 4-byte BitConverter
        /// int, 8 bytes in total.
        /// </summary>
        private static readonly byte[] HeaderMagic = { (byte)'K', (byte)'N', (byte)'B', 1 };
        /// <summary>
        /// These are the one-byte decisions read by ReadDecisionAsync: 1 continues and 0 stops, and
        /// any other value is rejected as invalid.
        /// </summary>
        private static readonly byte[] Accept = { 1 };
        private static readonly byte[] Refuse = { 0 };
        /// <summary>
        /// This is strict UTF-8 without a byte-order mark, so invalid bytes throw
        /// DecoderFallbackException while parsing, which ParseOffer turns into
        /// InvalidDataException.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Both path separators are included so that a single segment can never reach outside its
        /// parent folder.
        /// </summary>
        private static readonly char[] UnsafeNameChars = { '"', '<', '>', '|', ':', '*', '?', '\\', '/' };
        /// <summary>
        /// This is true only for bundles built by Create; SendAsync refuses parsed offers, whose
        /// entries have no Source.
        /// </summary>
        private readonly bool outgoing;

        internal string Sender { get; }
        internal string Name
        {
            // With several roots it shows the first root's name followed by the number of roots.
            get { return Roots.Count == 1 ? Roots[0] : Roots[0] + " 等 " + Roots.Count + " 项"; }
        }
        internal long Length { get; }
        internal int FileCount { get; }
        /// <summary>
        /// Every entry that is not a file is a directory, so this is derived rather than counted.
        /// </summary>
        internal int FolderCount { get { return Entries.Count - FileCount; } }
        internal bool IsSingleFile { get { return Entries.Count == 1 && FileCount == 1; } }
        internal IReadOnlyList<string> Roots { get; }
        internal IReadOnlyList<Entry> Entries { get; }

        /// <summary>
        /// Validates every entry in list order, so entries must be parent-first, as AddSelection
        /// produces them; ParseOffer relies on this to reject malformed remote manifests.
        /// </summary>
        private FileTransferBundle(string sender, List<Entry> entries, bool outgoing)
        {
            if (string.IsNullOrWhiteSpace(sender) || sender.Length > 100 || sender.Any(char.IsControl) ||
                entries.Count < 1 || entries.Count > MaxEntries)
            {
                throw new InvalidDataException("文件清单无效。");
            }
            this.outgoing = outgoing;
            Sender = sender;
            Entries = new ReadOnlyCollection<Entry>(entries);
            var paths = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            var roots = new List<string>();
            foreach (Entry entry in entries)
            {
                string[] parts = entry.Path.Split('/');
                // Length > long.MaxValue - Length is the overflow-safe way of checking that the
                // running total plus this entry still fits in a long, and directories must declare
                // zero bytes.
                if (entry.Path.Length > MaxRelativePath || parts.Length > MaxDepth || parts.Any(part => !ValidSegment(part)) ||
                    entry.Length < 0 || entry.Length > long.MaxValue - Length || entry.IsDirectory && entry.Length != 0)
                {
                    throw new InvalidDataException("文件清单包含无效名称或大小。");
                }
                // Paths are compared ignoring case, so "A.txt" and "a.txt" count as duplicates;
                // two selections with the same name from different folders also fail here.
                if (paths.ContainsKey(entry.Path))
                {
                    throw new InvalidDataException("选中的项目存在同名文件或文件夹，请分开发送。");
                }
                // A path with no slash is a top-level item, and these become Roots in manifest
                // order.
                int slash = entry.Path.LastIndexOf('/');
                if (slash < 0)
                {
                    roots.Add(entry.Path);
                }
                else
                {
                    Entry parent;
                    // The parent must already have been seen, so a child listed before its folder
                    // is rejected; the ordinal comparison also rejects a parent that only matches
                    // when case is ignored, e.g. "docs/x" under an entry "Docs".
                    if (!paths.TryGetValue(entry.Path.Substring(0, slash), out parent) ||
                        !parent.IsDirectory || !string.Equals(parent.Path, entry.Path.Substring(0, slash), StringComparison.Ordinal))
                    {
                        throw new InvalidDataException("文件清单中的目录结构无效。");
                    }
                }
                paths.Add(entry.Path, entry);
                // Length and FileCount are get-only properties that are accumulated here in the
                // constructor.
                Length += entry.Length;
                if (!entry.IsDirectory) FileCount++;
            }
            Roots = new ReadOnlyCollection<string>(roots);
        }

        /// <summary>
        /// Every path must be non-blank, name a file or folder with a valid name, and have a parent
        /// folder; a drive root has none and is refused.
        /// </summary>
        internal static FileTransferBundle Create(IEnumerable<string> paths, CancellationToken token = default(CancellationToken))
        {
            if (paths == null) throw new ArgumentNullException("paths");
            var entries = new List<Entry>();
            foreach (string raw in paths)
            {
                token.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(raw)) throw new IOException("请选择要发送的文件或文件夹。");
                // Trailing separators are trimmed so that a folder given as "C:\data\" still
                // yields the name "data".
                string full = Path.GetFullPath(raw).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string name = Path.GetFileName(full);
                string parent = Path.GetDirectoryName(full);
                if (string.IsNullOrEmpty(parent) || !ValidSegment(name)) throw new IOException("请选择磁盘中的文件或文件夹。");
                // Only the ancestors are checked here; the selected item itself is checked for
                // being a reparse point inside AddSelection.
                CheckDirectoryChain(parent);
                AddSelection(full, name, 1, entries, token);
            }
            if (entries.Count == 0) throw new IOException("请选择要发送的文件或文件夹。");
            // The local machine name becomes Sender, which the constructor limits to 100
            // characters with no control characters.
            return new FileTransferBundle(Environment.MachineName, entries, true);
        }

        /// <summary>
        /// Works depth-first, adding each folder before its children so that the constructor's
        /// parent-first rule holds; depth counts segments, with the top level being 1.
        /// </summary>
        private static void AddSelection(string full, string relative, int depth, List<Entry> entries, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // Limits are checked before adding, so an oversized selection fails with an
            // IOException before the constructor's own checks would run.
            if (entries.Count >= MaxEntries || depth > MaxDepth || relative.Length > MaxRelativePath)
            {
                throw new IOException("选中的目录层级或文件数量过多，请分开发送。");
            }
            FileAttributes attributes = File.GetAttributes(full);
            // Reparse points, such as links and junctions, are refused rather than followed at any
            // level of the selection.
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("选中内容包含链接或未下载的文件，请先在本机准备完整文件。");
            }
            bool directory = (attributes & FileAttributes.Directory) != 0;
            // Only outgoing entries record Source, the full local path that SendAsync reads from
            // later.
            entries.Add(new Entry(relative, directory, directory ? 0 : new FileInfo(full).Length, full));
            if (!directory) return;
            foreach (string child in Directory.EnumerateFileSystemEntries(full))
            {
                string name = Path.GetFileName(child);
                // A child name that could not be recreated on the receiving side stops the whole
                // selection rather than being skipped.
                if (!ValidSegment(name)) throw new IOException("目录中含有无法传输的文件名。");
                AddSelection(child, relative + "/" + name, depth + 1, entries, token);
            }
        }

        /// <summary>
        /// Requires the destination and all its ancestors to exist as real directories; for a
        /// single root it also refuses an existing item of that name, while several roots go into a
        /// fresh numbered folder chosen by Publish.
        /// </summary>
        internal void ValidateDestination(string directory)
        {
            string full = Path.GetFullPath(directory);
            CheckDirectoryChain(full);
            if (Roots.Count == 1 && Exists(Path.Combine(full, Roots[0])))
            {
                throw new IOException("保存位置已有同名文件或文件夹，请选择其他位置。");
            }
        }

        internal static async Task<FileTransferBundle> ReadOfferAsync(IFileTransferConnection connection, CancellationToken token, int timeoutSeconds = 30)
        {
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // One deadline, 30 seconds by default, covers the header and the whole manifest
                // together rather than each read.
                deadline.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
                try
                {
                    byte[] header = await connection.ReadAsync(deadline.Token).ConfigureAwait(false);
                    // The header must be exactly 8 bytes: the four magic bytes followed by the
                    // manifest length.
                    if (header.Length != 8 || !HeaderMagic.SequenceEqual(header.Take(4)))
                        throw new InvalidDataException("对方的文件传输版本不兼容。");
                    int length = BitConverter.ToInt32(header, 4);
                    // The length is checked before the buffer is allocated, so a peer cannot make
                    // this allocate more than 4 MiB.
                    if (length <= 0 || length > MaxManifestBytes) throw new InvalidDataException("文件清单过大。");
                    var body = new byte[length];
                    int position = 0;
                    while (position < length)
                    {
                        byte[] chunk = await connection.ReadAsync(deadline.Token).ConfigureAwait(false);
                        // Each message must be exactly the size the sender's split produces: a
                        // full 32 KiB chunk, or the remainder for the last one.
                        int expected = Math.Min(ChunkBytes, length - position);
                        if (chunk.Length != expected) throw new InvalidDataException("文件清单不完整。");
                        Buffer.BlockCopy(chunk, 0, body, position, chunk.Length);
                        position += chunk.Length;
                        // Mirrors the ConfirmAsync condition in SendAsync: for a 2.5 MiB manifest
                        // an Accept goes out after 1 MiB and after 2 MiB but not at the end, where
                        // the sender instead waits for the accept or refuse decision written by
                        // ReceiveAsync.
                        if (position < length && position % BatchBytes == 0)
                            await connection.WriteAsync(Accept, deadline.Token).ConfigureAwait(false);
                    }
                    return ParseOffer(body);
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    // Only a cancellation caused by the deadline becomes a TimeoutException;
                    // cancellation of the caller's token propagates unchanged.
                    throw new TimeoutException("等待对方发送文件清单超时。");
                }
            }
        }

        internal static async Task<bool> SendAsync(IFileTransferConnection connection, FileTransferBundle bundle,
            IProgress<long> progress, CancellationToken token)
        {
            // Parsed offers have no Source paths to read from.
            if (!bundle.outgoing) throw new InvalidOperationException("请选择本机文件。");
            token.ThrowIfCancellationRequested();
            byte[] body = bundle.EncodeOffer();
            var header = new byte[8];
            Buffer.BlockCopy(HeaderMagic, 0, header, 0, HeaderMagic.Length);
            // The body length goes into bytes 4 to 7 of the header, where ReadOfferAsync reads it.
            Buffer.BlockCopy(BitConverter.GetBytes(body.Length), 0, header, 4, 4);
            await connection.WriteAsync(header, token).ConfigureAwait(false);
            for (int position = 0; position < body.Length; position += ChunkBytes)
            {
                int count = Math.Min(ChunkBytes, body.Length - position);
                var chunk = new byte[count];
                Buffer.BlockCopy(body, position, chunk, 0, count);
                await connection.WriteAsync(chunk, token).ConfigureAwait(false);
                int offered = position + count;
                // Waits after every full 1 MiB of manifest except after the last chunk, matching
                // the Accept writes in ReadOfferAsync.
                if (offered < body.Length && offered % BatchBytes == 0)
                    await ConfirmAsync(connection, token).ConfigureAwait(false);
            }
            // Waits up to 120 seconds for the receiving side to decide; a Refuse from ReceiveAsync
            // ends the transfer with false before any file data is sent.
            if (!await ReadDecisionAsync(connection, token, 120).ConfigureAwait(false)) return false;

            progress?.Report(0);
            long previous = 0;
            // Directories send nothing, because the receiver creates them from the manifest
            // without reading from the connection; previous accumulates completed file bytes so
            // that progress stays cumulative across files.
            foreach (Entry entry in bundle.Entries)
            {
                token.ThrowIfCancellationRequested();
                if (!entry.IsDirectory)
                {
                    // The source is checked again just before opening, since it may have changed
                    // or been replaced by a link after Create.
                    CheckDirectoryChain(Path.GetDirectoryName(entry.Source));
                    FileAttributes attributes = File.GetAttributes(entry.Source);
                    if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                        throw new IOException("发送前文件发生了变化，请重新选择。");
                    // FileShare.Read lets others read the file but not write to it while it is
                    // being sent.
                    using (var input = new FileStream(entry.Source, FileMode.Open, FileAccess.Read, FileShare.Read, ChunkBytes, true))
                    {
                        // The size must match the manifest exactly because the receiver expects
                        // precisely that many bytes.
                        if (input.Length != entry.Length) throw new IOException("发送前文件大小发生了变化，请重新选择。");
                        await SendFileAsync(connection, input, entry.Length, previous, progress, token).ConfigureAwait(false);
                    }
                    previous += entry.Length;
                }
            }
            // This final decision comes after all files, and on the receiving side that point is
            // reached only after Publish and FileTransferProtocol.AcknowledgeSavedAsync.
            await ConfirmAsync(connection, token).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Returns null when refused; otherwise it returns the chosen directory for a single file,
        /// the moved folder for a single root folder, or the new numbered folder for several roots.
        /// </summary>
        internal static async Task<string> ReceiveAsync(IFileTransferConnection connection, FileTransferBundle offer,
            string directory, IProgress<long> progress, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // A null or empty directory is treated as a refusal: the Refuse answers the sender's
            // decision wait and nothing is created.
            if (string.IsNullOrEmpty(directory)) { await connection.WriteAsync(Refuse, token).ConfigureAwait(false); return null; }
            string selected = Path.GetFullPath(directory);
            offer.ValidateDestination(selected);
            // Everything is written under a uniquely named staging folder inside the destination,
            // so a failed transfer leaves no partial items under their real names.
            string stage = Path.Combine(selected, ".velletix-" + Guid.NewGuid().ToString("N") + ".part");
            if (Exists(stage)) throw new IOException("无法创建临时接收目录，请重试。");
            Directory.CreateDirectory(stage);
            // Records every created item in creation order so that cleanup can undo them in
            // reverse.
            var created = new List<(string Path, bool Directory)>();
            // saved stays null until Publish succeeds, and the finally block uses it to choose
            // between rolling back every created item and, after a single root was moved out,
            // removing only the now empty staging folder; with several roots the staging folder
            // itself was renamed.
            string saved = null;
            try
            {
                // This Accept answers the 120-second decision wait in SendAsync and lets file data
                // start.
                await connection.WriteAsync(Accept, token).ConfigureAwait(false);
                progress?.Report(0);
                long previous = 0;
                foreach (Entry entry in offer.Entries)
                {
                    token.ThrowIfCancellationRequested();
                    // Manifest paths use '/', and ValidSegment has ruled out '.', '..' and
                    // separators in every segment, so the result stays inside the staging folder.
                    string destination = Path.Combine(stage, entry.Path.Replace('/', Path.DirectorySeparatorChar));
                    // Because entries are parent-first, the parent folder was already created
                    // earlier in this loop; the check also fails if it is missing or has become a
                    // link.
                    CheckDirectoryChain(Path.GetDirectoryName(destination));
                    if (entry.IsDirectory)
                    {
                        if (Exists(destination)) throw new IOException("接收文件夹中有名称冲突，请重新选择。");
                        Directory.CreateDirectory(destination);
                        created.Add((destination, true));
                        continue;
                    }
                    // CreateNew fails if the file already exists instead of overwriting it.
                    using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, ChunkBytes, true))
                    {
                        // The file is recorded right after opening so that a file left partial by
                        // a failed read is still deleted.
                        created.Add((destination, false));
                        await ReceiveFileAsync(connection, output, entry.Length, previous, progress, token).ConfigureAwait(false);
                    }
                    previous += entry.Length;
                    // Confirms the file after its hash was verified, answering the ConfirmAsync
                    // that follows the hash in SendFileAsync.
                    await connection.WriteAsync(Accept, token).ConfigureAwait(false);
                }
                token.ThrowIfCancellationRequested();
                // The destination is checked again before publishing, since an item with the same
                // name may have appeared during the transfer.
                offer.ValidateDestination(selected);
                CheckDirectoryChain(stage);
                saved = offer.Publish(stage, selected);
                await FileTransferProtocol.AcknowledgeSavedAsync(connection, token).ConfigureAwait(false);
                return saved;
            }
            finally { if (saved == null) RemoveTemporaryFiles(stage, created); else if (offer.Roots.Count == 1) RemoveTemporaryFiles(stage, Array.Empty<(string, bool)>()); }
        }

        /// <summary>
        /// Sends chunks of up to 32 KiB and waits for a decision after each 1 MiB and at the end,
        /// so at most one batch is unacknowledged; for example, 2,100,000 bytes is 64 full chunks
        /// plus 2,848 bytes, confirmed after chunk 32, chunk 64 and the short tail, then once more
        /// after the hash.
        /// </summary>
        private static async Task SendFileAsync(IFileTransferConnection connection, FileStream input, long length,
            long previous, IProgress<long> progress, CancellationToken token)
        {
            using (var hash = SHA256.Create())
            {
                long sent = 0;
                int batch = 0;
                while (sent < length)
                {
                    int count = (int)Math.Min(ChunkBytes, length - sent);
                    var chunk = new byte[count];
                    int offset = 0;
                    // FileStream.ReadAsync may return fewer bytes than asked, so this loops until
                    // the chunk is full; a zero read means the file shrank after its size was
                    // checked.
                    while (offset < count)
                    {
                        int read = await input.ReadAsync(chunk, offset, count - offset, token).ConfigureAwait(false);
                        if (read == 0) throw new IOException("发送期间文件内容发生了变化。");
                        offset += read;
                    }
                    // The hash covers exactly the bytes sent, so the receiver's comparison catches
                    // any difference in what it wrote.
                    hash.TransformBlock(chunk, 0, count, chunk, 0);
                    await connection.WriteAsync(chunk, token).ConfigureAwait(false);
                    sent += count;
                    batch += count;
                    // When the length is an exact multiple of 1 MiB both conditions hold at once,
                    // so only one confirmation is awaited; a zero-length file sends no chunks and
                    // reports no progress, only its hash.
                    if (batch == BatchBytes || sent == length)
                    {
                        await ConfirmAsync(connection, token).ConfigureAwait(false);
                        progress?.Report(previous + sent);
                        batch = 0;
                    }
                }
                hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                // The 32-byte SHA-256 digest goes as its own message, and the following
                // ConfirmAsync waits for the Accept that ReceiveAsync writes after the receiver
                // has compared it.
                await connection.WriteAsync(hash.Hash, token).ConfigureAwait(false);
                await ConfirmAsync(connection, token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The output stream belongs to the caller, and this method only writes, hashes and flushes
        /// it.
        /// </summary>
        internal static async Task ReceiveFileAsync(IFileTransferConnection connection, FileStream output, long length,
            long previous, IProgress<long> progress, CancellationToken token)
        {
            using (var hash = SHA256.Create())
            {
                long received = 0;
                int batch = 0;
                while (received < length)
                {
                    byte[] chunk = await FileTransferProtocol.ReadAsync(connection, token, 45).ConfigureAwait(false);
                    // The size must equal the sender's split exactly, so a shorter or longer chunk
                    // is rejected; the same check guarantees that received never passes length.
                    if (chunk.Length != Math.Min(ChunkBytes, length - received))
                        throw new InvalidDataException("收到的文件块大小无效。");
                    await output.WriteAsync(chunk, 0, chunk.Length, token).ConfigureAwait(false);
                    hash.TransformBlock(chunk, 0, chunk.Length, chunk, 0);
                    received += chunk.Length;
                    batch += chunk.Length;
                    if (batch == BatchBytes || received == length)
                    {
                        // This Accept is what the sender's ConfirmAsync waits for after each
                        // batch.
                        await connection.WriteAsync(Accept, token).ConfigureAwait(false);
                        progress?.Report(previous + received);
                        batch = 0;
                    }
                }
                hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                byte[] expected = await FileTransferProtocol.ReadAsync(connection, token, 45).ConfigureAwait(false);
                // On a mismatch the exception leaves the partial file for ReceiveAsync's cleanup,
                // and no Accept is sent for this file.
                if (!FileTransferProtocol.FixedEquals(hash.Hash, expected)) throw new InvalidDataException("文件校验失败，请重新发送。");
                // The output is flushed only after the hash has matched.
                await output.FlushAsync(token).ConfigureAwait(false);
            }
        }

        private static async Task ConfirmAsync(IFileTransferConnection connection, CancellationToken token)
        {
            // A 0 from the receiver means it stopped the transfer, and this becomes an IOException
            // on the sending side.
            if (!await ReadDecisionAsync(connection, token, 45).ConfigureAwait(false))
                throw new IOException("接收端取消了传输。");
        }

        private static async Task<bool> ReadDecisionAsync(IFileTransferConnection connection, CancellationToken token, int seconds)
        {
            byte[] value = await FileTransferProtocol.ReadAsync(connection, token, seconds).ConfigureAwait(false);
            // Only a single byte of 0 or 1 is a valid decision, and anything else is a protocol
            // error rather than a refusal.
            if (value.Length != 1 || value[0] > 1) throw new InvalidDataException("对方返回了无效的传输状态。");
            return value[0] == 1;
        }

        /// <summary>
        /// The layout is Sender as a length-prefixed UTF-8 string and the entry count as Int32,
        /// then for each entry its path string, a kind byte (1 for a directory) and an Int64
        /// length; ParseOffer reads them in the same order.
        /// </summary>
        private byte[] EncodeOffer()
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Utf8, true))
            {
                writer.Write(Sender);
                writer.Write(Entries.Count);
                foreach (Entry entry in Entries)
                {
                    writer.Write(entry.Path);
                    writer.Write(entry.IsDirectory ? (byte)1 : (byte)0);
                    writer.Write(entry.Length);
                    // The size is checked after each entry, so the returned manifest never exceeds
                    // the 4 MiB that ReadOfferAsync accepts.
                    if (stream.Length > MaxManifestBytes) throw new IOException("文件清单过大，请分开发送。");
                }
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Rebuilds an incoming offer whose entries get no Source, and the constructor then applies
        /// all the path, size and structure rules.
        /// </summary>
        private static FileTransferBundle ParseOffer(byte[] body)
        {
            try
            {
                using (var stream = new MemoryStream(body, false))
                using (var reader = new BinaryReader(stream, Utf8, true))
                {
                    string sender = reader.ReadString();
                    int count = reader.ReadInt32();
                    // The count is checked before the list is allocated, so a corrupt count cannot
                    // reserve a huge capacity.
                    if (count < 1 || count > MaxEntries) throw new InvalidDataException("文件清单中的项目数量无效。");
                    var entries = new List<Entry>(count);
                    for (int i = 0; i < count; i++)
                    {
                        string path = reader.ReadString();
                        byte kind = reader.ReadByte();
                        if (kind > 1) throw new InvalidDataException("收到无法识别的文件类型。");
                        entries.Add(new Entry(path, kind == 1, reader.ReadInt64()));
                    }
                    // Trailing bytes after the last entry make the manifest invalid.
                    if (stream.Position != body.Length) throw new InvalidDataException("文件清单无效。");
                    return new FileTransferBundle(sender, entries, false);
                }
            }
            catch (Exception exception) when (exception is EndOfStreamException || exception is FormatException || exception is DecoderFallbackException)
            {
                // Truncated data, a bad string length prefix and invalid UTF-8 are all reported as
                // one InvalidDataException.
                throw new InvalidDataException("文件清单无效。", exception);
            }
        }

        /// <summary>
        /// For one root it moves that item from the staging folder to the destination, and for
        /// several roots it renames the whole staging folder.
        /// </summary>
        private string Publish(string stage, string selected)
        {
            if (Roots.Count == 1)
            {
                string source = Path.Combine(stage, Roots[0]);
                string destination = Path.Combine(selected, Roots[0]);
                try
                {
                    if (IsSingleFile) File.Move(source, destination);
                    else Directory.Move(source, destination);
                }
                catch (IOException exception) when (Exists(destination))
                {
                    // Only an IOException with the destination now present is reported as a name
                    // clash, and other failures propagate.
                    throw new IOException("保存位置已有同名文件或文件夹，请重新接收。", exception);
                }
                // A single file reports its containing folder, while a single folder reports its
                // own new path.
                return IsSingleFile ? selected : destination;
            }

            // Tries the fixed folder name first, then the same name with " (2)" up to " (1000)"; a
            // name taken between the Exists check and the move is skipped as well.
            for (int index = 1; index <= 1000; index++)
            {
                string destination = Path.Combine(selected, index == 1 ? "小羊互传" : "小羊互传 (" + index + ")");
                if (Exists(destination)) continue;
                try
                {
                    Directory.Move(stage, destination);
                    return destination;
                }
                catch (IOException) when (Exists(destination)) { continue; }
            }
            throw new IOException("保存位置的同名文件夹过多，请选择其他目录。");
        }

        /// <summary>
        /// Rejects names that are blank, over 255 characters, '.' or '..', end in a dot or space,
        /// or contain unsafe or control characters, so every segment stays a single plain path
        /// component.
        /// </summary>
        private static bool ValidSegment(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Length > 255 || name == "." || name == ".." ||
                name.EndsWith(".", StringComparison.Ordinal) || name.EndsWith(" ", StringComparison.Ordinal) ||
                name.IndexOfAny(UnsafeNameChars) >= 0 || name.Any(char.IsControl)) return false;
            int dot = name.IndexOf('.');
            // Reserved device names are matched on the part before the first dot, ignoring
            // trailing spaces and case, so "con .txt" and "Nul.tar.gz" are both refused.
            string stem = (dot < 0 ? name : name.Substring(0, dot)).TrimEnd(' ').ToUpperInvariant();
            if (stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL" || stem == "CONIN$" || stem == "CONOUT$")
                return false;
            // COM or LPT followed by one digit from 1 to 9 or a superscript 1 to 3 is reserved, so
            // "com1.txt" fails while "COM0" and "COMX" pass.
            if (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal)))
                return "123456789¹²³".IndexOf(stem[3]) < 0;
            return true;
        }

        // Reject links/junctions and other reparse points in every component
        // of the location, including components above the selected root.
        private static void CheckDirectoryChain(string path)
        {
            // Collects the path and each of its ancestors up to the root, then checks them
            // starting from the root.
            var reversed = new Stack<string>();
            for (string item = path; item != null; item = Path.GetDirectoryName(item)) reversed.Push(item);
            foreach (string item in reversed)
            {
                // GetAttributes throws if a component is missing, so the check also requires the
                // whole chain to exist.
                FileAttributes attributes = File.GetAttributes(item);
                // The masked value must be exactly Directory, so a file or any reparse point
                // fails.
                if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != FileAttributes.Directory)
                    throw new IOException("文件路径经过链接或挂载点，请选择实际目录。");
            }
        }

        /// <summary>
        /// Only not-found errors mean absence; access errors and other I/O errors propagate to the
        /// caller.
        /// </summary>
        private static bool Exists(string path)
        {
            try { File.GetAttributes(path); return true; }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
        }

        /// <summary>
        /// This is a best-effort rollback that swallows its own errors so that cleanup never
        /// replaces the original failure.
        /// </summary>
        private static void RemoveTemporaryFiles(string stage, IReadOnlyList<(string Path, bool Directory)> created)
        {
            // Walks in reverse creation order so that files and subfolders are deleted before
            // their parent folders.
            for (int i = created.Count - 1; i >= 0; i--)
            {
                try
                {
                    // Re-checking the chain avoids deleting through a folder that has been
                    // replaced by a link, and such an item is simply left in place.
                    CheckDirectoryChain(Path.GetDirectoryName(created[i].Path));
                    // Directory.Delete without recursion only removes empty folders, so a folder
                    // holding anything not recorded here stays in place.
                    if (created[i].Directory) Directory.Delete(created[i].Path);
                    else File.Delete(created[i].Path);
                }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            // The staging folder is removed last, and only if it is empty.
            try { CheckDirectoryChain(stage); Directory.Delete(stage); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Path is relative with '/' separators, and Source is the full local path for outgoing
        /// entries and null for parsed ones.
        /// </summary>
        internal sealed class Entry
        {
            internal string Path { get; }
            internal bool IsDirectory { get; }
            internal long Length { get; }
            internal string Source { get; }

            internal Entry(string path, bool isDirectory, long length, string source = null)
            {
                Path = path;
                IsDirectory = isDirectory;
                Length = length;
                Source = source;
            }
        }
    }

    /// <summary>
    /// A TimeoutException with a fixed user-facing message and a separate Diagnostic text for
    /// details.
    /// </summary>
    internal sealed class FileTransferDirectTimeoutException : TimeoutException
    {
        internal const string UserMessage = "已配对，无线直连未建立。";
        internal string Diagnostic { get; }

        internal FileTransferDirectTimeoutException(string diagnostic) : base(UserMessage)
        {
            Diagnostic = diagnostic;
        }
    }
}
