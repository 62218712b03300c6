// Stand-in for Unity's UnityEngine.Canvas, CanvasGroup and RectOffset (UI root and layout helpers, no rendering).
namespace UnityEngine
{
    public class Canvas : Behaviour
    {
        // Unity brings every pending layout up to date here (and before each frame is drawn): the grids place their children and fit their size.
        public static void ForceUpdateCanvases()
        {
            UnityEngine.UI.GridLayoutGroup.RebuildAll();
        }
    }

    public class CanvasGroup : Behaviour
    {
        float m_Alpha = 1f;

        public float alpha
        {
            get { return m_Alpha; }
            set { m_Alpha = System.Math.Clamp(value, 0f, 1f); }
        }

        // When false, the Selectables below this object are not interactable (see Selectable.IsInteractable).
        public bool interactable = true;
    }

    public class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;

        public RectOffset()
        {
        }

        public int horizontal { get { return left + right; } }
        public int vertical { get { return top + bottom; } }
    }
}
