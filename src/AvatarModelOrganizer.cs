/*
 * Finds, loads and caches avatar models kept as folders under a base path, one model file per
 * folder. Loading is lazy: the first request for a folder starts a coroutine that imports the
 * model a frame later and reports it through a callback. Later requests get the cached model.
 * Subclasses fix only the file extension, the type name used in messages and the importer.
 */
using System.Collections;
using System.IO.Compression;
using UnityEngine;

// What ObjOrganizer and VRMOrganizer share: an avatar is a folder <base>/<name>/ holding a model file of the organizer's type.
public class AvatarModelOrganizer : MonoBehaviour
{
    private readonly string extension;
    private readonly string modelType;
    private readonly Func<string, GameObject> importer;
    private readonly Dictionary<string, GameObject> models = new Dictionary<string, GameObject>();

    protected AvatarModelOrganizer(string extension, string modelType, Func<string, GameObject> importer)
    {
        this.extension = extension;
        this.modelType = modelType;
        this.importer = importer;
    }

    public void CheckForAvatarModels(string basePath, Action<List<string>, string> onLoaded)
    {
        // Reports at once, with full folder paths; a missing base path gives an empty list.
        onLoaded(Directory.Exists(basePath) ? Directory.GetDirectories(basePath).Where(HasModel).ToList() : new List<string>(), modelType);
    }

    public GameObject GetModel(string folder, Action<string, GameObject> onLoaded)
    {
        GameObject model;
        if (!models.TryGetValue(folder, out model))
        {
            // The null placeholder keeps a second request from starting another load. Callers get
            // null until the model is in, and a failed load leaves the null, so it is not tried
            // again.
            models[folder] = null;
            StartCoroutine(LoadModel(folder, onLoaded));
        }
        return model;
    }

    private IEnumerator LoadModel(string folder, Action<string, GameObject> onLoaded)
    {
        // Waiting a frame means onLoaded is never called from inside GetModel itself.
        yield return null;
        // Only the first matching file is imported; a folder left with none makes the index throw.
        GameObject model = importer(Directory.GetFiles(folder, "*." + extension)[0]);
        if (model == null)
        {
            Debug.LogError("No " + modelType + " model could be loaded from " + folder);
            yield break;
        }
        // The cached model stays hidden; users show copies of it.
        model.SetActive(false);
        models[folder] = model;
        onLoaded(folder, model);
    }

    public string SaveModelFromZip(string basePath, string name, byte[] zip)
    {
        string folder = Path.Combine(basePath, name);
        // Existing files are overwritten. Only the folder's top level is checked, so a model
        // inside a subfolder of the zip counts as none and gives null.
        ZipFile.ExtractToDirectory(new MemoryStream(zip), folder, true);
        return HasModel(folder) ? folder : null;
    }

    private bool HasModel(string folder)
    {
        return Directory.GetFiles(folder, "*." + extension).Length > 0;
    }
}
