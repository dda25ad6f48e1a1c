/*
 * Keeps up to five email/password pairs in a file under the storage root, encrypted with DPAPI for
 * the current user plus a fixed entropy value. Every public operation holds one lock and reads and
 * decrypts the whole file; Save and Remove then change the list and rewrite it. Incognito mode
 * turns every operation into a no-op or an empty result. A missing, undecryptable or malformed
 * file counts as empty, so the next save replaces it. Other storage errors abort Save and Remove,
 * so a file that could not be read is never overwritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace VelleTix.Windows.Settings
{
    using VelleTix.utils;

    internal sealed class RememberedLogin
    {
        public string Email { get; }
        public string Password { get; }

        /// <summary>
        /// Newtonsoft binds JSON properties to these constructor parameters by name,
        /// case-insensitively.
        /// </summary>
        [JsonConstructor]
        internal RememberedLogin(string email, string password)
        {
            Email = email;
            Password = password;
        }
    }

    internal static class RememberedLogins
    {
        /// <summary>
        /// Caps both the list returned on read and the list kept on save.
        /// </summary>
        private const int MaxEntries = 5;
        private static readonly object Gate = new object();
        /// <summary>
        /// Passed as DPAPI entropy. Unprotect needs the same bytes, so changing them makes existing
        /// files undecryptable, which reads treat as empty.
        /// </summary>
        private static readonly byte[] Purpose = Encoding.UTF8.GetBytes("VelleTix.RememberedLogins.v1");
        private static readonly StringComparer EmailComparer = StringComparer.OrdinalIgnoreCase;

        private static string PathName
        {
            get { return Path.Combine(Storage.Root, "cloud", "remembered-logins.dat"); }
        }

        internal static IReadOnlyList<RememberedLogin> Read()
        {
            lock (Gate)
            {
                List<RememberedLogin> entries;
                // Incognito mode, or a storage error while reading, yields an empty array.
                // Otherwise the caller gets the freshly built list.
                return Storage.Incognito || !TryReadEntries(PathName, out entries)
                    ? Array.Empty<RememberedLogin>() : entries;
            }
        }

        internal static void Save(string email, string password)
        {
            // Blank emails and empty passwords are ignored. The email is trimmed, but the password
            // is stored as given.
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password)) return;
            email = email.Trim();
            lock (Gate)
            {
                if (Storage.Incognito) return;
                string path = PathName;
                List<RememberedLogin> entries;
                // A storage read failure stops the save, so the file is not overwritten with a
                // list that lacks its previous entries.
                if (!TryReadEntries(path, out entries)) return;
                entries.RemoveAll(entry => EmailComparer.Equals(entry.Email, email));
                // The newest entry goes first. With five stored and a sixth new email, the new one
                // leads and Take drops the oldest at the end.
                entries.Insert(0, new RememberedLogin(email, password));
                WriteEntries(path, entries.Take(MaxEntries));
            }
        }

        internal static void Remove(string email)
        {
            if (string.IsNullOrWhiteSpace(email)) return;
            email = email.Trim();
            lock (Gate)
            {
                if (Storage.Incognito) return;
                string path = PathName;
                List<RememberedLogin> entries;
                if (!TryReadEntries(path, out entries)) return;
                // The file is rewritten only when at least one entry matched.
                if (entries.RemoveAll(entry => EmailComparer.Equals(entry.Email, email)) > 0)
                {
                    WriteEntries(path, entries);
                }
            }
        }

        private static bool TryReadEntries(string path, out List<RememberedLogin> entries)
        {
            // Starts empty so that the tolerated-failure paths return an empty list.
            entries = new List<RememberedLogin>();
            byte[] decrypted = null;
            try
            {
                byte[] protectedBytes = File.ReadAllBytes(path);
                decrypted = ProtectedData.Unprotect(protectedBytes, Purpose,
                    DataProtectionScope.CurrentUser);
                List<RememberedLogin> raw = JsonConvert.DeserializeObject<List<RememberedLogin>>(
                    Encoding.UTF8.GetString(decrypted));
                // Drops null or incomplete entries and keeps the first entry per email. The first
                // entry is the most recent, since entries are stored newest first, and GroupBy
                // keeps first-seen order. The result is capped at five.
                entries = (raw ?? Enumerable.Empty<RememberedLogin>())
                    .Where(entry => !string.IsNullOrWhiteSpace(entry?.Email)
                        && !string.IsNullOrEmpty(entry.Password))
                    .GroupBy(entry => entry.Email, EmailComparer)
                    .Take(MaxEntries)
                    .Select(entriesForEmail => entriesForEmail.First())
                    .ToList();
                return true;
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException
                || ex is CryptographicException || ex is JsonException)
            {
                // These failures mean the file is missing or unreadable as data, so reading
                // reports success with an empty list and a later save replaces the file.
                return true;
            }
            catch (Exception ex) when (IsStorageError(ex))
            {
                return false;
            }
            finally
            {
                // Zeroes the decrypted byte buffer whether decoding succeeded or not.
                if (decrypted != null) Array.Clear(decrypted, 0, decrypted.Length);
            }
        }

        private static void WriteEntries(string path, IEnumerable<RememberedLogin> entries)
        {
            byte[] json = null;
            try
            {
                json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(entries));
                byte[] encrypted = ProtectedData.Protect(json, Purpose,
                    DataProtectionScope.CurrentUser);
                // The encrypted bytes are written through Storage.Write, which supplies the path
                // the callback writes to.
                Storage.Write(path, temp => File.WriteAllBytes(temp, encrypted), false);
            }
            catch (Exception ex) when (IsStorageError(ex)) { }
            finally
            {
                if (json != null) Array.Clear(json, 0, json.Length);
            }
        }

        private static bool IsStorageError(Exception error)
        {
            return error is IOException || error is UnauthorizedAccessException
                || error is System.Security.SecurityException || error is CryptographicException
                || error is JsonException;
        }
    }
}
