/*
 * Save and Open both work on Folder and report through their callback before they return, and a
 * null callback is skipped. A failed read or write shows up as Failed plus a warning in the log
 * rather than an exception.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Where settings files are saved and opened: the "Settings" folder under the persistent data
/// path. Open takes the newest file there; with none it counts as cancelled.
/// </summary>
public static class SettingsFileDialog
{
    public enum Result
    {
        Saved,
        Opened,
        Cancelled,
        Failed,
    }

    /// <summary>
    /// This is recomputed on each read, so Save and Open always resolve the same path.
    /// </summary>
    public static string Folder => Path.Combine(Application.persistentDataPath, "Settings");

    public static void Save(UserConfigs owner, string fileName, string text, Action<Result> done)
    {
        Result result;
        try
        {
            // This does nothing when the folder already exists, and it lets the first save
            // succeed.
            Directory.CreateDirectory(Folder);
            // A file with the same name is overwritten.
            File.WriteAllText(Path.Combine(Folder, fileName), text);
            result = Result.Saved;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            Debug.LogWarning($"[WARNING][SettingsFileDialog][Save] {e.Message}");
            result = Result.Failed;
        }
        done?.Invoke(result);
    }

    public static void Open(UserConfigs owner, Action<Result, string> done)
    {
        // Only *.json files count, newest last-write time first; for example, with a.json written
        // before b.json this picks b.json. A missing folder or no match gives null.
        string newest = Directory.Exists(Folder)
            ? Directory.GetFiles(Folder, "*.json").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
            : null;
        if (newest == null)
        {
            done?.Invoke(Result.Cancelled, null);
            return;
        }
        try
        {
            // On a read error the callback gets Failed and null instead of the text.
            done?.Invoke(Result.Opened, File.ReadAllText(newest));
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            Debug.LogWarning($"[WARNING][SettingsFileDialog][Open] {e.Message}");
            done?.Invoke(Result.Failed, null);
        }
    }
}
