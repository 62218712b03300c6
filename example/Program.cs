/*
 * Boot prepares the data folder and UnityHost, registers the scene builders, builds the main scene
 * and runs ten frames. Main then passes standard input to Command a line at a time until the input
 * ends or UnityHost asks to quit. Each input command runs one frame after acting. Objects are
 * found by name or slash path through Candidates, active ones first, and show prints a subtree
 * with one summary per component from Describe and its helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

// The start: what Unity does for the app. Builds the main scene, registers the avatar/background scenes and prop prefabs,
// runs the frame loop and feeds it typed input (one command a line).
public static class App
{
    public const string Usage = "commands: click NAME | key KEY | tap [X Y] | type NAME TEXT | frames N | show NAME   (NAME: an object name, or A/B: B below A)";

    public static void Boot(string persistentDataPath)
    {
        Directory.CreateDirectory(persistentDataPath);
        UnityHost.Reset(persistentDataPath, FindSourceFolder());
        UnityHost.SetScreen(720, 1280, 320f);
        MainScript.RunWithoutCpp = false;
        // Registration happens before MainScene.Build, so the shader property lists and builders
        // are already in place when the main scene and its first ten frames run.
        PlaceholderScenes.Register();
        MainScene.Build();
        Frames(10);
    }

    static string FindSourceFolder()
    {
        // Walks up from the executable's folder, checking each ancestor for
        // src/Assembly-CSharp.csproj, and throws once it passes the filesystem root.
        for (DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "src", "Assembly-CSharp.csproj")))
                return Path.Combine(dir.FullName, "src");
        }
        throw new DirectoryNotFoundException("src/Assembly-CSharp.csproj not found above " + AppContext.BaseDirectory);
    }

    // One typed command; an exception thrown by what it calls is logged and the loop goes on, as Unity does.
    public static void Command(string line)
    {
        try
        {
            Run(line);
        }
        catch (Exception e)
        {
            // The exception is kept in UnityHost.Exceptions and also written with its stack trace
            // to standard error.
            UnityHost.Exceptions.Add(e);
            Console.Error.WriteLine(e.GetType().Name + " in " + line + ": " + e.Message + Environment.NewLine + e.StackTrace);
        }
    }

    static void Run(string line)
    {
        // Splitting drops empty entries, so runs of spaces act as one; a blank line or one
        // starting with # does nothing.
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words[0].StartsWith("#"))
            return;
        // arg is null for a bare command; the finders then match nothing, so a bare "click" prints
        // "no button ".
        string arg = words.Length > 1 ? words[1] : null;
        switch (words[0])
        {
            case "click":
                Button button = Find<Button>(arg);
                if (button == null) { Console.WriteLine("no button " + arg); return; }
                button.Press();
                Frames(1);
                break;
            case "key":
                // Key names match KeyCode members case-insensitively; an unknown or missing name
                // throws, and Command logs it.
                UnityHost.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), arg, true));
                Frames(1);
                break;
            case "tap":
                // Without two coordinates the tap goes to the screen centre.
                UnityHost.Tap(words.Length > 2 ? new Vector2(float.Parse(words[1]), float.Parse(words[2])) : new Vector2(Screen.width / 2f, Screen.height / 2f));
                Frames(1);
                break;
            case "type":
                InputField field = Find<InputField>(arg);
                if (field == null) { Console.WriteLine("no input field " + arg); return; }
                // The text is every word after the field name joined by single spaces, so "type
                // Name a   b" sets "a b".
                field.text = string.Join(" ", words.Skip(2));
                Frames(1);
                break;
            case "frames":
                // A bare "frames" runs one frame, and a count of 0 or less runs none.
                Frames(arg == null ? 1 : int.Parse(arg));
                break;
            case "show":
                GameObject go = Find(arg);
                if (go == null) { Console.WriteLine("no object " + arg); return; }
                Show(go.transform, 0);
                break;
            default:
                Console.WriteLine(Usage);
                break;
        }
    }

    static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
            UnityHost.Frame();
    }

    // An object by name or "A/B/C" (C below B below A); active objects first.
    public static GameObject Find(string path)
    {
        // OrderBy is stable, so among objects of equal activity the one that comes first in
        // UnityHost.AllObjects wins.
        return Candidates(path).FirstOrDefault();
    }

    // The first object of that name (or path) with the component on it or below it.
    public static T Find<T>(string path) where T : Component
    {
        // Select is lazy, so the search stops at the first candidate whose subtree holds a T.
        return Candidates(path).Select(FindIn<T>).FirstOrDefault(c => c != null);
    }

    static IEnumerable<GameObject> Candidates(string path)
    {
        if (string.IsNullOrEmpty(path))
            return Enumerable.Empty<GameObject>();
        string[] names = path.Split('/');
        // Objects are filtered by the last name, and then the other names are checked against
        // their ancestors.
        return UnityHost.AllObjects().Where(g => g.name == names[names.Length - 1] && PathEndsWith(g.transform, names))
            .OrderBy(g => g.activeInHierarchy ? 0 : 1);
    }

    // The component on the object or, failing that, the first one below it.
    static T FindIn<T>(GameObject go) where T : Component
    {
        // The search is depth-first: the object's own component wins, then each child's whole
        // subtree in child order before the next child.
        if (go == null)
            return null;
        T found = go.GetComponent<T>();
        foreach (Transform child in go.transform)
        {
            if (found != null)
                break;
            found = FindIn<T>(child.gameObject);
        }
        return found;
    }

    // The object's name is the last one; the others name ancestors, in order (not necessarily parent by parent).
    static bool PathEndsWith(Transform t, string[] names)
    {
        // Matches names from the second-to-last backwards while climbing parents, skipping
        // ancestors that don't match. "AvatarRoot/BipJaw" matches BipJaw through model, Character
        // and BipHead, and a one-name path starts at i = -1 and always matches.
        int i = names.Length - 2;
        for (t = t.parent; t != null && i >= 0; t = t.parent)
        {
            if (t.name == names[i])
                i--;
        }
        return i < 0;
    }

    static void Show(Transform t, int depth)
    {
        StringBuilder line = new StringBuilder();
        // Each level adds two spaces of indent; " (inactive)" follows the object's own flag, not
        // its parents'. Components whose Describe returns null add nothing.
        line.Append(' ', depth * 2).Append(t.name).Append(t.gameObject.activeSelf ? "" : " (inactive)");
        foreach (Component c in t.gameObject.GetComponents<Component>())
        {
            string value = Describe(c);
            if (value != null)
                line.Append(" | ").Append(value);
        }
        Console.WriteLine(line);
        foreach (Transform child in t)
            Show(child, depth + 1);
    }

    static string Describe(Component c)
    {
        // The first matching case wins, so RectTransform must stay before Transform and the
        // specific Behaviour types before the Behaviour case.
        switch (c)
        {
            case Text text: return "Text \"" + text.text.Replace("\n", "\\n") + "\"";
            case InputField input: return "InputField \"" + input.text + "\"";
            case Button button: return "Button" + (button.interactable ? "" : " not interactable");
            case Image image: return "Image " + image.color + (image.sprite != null ? " " + image.sprite.name : "") + (image.fillAmount < 1f ? " fill " + image.fillAmount : "");
            case RawImage raw: return "RawImage " + raw.color + (raw.texture != null ? " " + raw.texture.width + "x" + raw.texture.height : "");
            case Slider slider: return "Slider " + slider.value;
            case CheckBox check: return "CheckBox " + (check.IsOn ? "on" : "off");
            case Animator animator: return DescribeAnimator(animator);
            case LAppModelProxy proxy: return DescribeLive2D(proxy);
            case Renderer renderer: return DescribeMaterials(renderer);
            case Camera camera: return "Camera" + (camera.enabled ? "" : " disabled") + " at " + camera.transform.position + " fov " + camera.fieldOfView;
            // A RectTransform at anchored position zero returns null and is left off the line.
            case RectTransform rect: return rect.anchoredPosition == Vector2.zero ? null : "pos " + rect.anchoredPosition;
            case Transform transform: return DescribeTransform(transform);
            case Behaviour behaviour: return behaviour.GetType().Name + (behaviour.enabled ? "" : " disabled");
            default: return c.GetType().Name;
        }
    }

    static string DescribeTransform(Transform transform)
    {
        Vector3 p = transform.localPosition, r = transform.localRotation.eulerAngles;
        // Uses local values. Position is printed to three decimals, and rotation only when the
        // three angles' summed distance from zero exceeds 0.01 degrees, so BipHead shows "rot (0,
        // 180, 0)" while 359.999 counts as 0. Returns null when neither part is printed.
        string s = p == Vector3.zero ? "" : "pos (" + p.x.ToString("0.###") + ", " + p.y.ToString("0.###") + ", " + p.z.ToString("0.###") + ")";
        if (Off(r.x) + Off(r.y) + Off(r.z) > 0.01f)
            s += " rot (" + r.x.ToString("0.#") + ", " + r.y.ToString("0.#") + ", " + r.z.ToString("0.#") + ")";
        return s.Length > 0 ? s.Trim() : null;
    }

    static float Off(float degrees)
    {
        // Folds any angle into 0..360 and returns its distance from the nearest multiple of 360:
        // -90 becomes 270, then 90.
        float a = ((degrees % 360f) + 360f) % 360f;
        return Math.Min(a, 360f - a);
    }

    static string DescribeAnimator(Animator animator)
    {
        StringBuilder s = new StringBuilder("Animator" + (animator.enabled ? "" : " disabled"));
        foreach (AnimatorControllerParameter p in animator.parameters)
        {
            // Only bool and float parameters are listed; other types are skipped.
            if (p.type == AnimatorControllerParameterType.Bool)
                s.Append(' ').Append(p.name).Append('=').Append(animator.GetBool(p.name));
            else if (p.type == AnimatorControllerParameterType.Float)
                s.Append(' ').Append(p.name).Append('=').Append(animator.GetFloat(p.name).ToString("0.###"));
        }
        // Layer 0 is skipped, and other layers appear only with a non-zero weight.
        for (int i = 1; i < animator.layerCount; i++)
        {
            float weight = animator.GetLayerWeight(i);
            if (weight != 0f)
                s.Append(' ').Append(animator.GetLayerName(i)).Append(":w=").Append(weight.ToString("0.###"));
        }
        return s.ToString();
    }

    // The parameters Avatar2D drives.
    static readonly string[] Live2DParameters =
    {
        "PARAM_ANGLE_X", "PARAM_ANGLE_Y", "PARAM_ANGLE_Z", "PARAM_BODY_ANGLE_X", "PARAM_EYE_L_OPEN", "PARAM_EYE_R_OPEN",
        "PARAM_EYE_BALL_X", "PARAM_EYE_BALL_Y", "PARAM_BROW_L_Y", "PARAM_BROW_R_Y", "PARAM_MOUTH_OPEN_Y", "PARAM_MOUTH_FORM"
    };

    static string DescribeLive2D(LAppModelProxy proxy)
    {
        // Without a model only the path and "(no model)" are shown; otherwise each listed
        // parameter is looked up by index on the underlying model and printed to three decimals.
        StringBuilder s = new StringBuilder("LAppModelProxy" + (proxy.enabled ? "" : " disabled") + " " + proxy.path);
        LAppModel model = proxy.GetModel();
        if (model == null)
            return s.Append(" (no model)").ToString();
        foreach (string name in Live2DParameters)
            s.Append(' ').Append(name).Append('=').Append(model.getLive2DModel().getParamFloat(model.getLive2DModel().getParamIndex(name)).ToString("0.###"));
        return s.ToString();
    }

    static readonly string[] ColourProperties = { "_Color", "_MainColor", "_SecondaryColor", "_AmbientDiffuse" };

    static string DescribeMaterials(Renderer renderer)
    {
        StringBuilder s = new StringBuilder(renderer.GetType().Name);
        foreach (Material m in renderer.sharedMaterials)
        {
            // Null material slots are skipped. A colour is printed only when HasProperty finds it,
            // so with the lists PlaceholderScenes.Register declares, an FR_Standard material shows
            // _MainColor and _AmbientDiffuse.
            if (m == null)
                continue;
            s.Append(" [").Append(m.name).Append(' ').Append(m.shader != null ? m.shader.name : "no shader");
            foreach (string property in ColourProperties)
            {
                if (m.HasProperty(property))
                    s.Append(' ').Append(property).Append('=').Append(m.GetColor(property));
            }
            s.Append(']');
        }
        // Lists uv4 x values for skinned meshes that have any; the avatar body prints nine zeros.
        if (renderer is SkinnedMeshRenderer skin && skin.sharedMesh != null && skin.sharedMesh.uv4.Length > 0)
            s.Append(" uv4.x=").Append(string.Join(",", skin.sharedMesh.uv4.Select(v => v.x.ToString("0.###"))));
        return s.ToString();
    }
}

public static class Program
{
    public static void Main(string[] args)
    {
        // Persistent data goes to the first argument, or to PersistentData under the working
        // folder. The loop ends at the end of input or once UnityHost.QuitRequested is set, and
        // UnityHost.Quit then runs.
        App.Boot(args.Length > 0 ? args[0] : Path.Combine(Environment.CurrentDirectory, "PersistentData"));
        string line;
        while (!UnityHost.QuitRequested && (line = Console.ReadLine()) != null)
            App.Command(line);
        UnityHost.Quit();
    }
}
