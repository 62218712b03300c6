// Stand-in for the Live2D Cubism 2 sample's LAppModelProxy component (makes the model of its model file, no rendering).
// A .model.json file's "init_param" list ([{"id": "PARAM_EYE_L_OPEN", "value": 1}, ...]) sets those parameters when the model loads.
using System.IO;
using System.Text.Json;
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
        string text = ReadModelFile();
        if (text != null)
        {
            model = new LAppModel();
            if (path.EndsWith(".json"))
            {
                SetInitParams(model.getLive2DModel(), text);
            }
        }
        else
        {
            Debug.LogError("Live2D model file not found: " + path);
        }
        return model;
    }

    private string ReadModelFile()
    {
        if (bundle == null)
        {
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        foreach (string name in bundle.GetAllAssetNames())
        {
            if (name.EndsWith(path.ToLowerInvariant()))
            {
                TextAsset asset = bundle.LoadAsset<TextAsset>(name);
                return asset != null ? asset.text : null;
            }
        }
        return null;
    }

    private static void SetInitParams(live2d.ALive2DModel live2DModel, string json)
    {
        using (JsonDocument settings = JsonDocument.Parse(json))
        {
            JsonElement initParams;
            if (!settings.RootElement.TryGetProperty("init_param", out initParams))
            {
                return;
            }
            foreach (JsonElement param in initParams.EnumerateArray())
            {
                live2DModel.setParamFloat(live2DModel.getParamIndex(param.GetProperty("id").GetString()), param.GetProperty("value").GetSingle());
            }
        }
    }
}
