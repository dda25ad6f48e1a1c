/*
 * Saves the paths of currently open notes to "open-notes.json" under the storage root and reads
 * them back so they can be reopened. Read keeps only existing ".rtf" files directly inside the
 * configured notes folder that CloudStore.CanShow accepts, and drops case-insensitive duplicates.
 * The Exiting and Restoring flags suppress saving while the app shuts down or reopens notes.
 * Incognito mode disables both reading and saving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace VelleTix.utils;

internal static class DesktopSession
{
    static string? lastSaved;
    internal static bool Exiting, Restoring;
    static string PathName => Path.Combine(Storage.Root, "open-notes.json");

    internal static List<string>? Read()
    {
        // The backup is checked too, because ReadJson can fall back to it when the main file is
        // gone.
        if (Storage.Incognito || (!File.Exists(PathName) && !File.Exists(PathName + ".bak"))) return null;
        try
        {
            // Combining with "." and normalising makes "C:\Notes\" compare equal to the "C:\Notes"
            // that GetDirectoryName returns.
            var directory = Path.GetFullPath(Path.Combine(InitConfig.GetConfigValue("notesPath"), "."));
            return Storage.ReadJson<List<string>>(PathName, () => new List<string>())
                .Where(p => !string.IsNullOrEmpty(p) && string.Equals(Path.GetDirectoryName(Path.GetFullPath(p)), directory, StringComparison.OrdinalIgnoreCase)
                    && p.EndsWith(".rtf", StringComparison.OrdinalIgnoreCase) && File.Exists(p) && CloudStore.CanShow(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (Exception ex) { Program.LogError(ex); return null; }
    }

    internal static void RememberOpenPaths(IEnumerable<string> openPaths)
    {
        if (Storage.Incognito || Exiting || Restoring) return;
        try
        {
            var json = JsonConvert.SerializeObject(openPaths.ToList());
            // An unchanged list is not rewritten. lastSaved is updated only after a successful
            // write, so a failed write is retried on the next call.
            if (json == lastSaved && File.Exists(PathName)) return;
            Storage.WriteText(PathName, json);
            lastSaved = json;
        }
        catch (Exception ex) { Program.LogError(ex); }
    }
}
