// Stand-in for Unity's Camera, Graphics, RenderSettings, Gizmos and camera side components (projection maths and image-effect chain, no drawing).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();

        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public float depth;
        public Color backgroundColor = new Color(0f, 0f, 0f, 0f);
        public RenderTexture targetTexture;
        [NonSerialized] Dictionary<CameraEvent, List<CommandBuffer>> m_CommandBuffers = new Dictionary<CameraEvent, List<CommandBuffer>>();
        [NonSerialized] List<RenderTexture> m_ImageBuffers = new List<RenderTexture>();

        // The camera being rendered (set during RenderCameras), else null.
        public static Camera current { get; internal set; }

        // The first enabled camera on an active GameObject tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (Camera c in Live())
                    if (c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        // Enabled cameras of the running scene's active GameObjects, in creation order.
        static List<Camera> Live()
        {
            List<Camera> result = new List<Camera>();
            foreach (GameObject go in GameObject.s_All.ToArray())
            {
                if (go == null || !go.IsLive) continue;
                foreach (Camera c in go.GetComponents<Camera>())
                    if (c.IsLive()) result.Add(c);
            }
            return result;
        }

        bool IsLive()
        {
            return this != null && enabled && gameObject != null && gameObject.IsLive;
        }

        int OutputWidth { get { return targetTexture != null ? targetTexture.width : Screen.width; } }
        int OutputHeight { get { return targetTexture != null ? targetTexture.height : Screen.height; } }

        /// <summary>
        /// Always the whole output in this stub, which has no viewport rect; in Unity it follows
        /// Camera.rect.
        /// </summary>
        public Rect pixelRect { get { return new Rect(0f, 0f, OutputWidth, OutputHeight); } }

        /// <summary>
        /// Read-only and always taken from the output size here; Unity's aspect can also be
        /// assigned.
        /// </summary>
        public float aspect
        {
            get
            {
                int h = OutputHeight;
                return h > 0 ? (float)OutputWidth / h : 1f;
            }
        }

        float TanHalfFov { get { return (float)Math.Tan(fieldOfView * 0.5 * Math.PI / 180.0); } }

        // x, y in pixels (origin bottom-left), z = distance in front of the camera in world units.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float t = TanHalfFov;
            float nx = local.x / (local.z * t * aspect);
            float ny = local.y / (local.z * t);
            Rect r = pixelRect;
            return new Vector3(r.x + (nx + 1f) * 0.5f * r.width, r.y + (ny + 1f) * 0.5f * r.height, local.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Rect r = pixelRect;
            float nx = r.width > 0f ? (position.x - r.x) / r.width * 2f - 1f : 0f;
            float ny = r.height > 0f ? (position.y - r.y) / r.height * 2f - 1f : 0f;
            float t = TanHalfFov, z = position.z;
            Vector3 local = new Vector3(nx * t * aspect * z, ny * t * z, z);
            return transform.position + transform.rotation * local;
        }

        // Ray from the near plane through the screen point, away from the camera.
        public Ray ScreenPointToRay(Vector3 position)
        {
            Vector3 origin = ScreenToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            return new Ray(origin, (origin - transform.position).normalized);
        }

        /// <summary>
        /// Buffers are only stored in this stub and RenderOnce never executes them; Unity runs them
        /// at the given camera event.
        /// </summary>
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            List<CommandBuffer> list;
            if (!m_CommandBuffers.TryGetValue(evt, out list))
            {
                list = new List<CommandBuffer>();
                m_CommandBuffers[evt] = list;
            }
            list.Add(buffer);
        }

        public CommandBuffer[] GetCommandBuffers(CameraEvent evt)
        {
            List<CommandBuffer> list;
            return m_CommandBuffers.TryGetValue(evt, out list) ? list.ToArray() : new CommandBuffer[0];
        }

        // Render step of the frame: every enabled camera on an active GameObject, by depth.
        internal static void RenderCameras()
        {
            List<Camera> cams = Live().OrderBy(c => c.depth).ToList();
            foreach (Camera c in cams)
                if (c.IsLive()) c.RenderOnce();
        }

        // OnPreRender, OnRenderObject (all enabled components), OnPostRender, then the OnRenderImage chain of the camera's enabled MonoBehaviours.
        void RenderOnce()
        {
            current = this;
            try
            {
                MonoBehaviour[] behaviours = gameObject.GetComponents<MonoBehaviour>();
                CallAll(behaviours, "OnPreRender");
                UnityHost.SendOnRenderObject();
                CallAll(behaviours, "OnPostRender");

                List<MonoBehaviour> filters = new List<MonoBehaviour>();
                foreach (MonoBehaviour b in gameObject.GetComponents<MonoBehaviour>())
                    if (b != null && b.enabled && Find(b.GetType(), "OnRenderImage") != null) filters.Add(b);

                if (filters.Count == 0)
                {
                    if (targetTexture != null) targetTexture.Fill(backgroundColor);
                    return;
                }

                // Without drawing, the rendered image is the cleared background.
                RenderTexture source = ImageBuffer(0);
                source.Fill(backgroundColor);
                for (int i = 0; i < filters.Count; i++)
                {
                    RenderTexture dest = i == filters.Count - 1 ? targetTexture : ImageBuffer(i + 1);
                    if (filters[i] != null)
                        UnityHost.Invoke(filters[i], Find(filters[i].GetType(), "OnRenderImage"), new object[] { source, dest });
                    source = dest;
                }
            }
            finally
            {
                current = null;
            }
        }

        RenderTexture ImageBuffer(int index)
        {
            int w = OutputWidth, h = OutputHeight;
            while (m_ImageBuffers.Count <= index) m_ImageBuffers.Add(null);
            RenderTexture rt = m_ImageBuffers[index];
            if (rt == null || rt.width != w || rt.height != h)
            {
                rt = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32);
                rt.name = name + " image " + index;
                m_ImageBuffers[index] = rt;
            }
            return rt;
        }

        static void CallAll(MonoBehaviour[] behaviours, string method)
        {
            foreach (MonoBehaviour b in behaviours)
            {
                if (b == null || !b.enabled) continue;
                MethodInfo m = Find(b.GetType(), method);
                if (m != null) UnityHost.Invoke(b, m, null);
            }
        }

        // The message method of that name (private too, base classes too): OnRenderImage(RenderTexture, RenderTexture), others without parameters.
        static MethodInfo Find(Type type, string method)
        {
            lock (s_Methods)
            {
                MethodInfo found;
                if (s_Methods.TryGetValue((type, method), out found)) return found;
                for (Type t = type; t != null && found == null; t = t.BaseType)
                {
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name != method) continue;
                        ParameterInfo[] p = m.GetParameters();
                        bool ok = method == "OnRenderImage"
                            ? p.Length == 2 && p[0].ParameterType == typeof(RenderTexture) && p[1].ParameterType == typeof(RenderTexture)
                            : p.Length == 0;
                        if (ok)
                        {
                            found = m;
                            break;
                        }
                    }
                }
                s_Methods[(type, method)] = found;
                return found;
            }
        }
    }

    public class GUILayer : Behaviour
    {
    }

    public class FlareLayer : Behaviour
    {
    }

    /// <summary>
    /// An empty component in this stub; Unity's AudioListener receives the scene's audio.
    /// </summary>
    public class AudioListener : Behaviour
    {
    }

    public class Graphics
    {
        // Copies source's pixels into dest (scaled when sizes differ; the material's shader is not run). dest null = the screen: nothing kept.
        public static void Blit(Texture source, RenderTexture dest)
        {
            Blit(source, dest, null);
        }

        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
            RenderTexture.active = dest;
            if (dest == null) return;
            dest.CopyFrom(source);
        }
    }

    public class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0f, 0f, 0f, 1f);
    }

    public class Gizmos
    {
        /// <summary>
        /// Draws nothing in this stub; Unity draws the line while gizmos are drawn in the Scene
        /// view.
        /// </summary>
        public static void DrawLine(Vector3 from, Vector3 to)
        {
        }
    }
}
