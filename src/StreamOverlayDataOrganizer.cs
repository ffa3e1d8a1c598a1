/*
 * Locates avatar model storage under the app's persistent data folder and reads a model's
 * data.json, giving null when that file is absent.
 */
using UnityEngine;

public class StreamOverlayDataOrganizer
{
    public static string GetAvatarModelBasePath()
    {
        return UtilString.CombinePaths(Application.persistentDataPath, "AvatarModels");
    }

    public StreamOverlayAvatarModelData LoadAvatarModelData(string avatarModelName, string modelType)
    {
        string path = UtilString.CombinePaths(GetAvatarModelBasePath(), avatarModelName, "data.json");
        return File.Exists(path) ? JsonUtility.FromJson<StreamOverlayAvatarModelData>(File.ReadAllText(path)) : null;
    }
}
