/*
 * Keeps the on-disk cloud account state: a DPAPI-protected session, sync records per account and
 * per notes directory, and an ownership snapshot that decides which local note files an account
 * may show, save or sync. The snapshot is built lazily from several sources: the legacy owners map
 * and its backup, per-note receipt files, and the notes tracked in each account's sync records. It
 * stays cached until Root changes or a migration resets it. The public entry points read or change
 * it only while holding ownershipLock. SaveSession and Claim call EstablishCloudHistory first, so
 * on a first login the existing local notes get owner-less receipts. File hashes are cached
 * against a size, write-time and theme stamp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VelleTix.utils
{
    internal static class CloudStore
    {
        /// <summary>
        /// Current account id as text. ClaimForLocalSave treats null as no account, and
        /// ActiveNotesAccount treats a value equal to LocalOnlyOwner as no active notes account.
        /// </summary>
        internal static string UserId;
        /// <summary>
        /// Guards ownership and ownersRoot, and it is held around every write of receipts,
        /// owners.json and the history stamp in this class.
        /// </summary>
        private static readonly object ownershipLock = new object();
        /// <summary>
        /// Cached result of LoadOwnership. MigrateLegacyLocalNotes sets it to null after changing a
        /// snapshot, so the next read reloads it from disk.
        /// </summary>
        private static OwnershipSnapshot ownership;
        /// <summary>
        /// Root value the cached snapshot was built under. A different Root makes the Ownership
        /// getter rebuild the snapshot.
        /// </summary>
        private static string ownersRoot;
        /// <summary>
        /// Owner marker for notes that migration adopted as purely local. Claim rejects it as an
        /// account, and AllowsExistingNote never grants a note that has it.
        /// </summary>
        private static readonly string LocalOnlyOwner = Guid.Empty.ToString("D");
        /// <summary>
        /// Used by IsNoteName, so a name containing a path separator or other invalid file-name
        /// character is never treated as a note.
        /// </summary>
        private static readonly char[] InvalidNoteNameChars = Path.GetInvalidFileNameChars();
        internal static string Root { get { return Path.Combine(Storage.Root, "cloud"); } }
        private static string SessionFile { get { return Path.Combine(Root, "session.dat"); } }
        private static string OwnersFile { get { return Path.Combine(Root, "owners.json"); } }
        /// <summary>
        /// This stamp holds either the plain marker "1" written by EstablishCloudHistory or a
        /// serialized LegacyNoteMigration ledger.
        /// </summary>
        private static string OwnershipHistoryFile { get { return Path.Combine(Root, "note-ownership-initialized"); } }
        private static string ReceiptsDirectory { get { return Path.Combine(Root, "note-ownership"); } }

        /// <summary>
        /// Returns null in incognito mode, or when the cloud directory or the session file is
        /// absent. A corrupt or unreadable session throws instead of reading as logged out.
        /// </summary>
        internal static CloudSession ReadSession()
        {
            if (Storage.Incognito) return null;
            try
            {
                byte[] protectedData = File.ReadAllBytes(SessionFile);
                // Decryption is scoped to the current Windows user. A failure here raises
                // CryptographicException, which is not caught in this method.
                byte[] data = ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser);
                CloudSession session = JsonConvert.DeserializeObject<CloudSession>(Encoding.UTF8.GetString(data));
                Guid user;
                // Example: ProtocolVersion 2 with a 43-character RefreshToken gives false and the
                // session is accepted. ProtocolVersion 1 with a null Token gives true and the next
                // check throws. When ReauthenticationRequired is set, neither token is checked.
                bool credentialsMissing = session != null && Guid.TryParse(session.UserId, out user)
                    && !session.ReauthenticationRequired && (session.ProtocolVersion != 2
                        ? session.Token == null || session.Token.Length != 43
                        : session.RefreshToken == null || session.RefreshToken.Length != 43);
                if (session == null || !Guid.TryParse(session.UserId, out user)
                    || (!session.ReauthenticationRequired && credentialsMissing))
                    throw new InvalidDataException("账号凭证损坏，请重新登录。");
                // Protocol 2 sessions carry only the refresh token, matching SaveSession, which
                // drops Token for them.
                if (session.ProtocolVersion == 2)
                    session.Token = null;
                // In the catches below, a missing primary whose .bak still exists shows that a
                // session was saved, so it is reported as damage rather than as no login.
                return session;
            }
            catch (DirectoryNotFoundException) { return null; }
            catch (FileNotFoundException) { if (File.Exists(SessionFile + ".bak")) throw new InvalidDataException("当前账号凭据文件缺失。"); return null; }
        }

        /// <summary>
        /// Cloud history must be established, giving existing local notes owner-less receipts,
        /// before the session file itself starts counting as history in HasHistoryFile.
        /// </summary>
        internal static void SaveSession(CloudSession session)
        {
            lock (ownershipLock) EstablishCloudHistory(Ownership);
            JObject value = JObject.FromObject(session);
            // Token is not persisted when ReadSession would not require it: for protocol 2 or
            // while reauthentication is pending.
            if (session.ProtocolVersion == 2 || session.ReauthenticationRequired)
                value.Remove("Token");
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(value.ToString(Formatting.None)), null, DataProtectionScope.CurrentUser);
            Storage.Write(SessionFile, delegate(string temp) { File.WriteAllBytes(temp, data); }, true);
        }

        /// <summary>
        /// Both copies are removed because a leftover .bak would make ReadSession throw instead of
        /// returning null.
        /// </summary>
        internal static void ClearSession()
        {
            foreach (string path in new[] { SessionFile, SessionFile + ".bak" })
                if (File.Exists(path)) File.Delete(path);
        }

        internal static string CurrentNotesDirectory { get { return NormalizeDirectory(InitConfig.GetConfigValue("notesPath")); } }
        /// <summary>
        /// When no original directory is configured, it falls back to the current one, so the
        /// default state path is the account's root sync.json.
        /// </summary>
        internal static string OriginalNotesDirectory { get { return NormalizeDirectory(InitConfig.GetConfigValue("notesSyncOriginalDirectory") ?? CurrentNotesDirectory); } }
        internal const string OriginalNotesDirectoryKey = "notesSyncOriginalDirectory";
        /// <summary>
        /// Combining with "." and taking the full path collapses relative segments. A trailing
        /// separator is trimmed except on a bare root. For example, "C:\Notes\" becomes "C:\Notes",
        /// while "C:\" stays "C:\" because its length equals its root's length.
        /// </summary>
        private static string NormalizeDirectory(string path)
        {
            string value = Path.GetFullPath(Path.Combine(path, "."));
            return value.Length == Path.GetPathRoot(value).Length ? value : value.TrimEnd(Path.DirectorySeparatorChar);
        }
        internal static string StateFile(string id) { return StateFile(id, CurrentNotesDirectory, OriginalNotesDirectory); }
        /// <summary>
        /// Guid.Parse canonicalizes the id and throws on a non-GUID. Example: the original
        /// directory maps to Root\&lt;guid&gt;\sync.json, while "D:\Other" maps to
        /// Root\&lt;guid&gt;\directories\&lt;SHA-256 hex of "D:\OTHER"&gt;\sync.json. Upper-casing
        /// makes the hash match the case-insensitive comparison. originalDirectory is compared as
        /// passed, so callers supply it already normalized.
        /// </summary>
        internal static string StateFile(string id, string directory, string originalDirectory)
        {
            string account = Path.Combine(Root, Guid.Parse(id).ToString());
            string normalizedDirectory = NormalizeDirectory(directory);
            return string.Equals(normalizedDirectory, originalDirectory, StringComparison.OrdinalIgnoreCase)
                ? Path.Combine(account, "sync.json")
                : Path.Combine(account, "directories", Hash(Encoding.UTF8.GetBytes(normalizedDirectory.ToUpperInvariant())), "sync.json");
        }
        /// <summary>
        /// Returns false only when the path is absent. A directory at the path throws IOException,
        /// so a misplaced folder is not mistaken for a missing record.
        /// </summary>
        internal static bool StateFileExists(string path)
        {
            try
            {
                if ((File.GetAttributes(path) & FileAttributes.Directory) != 0)
                    throw new IOException("便签同步记录不是文件：" + path);
                return true;
            }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
        }
        internal static CloudState ReadState(string id) { return ReadState(id, CurrentNotesDirectory, OriginalNotesDirectory); }
        internal static CloudState ReadState(string id, string directory, string originalDirectory, bool restoreBackup = true)
        {
            string path = StateFile(id, directory, originalDirectory);
            // The record is read when either the primary or its backup exists, and an unreadable
            // one throws through the callback. With no trace of a record, a fresh CloudState is
            // used.
            CloudState state = StateFileExists(path) || StateFileExists(path + ".bak")
                ? Storage.ReadJson<CloudState>(path, delegate() { throw new IOException("无法读取已有的便签同步记录：" + path); }, restoreBackup)
                : new CloudState();
            // A record lacking any of the four collections is rejected before any caller can work
            // from partial state.
            if (state.Notes == null || state.Images == null || state.Deferred == null || state.RejectedDocuments == null)
                throw new InvalidDataException("便签同步记录不完整：" + path);
            // LocalDirectory comes from the argument, not from the file, so SaveState writes back
            // to the same path it was read from.
            state.LocalDirectory = NormalizeDirectory(directory);
            return state;
        }

        internal static void SaveState(string id, CloudState state)
        {
            // A state read for a non-current directory is saved to that directory's record. The
            // current directory is used only when LocalDirectory is null.
            Storage.WriteText(StateFile(id, state.LocalDirectory ?? CurrentNotesDirectory, OriginalNotesDirectory), JsonConvert.SerializeObject(state));
        }

        /// <summary>
        /// In Owners, null means a local receipt with no owner, a GUID string names an account,
        /// LocalOnlyOwner means a migrated local note, and an empty string means conflicting
        /// evidence. Receipts holds only receipt-file evidence, and LegacyOwners holds only valid
        /// entries from the primary owners.json.
        /// </summary>
        private sealed class OwnershipSnapshot
        {
            internal bool HasCloudHistory;
            internal bool DamagedReceipt;
            internal readonly Dictionary<string, string> Owners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            internal readonly Dictionary<string, string> Receipts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            internal readonly Dictionary<string, string> LegacyOwners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Name must be present. Owner must appear in the JSON but may be null, which records a
        /// note saved without an account.
        /// </summary>
        private sealed class OwnershipReceipt
        {
            [JsonProperty(Required = Required.Always)]
            public string Name { get; set; }
            [JsonProperty(Required = Required.AllowNull)]
            public string Owner { get; set; }
        }

        /// <summary>
        /// Notes whose name-derived creation time is at or before CutoffUtc are adopted.
        /// Directories lists the notes directories already migrated, so each one is processed once.
        /// </summary>
        private sealed class LegacyNoteMigration
        {
            [JsonProperty(Required = Required.Always)]
            public DateTime CutoffUtc { get; set; }
            [JsonProperty(Required = Required.Always)]
            public List<string> Directories { get; set; } = new List<string>();
        }

        /// <summary>
        /// Each caller in this class reads this property under ownershipLock, because loading and
        /// replacing the cache is not otherwise synchronized.
        /// </summary>
        private static OwnershipSnapshot Ownership
        {
            get
            {
                if (ownership == null || ownersRoot != Root)
                {
                    ownership = LoadOwnership();
                    ownersRoot = Root;
                }
                return ownership;
            }
        }

        private static OwnershipSnapshot LoadOwnership()
        {
            // History exists if the owners map, the session or the stamp exists in any form: the
            // file, its .bak, or a directory at the path.
            OwnershipSnapshot snapshot = new OwnershipSnapshot { HasCloudHistory = HasHistoryFile(OwnersFile) || HasHistoryFile(SessionFile) || HasHistoryFile(OwnershipHistoryFile) };
            Dictionary<string, string> legacy = ReadOwnershipEvidence<Dictionary<string, string>>(OwnersFile);
            if (legacy != null)
                foreach (KeyValuePair<string, string> pair in legacy)
                {
                    Guid owner;
                    // Only the primary map feeds LegacyOwners, and only entries with a valid note
                    // name and GUID. Owners are normalized to "D" form so they compare equal to
                    // normalized user ids.
                    if (IsNoteName(pair.Key) && Guid.TryParse(pair.Value, out owner))
                        snapshot.LegacyOwners[pair.Key] = owner.ToString("D");
                }
            // An aborted atomic replacement may leave a complete backup even when owners.json exists; never let an unreadable primary hide it.
            foreach (Dictionary<string, string> legacyEvidence in new[] { legacy, ReadOwnershipEvidence<Dictionary<string, string>>(OwnersFile + ".bak") })
                if (legacyEvidence != null) foreach (KeyValuePair<string, string> pair in legacyEvidence)
                {
                    Guid owner;
                    if (Guid.TryParse(pair.Value, out owner))
                        AddOwnership(snapshot.Owners, pair.Key, owner.ToString("D"));
                }
            // A plain file sitting where the receipts directory belongs counts as damage.
            snapshot.DamagedReceipt = File.Exists(ReceiptsDirectory);
            if (Directory.Exists(ReceiptsDirectory)) foreach (string path in Directory.EnumerateFiles(ReceiptsDirectory, "*.json*"))
            {
                // The "*.json*" pattern also matches other extensions, so only .json and .json.bak
                // files are kept.
                bool isBackup = path.EndsWith(".json.bak", StringComparison.OrdinalIgnoreCase);
                if (!isBackup && !path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
                OwnershipReceipt receipt = ReadOwnershipEvidence<OwnershipReceipt>(path);
                // A receipt is unusable if it cannot be read, has an invalid name, or is stored
                // under a path that is not its own name's ReceiptPath. Any of these marks both
                // history and damage.
                if (receipt == null || !IsNoteName(receipt.Name)
                    || !(string.Equals(path, ReceiptPath(receipt.Name), StringComparison.OrdinalIgnoreCase)
                        || string.Equals(path, ReceiptPath(receipt.Name) + ".bak", StringComparison.OrdinalIgnoreCase)))
                { snapshot.HasCloudHistory = true; snapshot.DamagedReceipt = true; continue; }
                // A backup without its primary shows an interrupted receipt write.
                if (isBackup && !File.Exists(ReceiptPath(receipt.Name))) snapshot.DamagedReceipt = true;
                // An owner-less receipt authenticates a local note only from a primary file and
                // only for a non-cloud name. An owner-less backup merely proves history.
                if (receipt.Owner == null)
                {
                    if (isBackup) snapshot.HasCloudHistory = true;
                    else if (!IsCloudNoteName(receipt.Name)) AddOwnership(snapshot.Receipts, receipt.Name, null);
                }
                else
                {
                    Guid owner;
                    // A non-null receipt is cloud-origin evidence even if its owner is unreadable.
                    if (Guid.TryParse(receipt.Owner, out owner))
                    {
                        snapshot.HasCloudHistory = true;
                        AddOwnership(snapshot.Receipts, receipt.Name, owner.ToString("D"));
                    }
                    else { snapshot.HasCloudHistory = true; snapshot.DamagedReceipt = true; }
                }
            }
            // A non-null receipt is authoritative. Any legacy name disagreement is ambiguous.
            foreach (KeyValuePair<string, string> pair in snapshot.Receipts) AddOwnership(snapshot.Owners, pair.Key, pair.Value);
            // Every GUID-named subdirectory of Root is an account, and its presence alone marks
            // cloud history.
            if (Directory.Exists(Root)) foreach (string directory in Directory.EnumerateDirectories(Root))
            {
                Guid owner;
                if (!Guid.TryParse(Path.GetFileName(directory), out owner)) continue;
                snapshot.HasCloudHistory = true;
                foreach (string stateFile in AccountStateFiles(directory)) foreach (string candidate in new[] { stateFile, stateFile + ".bak" })
                {
                    CloudState state = ReadOwnershipEvidence<CloudState>(candidate);
                    if (state == null || state.Notes == null) continue;
                    foreach (KeyValuePair<string, CloudRecord> pair in state.Notes)
                    {
                        CloudRecord record = pair.Value;
                        // A record is ownership evidence once it has a revision, a pending change
                        // or an incoming hash. A LocalRecoveryCopy record does not claim a note
                        // already marked LocalOnlyOwner.
                        if (record != null && (record.Revision > 0 || record.Pending != null || record.IncomingHash != null)
                            && (!record.LocalRecoveryCopy || !IsRecoveredLocal(snapshot, pair.Key)))
                            AddOwnership(snapshot.Owners, pair.Key, owner.ToString("D"));
                    }
                }
            }
            return snapshot;
        }

        /// <summary>
        /// Returns null for a missing file, an unreadable file or malformed JSON, logging the
        /// non-missing failures. Opening with Read|Delete sharing does not block other writers from
        /// deleting or replacing the file.
        /// </summary>
        private static T ReadOwnershipEvidence<T>(string path) where T : class
        {
            try
            {
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                using (StreamReader reader = new StreamReader(stream)) return JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
            }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException) { Program.LogError(ex); return null; }
        }
        private static bool HasHistoryFile(string path)
        { return File.Exists(path) || File.Exists(path + ".bak") || Directory.Exists(path); }
        /// <summary>
        /// The root sync.json is always yielded first, whether or not it exists.
        /// HasReadableLegacySyncState relies on that order through candidates[0].
        /// </summary>
        private static IEnumerable<string> AccountStateFiles(string accountDirectory)
        {
            yield return Path.Combine(accountDirectory, "sync.json");
            string directories = Path.Combine(accountDirectory, "directories");
            if (Directory.Exists(directories)) foreach (string child in Directory.EnumerateDirectories(directories)) yield return Path.Combine(child, "sync.json");
        }

        /// <summary>
        /// Adopts notes in the current directory that predate the cutoff as LocalOnlyOwner. It then
        /// writes owners.json and its backup and records the directory in the stamp ledger. It
        /// returns without changes whenever any evidence is unreadable, damaged or ambiguous, and
        /// it logs the listed exception types instead of throwing.
        /// </summary>
        internal static void MigrateLegacyLocalNotes()
        {
            if (Storage.Incognito) return;
            lock (ownershipLock)
            {
                // The cache is dropped only after the snapshot has been changed in memory, so
                // later reads reload what was actually written.
                bool loadedSnapshot = false;
                try
                {
                    string directory = CurrentNotesDirectory;
                    if (!Directory.Exists(directory) || !Directory.Exists(Root)) return;
                    bool hasStamp = LegacyEvidenceExists(OwnershipHistoryFile);
                    // A complete old-version backup must not let an interrupted stamp write restart adoption.
                    if (!hasStamp && LegacyEvidenceExists(OwnershipHistoryFile + ".bak")) return;
                    string stampValue = hasStamp ? File.ReadAllText(OwnershipHistoryFile) : null;
                    // The plain marker "1" is not a migration ledger.
                    LegacyNoteMigration migration = stampValue == null || stampValue == "1"
                        ? null : JsonConvert.DeserializeObject<LegacyNoteMigration>(stampValue);
                    // This directory was already migrated under the current ledger.
                    if (migration != null && migration.Directories.Contains(directory, StringComparer.OrdinalIgnoreCase)) return;
                    string legacyBackup = OwnersFile + ".bak";
                    bool hasPrimaryMap = LegacyEvidenceExists(OwnersFile);
                    bool primaryMapUnreadable = hasPrimaryMap && !IsReadableLegacyOwnerMap(OwnersFile);
                    // The backup is checked only when the primary is readable. With no primary at
                    // all, any existing backup counts as unreadable and stops migration.
                    bool backupMapUnreadable = !primaryMapUnreadable && LegacyEvidenceExists(legacyBackup)
                        && (!hasPrimaryMap || !IsReadableLegacyOwnerMap(legacyBackup));
                    bool hasSyncState = false;
                    bool hasTrackedNotes = false;
                    // The sync records are scanned only when both maps passed. This call also sets
                    // hasSyncState and hasTrackedNotes.
                    bool syncHistoryUnreadable = !primaryMapUnreadable && !backupMapUnreadable
                        && !HasReadableLegacySyncState(out hasSyncState, out hasTrackedNotes);
                    if (primaryMapUnreadable || backupMapUnreadable || syncHistoryUnreadable) return;
                    OwnershipSnapshot snapshot = LoadOwnership();
                    // Conflicting owners or damaged receipts make adoption ambiguous.
                    if (snapshot.Owners.Values.Any(delegate(string owner) { return owner == string.Empty; }) || snapshot.DamagedReceipt) return;
                    // Without owners.json, migration needs a root sync record and no tracked notes
                    // anywhere. For example, an account whose sync.json has an empty Notes map
                    // proceeds, while one tracking any note returns. With owners.json, it needs at
                    // least one valid legacy entry.
                    if ((!hasPrimaryMap && (!hasSyncState || hasTrackedNotes)) || (hasPrimaryMap && snapshot.LegacyOwners.Count == 0)) return;
                    if (migration == null)
                    {
                        // A stamp that is neither "1" nor a ledger stops here. A "1" stamp
                        // proceeds only if both owners.json and its backup already contain
                        // LocalOnlyOwner.
                        if (hasStamp && (stampValue != "1" || !snapshot.LegacyOwners.ContainsValue(LocalOnlyOwner)
                            || ReadOwnershipEvidence<Dictionary<string, string>>(legacyBackup)?.ContainsValue(LocalOnlyOwner) != true))
                            return;
                        // Receipts without any stamp mean history exists that this path cannot
                        // date.
                        if (!hasStamp && LegacyEvidenceExists(ReceiptsDirectory)) return;
                        // An existing "1" stamp dates the cutoff by its write time. Otherwise the
                        // cutoff is now.
                        migration = new LegacyNoteMigration { CutoffUtc = hasStamp ? File.GetLastWriteTimeUtc(OwnershipHistoryFile) : DateTime.UtcNow };
                    }
                    // Called only for its exceptions: a corrupt session, or a missing primary with
                    // a backup, throws into the catch below and aborts migration.
                    ReadSession();
                    foreach (string name in Directory.GetFiles(directory, "*.rtf").Select(Path.GetFileName))
                    {
                        // Only notes with no owner entry at all, whose creation time parses from
                        // the name and is not after the cutoff, are adopted.
                        if (IsNoteName(name) && !snapshot.Owners.ContainsKey(name)
                            && Storage.NoteCreationTimeFromName(name) is DateTime creationTime && creationTime <= migration.CutoffUtc)
                            snapshot.Owners.Add(name, LocalOnlyOwner);
                    }
                    loadedSnapshot = true;
                    if (snapshot.Owners.ContainsValue(LocalOnlyOwner))
                    {
                        // Owner-less receipt entries are left out of the ledger, which is written
                        // to both the primary and the .bak.
                        string ledger = JsonConvert.SerializeObject(snapshot.Owners.Where(delegate(KeyValuePair<string, string> pair) { return pair.Value != null; }).ToDictionary(delegate(KeyValuePair<string, string> pair) { return pair.Key; }, delegate(KeyValuePair<string, string> pair) { return pair.Value; }));
                        Storage.Write(OwnersFile, delegate(string temp) { File.WriteAllText(temp, ledger); }, false);
                        Storage.Write(legacyBackup, delegate(string temp) { File.WriteAllText(temp, ledger); }, false);
                    }
                    // The directory is recorded last, so an interruption before this write lets
                    // migration run again.
                    migration.Directories.Add(directory);
                    Storage.WriteText(OwnershipHistoryFile, JsonConvert.SerializeObject(migration));
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException || ex is System.Security.Cryptography.CryptographicException || ex is JsonException) { Program.LogError(ex); }
                finally
                {
                    if (loadedSnapshot) ownership = null;
                }
            }
        }
        /// <summary>
        /// One invalid entry makes the whole map unreadable. An empty map passes.
        /// </summary>
        private static bool IsReadableLegacyOwnerMap(string path)
        {
            Dictionary<string, string> legacy = ReadOwnershipEvidence<Dictionary<string, string>>(path);
            return legacy != null && legacy.All(delegate(KeyValuePair<string, string> pair)
            { Guid owner; return IsNoteName(pair.Key) && Guid.TryParse(pair.Value, out owner); });
        }
        /// <summary>
        /// True for any filesystem entry at the path, file or directory.
        /// </summary>
        private static bool LegacyEvidenceExists(string path)
        {
            try { File.GetAttributes(path); return true; }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
        }
        /// <summary>Verifies that every account's sync records can be read.</summary>
        private static bool HasReadableLegacySyncState(out bool hasState, out bool hasTrackedNotes)
        {
            // Returns false at the first missing or malformed record, and the outputs then hold
            // only what was seen so far.
            hasState = false;
            hasTrackedNotes = false;
            foreach (string accountDirectory in Directory.EnumerateDirectories(Root))
            {
                Guid owner;
                if (!Guid.TryParse(Path.GetFileName(accountDirectory), out owner)) continue;
                List<string> candidates = AccountStateFiles(accountDirectory).ToList();
                foreach (string stateFile in candidates)
                {
                    bool isRootState = stateFile == candidates[0];
                    // A missing state file fails, except a missing root sync.json when the account
                    // has per-directory records and no root backup. For example, an account with
                    // only directories\<hash>\sync.json passes this check.
                    if (!LegacyEvidenceExists(stateFile) && (!isRootState || candidates.Count < 2 || LegacyEvidenceExists(stateFile + ".bak")))
                    { return false; }
                    foreach (string candidate in new[] { stateFile, stateFile + ".bak" })
                    {
                        if (!LegacyEvidenceExists(candidate)) continue;
                        JObject document = ReadOwnershipEvidence<JObject>(candidate);
                        JObject notes = document?.GetValue("Notes", StringComparison.OrdinalIgnoreCase) as JObject;
                        // Notes must be a JSON object whose keys are valid note names with
                        // non-null records. Only the root file sets hasState, while any non-empty
                        // Notes sets hasTrackedNotes.
                        if (notes == null || document.ToObject<CloudState>().Notes.Any(delegate(KeyValuePair<string, CloudRecord> pair)
                        { return !IsNoteName(pair.Key) || pair.Value == null; })) return false;
                        hasState |= isRootState;
                        hasTrackedNotes |= notes.HasValues;
                    }
                }
            }
            return true;
        }
        private static bool IsNoteName(string name)
        { return !string.IsNullOrEmpty(name) && name.EndsWith(".rtf", StringComparison.OrdinalIgnoreCase) && name.IndexOfAny(InvalidNoteNameChars) < 0; }
        /// <summary>
        /// The length of 46 is 6 for "cloud-", 36 for a "D"-form GUID and 4 for ".rtf". For
        /// example, "cloud-" followed by a GUID and ".rtf" is exactly 46 characters.
        /// </summary>
        private static bool IsCloudNoteName(string name)
        { Guid id; return name != null && name.StartsWith("cloud-", StringComparison.OrdinalIgnoreCase) && name.Length >= 46 && Guid.TryParseExact(name.Substring(6, 36), "D", out id); }
        /// <summary>
        /// An absent or null entry takes the new owner. A different non-null owner turns the entry
        /// into the empty-string conflict marker. For example, adding A and then B yields "". A
        /// null owner never overwrites a known one.
        /// </summary>
        private static void AddOwnership(Dictionary<string, string> evidence, string name, string owner)
        {
            if (!IsNoteName(name)) return;
            string previous;
            if (!evidence.TryGetValue(name, out previous) || previous == null) evidence[name] = owner;
            else if (owner != null && owner != previous) evidence[name] = string.Empty;
        }
        /// <summary>
        /// The name is upper-cased before hashing, so case variants of a note share one receipt
        /// path.
        /// </summary>
        private static string ReceiptPath(string name) { return Path.Combine(ReceiptsDirectory, Hash(Encoding.UTF8.GetBytes(name.ToUpperInvariant())) + ".json"); }
        private static void SaveReceipt(OwnershipSnapshot snapshot, string name, string owner)
        {
            // The file is written before memory is updated, so a failed write never leaves the
            // snapshot claiming a receipt.
            string previous; if (snapshot.Receipts.TryGetValue(name, out previous) && previous == owner) return;
            // A receipt's presence is the sole authentication for owner:null.
            Storage.WriteText(ReceiptPath(name), JsonConvert.SerializeObject(new OwnershipReceipt { Name = name, Owner = owner }));
            snapshot.Receipts[name] = owner;
            AddOwnership(snapshot.Owners, name, owner);
        }

        private static void EstablishCloudHistory(OwnershipSnapshot snapshot)
        {
            // Uses the raw notesPath setting, not the normalized CurrentNotesDirectory.
            if (!snapshot.HasCloudHistory)
            {
                // With no prior account, all current local notes are definitely ordinary local notes.
                string directory = InitConfig.GetConfigValue("notesPath");
                if (Directory.Exists(directory)) foreach (string name in Directory.EnumerateFiles(directory, "*.rtf").Select(Path.GetFileName))
                        if (IsNoteName(name) && !IsCloudNoteName(name)) SaveReceipt(snapshot, name, null);
            }
            // The plain marker is written only when absent, so an existing migration ledger is
            // kept.
            if (!File.Exists(OwnershipHistoryFile)) Storage.WriteText(OwnershipHistoryFile, "1");
            snapshot.HasCloudHistory = true;
        }
        /// <summary>
        /// A note with no entry is allowed only before any cloud history and only for a non-cloud
        /// name. An owner-less receipt allows any user. A conflict or LocalOnlyOwner is refused,
        /// and any other owner must match user case-insensitively.
        /// </summary>
        private static bool AllowsExistingNote(OwnershipSnapshot snapshot, string name, string user)
        {
            string owner;
            if (!snapshot.Owners.TryGetValue(name, out owner)) return !snapshot.HasCloudHistory && !IsCloudNoteName(name);
            return owner == null || (owner.Length != 0 && owner != LocalOnlyOwner && string.Equals(owner, user, StringComparison.OrdinalIgnoreCase));
        }

        private static string ActiveNotesAccount { get { return UserId == LocalOnlyOwner ? null : UserId; } }
        /// <summary>
        /// A bare file name counts as in the current directory. Other relative paths do not, and
        /// rooted paths are compared by their parent directory.
        /// </summary>
        private static bool IsInCurrentNotesDirectory(string path, string name)
        {
            if (string.Equals(path, name, StringComparison.OrdinalIgnoreCase)) return true;
            if (!Path.IsPathRooted(path)) return false;
            string directory = Path.GetFullPath(Path.Combine(InitConfig.GetConfigValue("notesPath"), "."));
            return string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), directory, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// With an active account, only notes in the current directory that the sync does not
        /// tombstone are shown. Otherwise the ownership rules for UserId apply, and any failure is
        /// logged and hides the note.
        /// </summary>
        internal static bool CanShow(string path)
        {
            try
            {
                string name = Path.GetFileName(path);
                if (!IsNoteName(name)) return false;
                if (ActiveNotesAccount != null)
                { CloudSync sync = CloudSync.Current; return IsInCurrentNotesDirectory(path, name) && (sync == null || !sync.IsTombstonedFile(name)); }
                lock (ownershipLock) return IsRecoveredLocal(Ownership, name) || AllowsExistingNote(Ownership, name, UserId);
            }
            catch (Exception ex) { Program.LogError(ex); return false; }
        }
        private static bool IsRecoveredLocal(OwnershipSnapshot snapshot, string name)
        { string owner; return snapshot.Owners.TryGetValue(name, out owner) && owner == LocalOnlyOwner; }
        internal static bool IsRecoveredLocal(string path)
        {
            string name = Path.GetFileName(path);
            if (!IsNoteName(name)) return false;
            lock (ownershipLock) return IsRecoveredLocal(Ownership, name);
        }
        /// <summary>
        /// With an active account, ownership depends only on the user matching it and the file
        /// sitting in the current directory, not on recorded evidence.
        /// </summary>
        internal static bool BelongsTo(string path, string user)
        {
            string name = Path.GetFileName(path);
            if (!IsNoteName(name)) return false;
            string active = ActiveNotesAccount;
            if (active != null) return string.Equals(active, user, StringComparison.OrdinalIgnoreCase) && IsInCurrentNotesDirectory(path, name);
            lock (ownershipLock) return AllowsExistingNote(Ownership, name, user);
        }

        internal static bool HasDifferentRecordedOwner(string name, string user)
        { lock (ownershipLock) { string owner; return Ownership.Owners.TryGetValue(Path.GetFileName(name), out owner) && owner != null && !string.Equals(owner, user, StringComparison.OrdinalIgnoreCase); } }

        /// <summary>
        /// A relative name is resolved against notesPath. Any entry with one of the family
        /// suffixes, file or directory, counts.
        /// </summary>
        internal static bool NoteFamilyExists(string path)
        {
            if (!Path.IsPathRooted(path)) path = Path.Combine(InitConfig.GetConfigValue("notesPath"), path);
            foreach (string suffix in Storage.NoteFileSuffixes)
                try { File.GetAttributes(path + suffix); return true; }
                catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
            return false;
        }

        /// <summary>Authenticates a local save, recording a receipt without an owner when this instance has no account.</summary>
        internal static void ClaimForLocalSave(string path)
        {
            // With an account, the save is handled as a Claim. Without one, it records an
            // owner-less receipt unless the note is already recovered-local.
            if (Storage.Incognito) return;
            string name = Path.GetFileName(path);
            if (!IsNoteName(name)) throw new InvalidDataException("便签文件名无效。");
            lock (ownershipLock)
            {
                OwnershipSnapshot snapshot = Ownership;
                if (UserId != null) { Claim(path, UserId); return; }
                if (IsRecoveredLocal(snapshot, name)) return;
                string owner;
                // && binds tighter than ||, so the save is refused for a cloud-named note, for a
                // note with a recorded owner, or for a disallowed note that already has files. A
                // brand-new name with no files passes.
                if (IsCloudNoteName(name) || snapshot.Owners.TryGetValue(name, out owner) && owner != null
                    || (!AllowsExistingNote(snapshot, name, null) && NoteFamilyExists(path)))
                    throw new InvalidOperationException("无法确认这张便签的归属，请使用原账号打开。");
                SaveReceipt(snapshot, name, null);
            }
        }

        internal static void Claim(string name, string user)
        {
            // The full path is kept for the directory check, while name becomes the file name.
            string path = name; name = Path.GetFileName(path);
            if (!IsNoteName(name)) throw new InvalidDataException("便签文件名无效。");
            // The user is normalized to "D" form so it compares with stored owners. A non-GUID
            // throws FormatException.
            user = Guid.Parse(user).ToString("D");
            if (user == LocalOnlyOwner) throw new InvalidOperationException("账号归属无效。");
            lock (ownershipLock)
            {
                OwnershipSnapshot snapshot = Ownership;
                string activeUser = ActiveNotesAccount;
                bool activeNote = false;
                // With an active account, only that account's notes in the current directory can
                // be claimed.
                if (activeUser != null)
                {
                    activeNote = string.Equals(activeUser, user, StringComparison.OrdinalIgnoreCase)
                        && IsInCurrentNotesDirectory(path, name);
                    if (!activeNote)
                        throw new InvalidOperationException("只能同步当前账号保存目录中的便签。");
                }
                // Without an active account, a disallowed note is refused only when some evidence
                // or file exists for it.
                if (!activeNote && !AllowsExistingNote(snapshot, name, user)
                    && (snapshot.Owners.ContainsKey(name) || NoteFamilyExists(path)))
                    throw new InvalidOperationException("无法确认这张便签属于当前账号，已暂停同步。");
                // An account's active local table is authoritative when the note's historical account changed.
                string activeOwner;
                // An active note already recorded for another account is left unchanged, with no
                // receipt and no owners.json write.
                if (activeNote && snapshot.Owners.TryGetValue(name, out activeOwner)
                    && activeOwner != null && activeOwner != user)
                    return;
                EstablishCloudHistory(snapshot);
                SaveReceipt(snapshot, name, user);
                string owner;
                // owners.json is rewritten only when its entry for this note differs.
                if (snapshot.LegacyOwners.TryGetValue(name, out owner) && owner == user) return;
                // The merge starts from the legacy map and adds this note. Every non-empty Owners
                // entry then overrides, while null and conflict entries are left out. Only the
                // primary owners.json is written here.
                var merged = new Dictionary<string, string>(snapshot.LegacyOwners, StringComparer.OrdinalIgnoreCase);
                merged[name] = user;
                // The permanent record takes precedence over the compatibility index.
                foreach (KeyValuePair<string, string> pair in snapshot.Owners)
                    if (!string.IsNullOrEmpty(pair.Value)) merged[pair.Key] = pair.Value;
                Storage.WriteText(OwnersFile, JsonConvert.SerializeObject(merged));
                foreach (KeyValuePair<string, string> pair in merged) snapshot.LegacyOwners[pair.Key] = pair.Value;
            }
        }

        private static readonly object hashLock = new object();
        /// <summary>
        /// Keyed by full path, each value pairs the QuickStamp at hashing time with the hash
        /// result.
        /// </summary>
        private static readonly Dictionary<string, Tuple<string, string>> hashes = new Dictionary<string, Tuple<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns 64 lowercase hex characters.
        /// </summary>
        internal static string Hash(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
        internal static void ClearHashCache() { lock (hashLock) hashes.Clear(); }
        /// <summary>
        /// The path is normalized the same way FileHash keys its cache.
        /// </summary>
        internal static void InvalidateHash(string path) { if (path != null) lock (hashLock) hashes.Remove(Path.GetFullPath(path)); }

        /// <summary>
        /// Returns "&lt;sha256 hex&gt;:&lt;ThemeId&gt;". A cached value is reused only while the
        /// file's current stamp still matches the stored one.
        /// </summary>
        internal static string FileHash(string path)
        {
            path = Path.GetFullPath(path);
            string stamp = QuickStamp(path);
            // The cache itself carries the stamp, and theme is part of it, so every writer invalidates correctly.
            lock (hashLock)
            {
                Tuple<string, string> cached;
                if (hashes.TryGetValue(path, out cached) && cached.Item1 == stamp) return cached.Item2;
            }
            string hash;
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            // A file that changed while being read must not be cached as the state.
            if (stamp != QuickStamp(path)) throw new IOException("便签正在保存，稍后继续同步。");
            hash += ":" + Storage.Metadata(path).ThemeId;
            lock (hashLock)
            {
                // Past 1024 entries, the whole cache is cleared rather than trimmed.
                if (hashes.Count > 1024) hashes.Clear();
                hashes[path] = Tuple.Create(stamp, hash);
            }
            return hash;
        }
        internal static string QuickStamp(string path)
        {
            FileInfo file = new FileInfo(path);
            // The stamp is "length:write ticks:theme". A missing file gives an empty stamp, and
            // FileHash then fails when opening it.
            return file.Exists ? file.Length + ":" + file.LastWriteTimeUtc.Ticks + ":" + Storage.Metadata(path).ThemeId : "";
        }
    }
}
