using System;
using System.IO;
using UnityEngine;

public static class SaveSystem
{
    public static string saveFile = "PlayerData";
    
    private static string SavePath => Path.Combine(Application.persistentDataPath, saveFile + ".json");

    public static T LoadFile<T>() where T : class
    {
        string path = SavePath;

        T temp;

        if (File.Exists(path))
        {
            try
            {
                temp = JsonUtils.ToDeSerialize<T>(File.ReadAllText(path));
            }
            catch (Exception e)
            {
                // Returns null so the caller creates a new profile instead of running on partial
                // data.
                Debug.LogError($"Deserialize error: {e.Message}\n Old file is backed up and a new one will be created: {saveFile + ".json"}");
                // Preserve the corrupt file for manual recovery instead of silently overwriting it.
                BackupInvalidSave(path);
                return null;
            }
        }
        else
        {
            Debug.LogError($"Dosya bulunamadı: {path}");
            return null;
        }

        return temp;
    }

    public static void SaveFile<T>()
    {
        if (StateManager.PlayerData == null)
            return;

        string path = SavePath;
        // The temp file sits beside the save so Replace and Move stay on the same volume.
        string temp = path + ".tmp";

        // Write to a temp file first, then swap it in atomically. Writing the main save in
        // place would risk destroying the user's last good data if anything fails mid-write.
        try
        {
            File.WriteAllText(temp, JsonUtils.ToJson(StateManager.PlayerData, "unknown"));

            try
            {
                if (File.Exists(path))
                {
                    // Passing null as the backup path keeps no extra copy of the old save.
                    File.Replace(temp, path, null);
                }
                else
                {
                    File.Move(temp, path);
                }
            }
            catch (PlatformNotSupportedException)
            {
                // File.Replace is unavailable on some platforms (e.g. Android). Fall back to
                // delete + move, so a failure here still can not clobber the temp copy.
                File.Delete(path);
                File.Move(temp, path);
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"Save failed, keeping previous save on disk: {e.Message}");
        }
    }

    /// <summary>
    /// Returns false when no save existed, letting callers tell nothing-deleted from deleted.
    /// </summary>
    public static bool Delete()
    {
        string path = SavePath;
        if(FileCheck())
        {
            File.Delete(path);
            Debug.Log("Delete: " + saveFile + ".json  ");
            return true;
        }

        return false;
    }

    public static bool FileCheck()
    {
        string path = SavePath;

        return File.Exists(path);
    }

    // Move a corrupt save aside (with a timestamp) so it can be recovered later, rather than
    // being silently replaced by a fresh save on the next write.
    private static void BackupInvalidSave(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        string directory = Path.GetDirectoryName(path);
        string name = Path.GetFileNameWithoutExtension(path);
        string ext = Path.GetExtension(path);
        // Second-level timestamp keeps repeated failures from colliding, e.g.
        // PlayerData.invalid-20240101120000.json.
        string backupPath = Path.Combine(directory, $"{name}.invalid-{DateTime.Now:yyyyMMddHHmmss}{ext}");
        File.Move(path, backupPath);
    }
}

/// <summary>
/// Saved inside PlayerData, so field names here are part of the save format too.
/// </summary>
public class SettingsData
{
    public string languageCode;
    public bool IsFullscreen;
    public bool IsVsync;
    public string resolution;
    /// <summary>
    /// Volumes use a 0 to 1 scale, with new profiles starting at 0.5.
    /// </summary>
    public float Volume_Gameplay;
    public float Volume_Music;
    public bool IsMuted;
    public bool IsAutoUseAbilitiesEnabled;
    public bool IsAutoPlay;
}
