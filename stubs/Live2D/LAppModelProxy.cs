// Stand-in for the Live2D Cubism 2 sample's LAppModelProxy component (makes the model of its model file, no rendering).
using System.IO;
using UnityEngine;

public class LAppModelProxy : MonoBehaviour
{
    public string path = "";
    public AssetBundle bundle = null;
    public GameObject InputSurface = null;

    private LAppModel model = null;
    private string modelPath = null;

    // the model of the current path, made on first use; null while the path is empty or its file is missing
    public LAppModel GetModel()
    {
        if (string.IsNullOrEmpty(path) || path == modelPath)
        {
            return model;
        }

        modelPath = path;
        model = null;
        if (ModelFileExists())
        {
            model = new LAppModel();
        }
        else
        {
            Debug.LogError("Live2D model file not found: " + path);
        }
        return model;
    }

    private bool ModelFileExists()
    {
        if (bundle == null)
        {
            return File.Exists(path);
        }

        foreach (string name in bundle.GetAllAssetNames())
        {
            if (name.EndsWith(path.ToLowerInvariant()))
            {
                return true;
            }
        }
        return false;
    }
}
