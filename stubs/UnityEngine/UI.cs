// Stand-in for Unity's UnityEngine.UI components (state and layout maths the scripts read back; no rendering, no input dispatch).
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        Color m_Color = new Color(1f, 1f, 1f, 1f);

        public virtual Color color
        {
            get { return m_Color; }
            set { m_Color = value; }
        }

        public RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }
    }

    public class Image : Graphic
    {
        public Sprite sprite;

        float m_FillAmount = 1f;

        public float fillAmount
        {
            get { return m_FillAmount; }
            set { m_FillAmount = Math.Clamp(value, 0f, 1f); }
        }

        // The rect takes the pixel size of the sprite (anchors collapsed so that sizeDelta is the size).
        public void SetNativeSize()
        {
            RectTransform rt = rectTransform;
            if (sprite == null || rt == null)
                return;
            rt.anchorMax = rt.anchorMin;
            // Unity divides the sprite rect's size by the image's pixelsPerUnit; this stub uses
            // the width and height unscaled, which agrees with Unity only when that ratio is 1.
            rt.sizeDelta = new Vector2(sprite.rect.width, sprite.rect.height);
        }
    }

    public class RawImage : Graphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
    }

    public class Text : Graphic
    {
        string m_Text = "";

        public string text
        {
            get { return m_Text; }
            set { m_Text = value ?? ""; }
        }

        public int fontSize = 14;
    }

    public struct ColorBlock
    {
        public Color normalColor;
        public Color pressedColor;
        public Color disabledColor;
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable = true;

        // A struct: reading gives a copy, changes take effect when assigned back (as in Unity).
        public ColorBlock colors = new ColorBlock
        {
            normalColor = new Color(1f, 1f, 1f, 1f),
            pressedColor = new Color(200f / 255f, 200f / 255f, 200f / 255f, 1f),
            disabledColor = new Color(200f / 255f, 200f / 255f, 200f / 255f, 128f / 255f)
        };

        Image m_Image;

        // The target graphic; when not set, the Image on the same GameObject.
        public Image image
        {
            get
            {
                if (m_Image == null)
                    m_Image = GetComponent<Image>();
                return m_Image;
            }
            set { m_Image = value; }
        }

        // interactable, and no enabled CanvasGroup above it (or on it) turns interaction off.
        public virtual bool IsInteractable()
        {
            if (!interactable)
                return false;
            // Unity stops this climb at a CanvasGroup whose ignoreParentGroups is set; this stub
            // checks every ancestor regardless.
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled && !group.interactable)
                    return false;
            }
            return true;
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        // What a click/tap on the button does in Unity: onClick runs only if the button is active, enabled and interactable.
        public void Press()
        {
            if (!IsActive() || !IsInteractable())
                return;
            onClick.Invoke();
        }
    }

    public class InputField : Selectable
    {
        string m_Text = "";

        public string text
        {
            get { return m_Text; }
            set { m_Text = value ?? ""; }
        }
    }

    public class Slider : Selectable
    {
        float m_Value;

        public float minValue = 0f;
        public float maxValue = 1f;

        public float value
        {
            get { return m_Value; }
            set { m_Value = Math.Clamp(value, Math.Min(minValue, maxValue), Math.Max(minValue, maxValue)); }
        }
    }

    public class Scrollbar : Selectable
    {
        float m_Value;
        float m_Size = 0.2f;

        public float value
        {
            get { return m_Value; }
            set { m_Value = Math.Clamp(value, 0f, 1f); }
        }

        public float size
        {
            get { return m_Size; }
            set { m_Size = Math.Clamp(value, 0f, 1f); }
        }
    }

    public class ScrollRect : UIBehaviour
    {
        public RectTransform content;
        public RectTransform viewport;
        public bool horizontal = true;
        public bool vertical = true;
        public Scrollbar horizontalScrollbar;
        public Scrollbar verticalScrollbar;

        public class ScrollRectEvent : UnityEvent<Vector2>
        {
        }

        public ScrollRectEvent onValueChanged = new ScrollRectEvent();

        bool m_HasBounds;
        Rect m_PrevView;
        Rect m_PrevContent;

        // The visible area: the viewport, or the ScrollRect's own rect when there is none.
        RectTransform viewRect
        {
            get { return viewport != null ? viewport : transform as RectTransform; }
        }

        public float horizontalNormalizedPosition
        {
            get { return GetNormalizedPosition(0); }
            set { SetNormalizedPosition(value, 0); }
        }

        public float verticalNormalizedPosition
        {
            get { return GetNormalizedPosition(1); }
            set { SetNormalizedPosition(value, 1); }
        }

        static float Size(Rect r, int axis)
        {
            return axis == 0 ? r.width : r.height;
        }

        static float Min(Rect r, int axis)
        {
            return axis == 0 ? r.xMin : r.yMin;
        }

        // Content layout first (Unity rebuilds pending layout before reading bounds), then the view and content extents on the axis,
        // both in the space of the content's parent (the viewport in a normal scroll view).
        bool GetBounds(int axis, out float viewMin, out float viewSize, out float contentMin, out float contentSize)
        {
            viewMin = viewSize = contentMin = contentSize = 0f;
            RectTransform view = viewRect;
            if (content == null || view == null)
                return false;

            GridLayoutGroup grid = content.GetComponent<GridLayoutGroup>();
            if (grid != null)
                grid.SetLayout();

            Rect viewR = view.rect;
            viewMin = Min(viewR, axis);
            viewSize = Size(viewR, axis);

            RectTransform parent = content.parent as RectTransform;
            if (parent == null)
                parent = view;
            Rect parentR = parent.rect;
            contentMin = Min(parentR, axis) + Size(parentR, axis) * content.anchorMin[axis]
                + content.anchoredPosition[axis] - content.sizeDelta[axis] * content.pivot[axis];
            contentSize = Size(content.rect, axis);
            return true;
        }

        float GetNormalizedPosition(int axis)
        {
            float viewMin, viewSize, contentMin, contentSize;
            if (!GetBounds(axis, out viewMin, out viewSize, out contentMin, out contentSize))
                return 0f;
            if (contentSize <= viewSize)
                return viewMin > contentMin ? 1f : 0f;
            return (viewMin - contentMin) / (contentSize - viewSize);
        }

        // As Unity's LateUpdate: onValueChanged when the view or the content (after its layout) moved or changed size since the last time.
        void LateUpdate()
        {
            float viewMinX, viewSizeX, contentMinX, contentSizeX, viewMinY, viewSizeY, contentMinY, contentSizeY;
            if (!GetBounds(0, out viewMinX, out viewSizeX, out contentMinX, out contentSizeX)
                || !GetBounds(1, out viewMinY, out viewSizeY, out contentMinY, out contentSizeY))
                return;
            Rect view = new Rect(viewMinX, viewMinY, viewSizeX, viewSizeY);
            Rect contentBounds = new Rect(contentMinX, contentMinY, contentSizeX, contentSizeY);
            if (m_HasBounds && view == m_PrevView && contentBounds == m_PrevContent)
                return;
            m_HasBounds = true;
            m_PrevView = view;
            m_PrevContent = contentBounds;
            onValueChanged.Invoke(new Vector2(GetNormalizedPosition(0), GetNormalizedPosition(1)));
        }

        // Moves content.anchoredPosition so that the given fraction of the hidden part lies before the view (0 = left/bottom, 1 = right/top).
        void SetNormalizedPosition(float value, int axis)
        {
            float viewMin, viewSize, contentMin, contentSize;
            if (!GetBounds(axis, out viewMin, out viewSize, out contentMin, out contentSize))
                return;
            float hidden = contentSize - viewSize;
            float newContentMin = viewMin - value * hidden;
            float delta = newContentMin - contentMin;
            if (Math.Abs(delta) > 0.01f)
            {
                Vector2 position = content.anchoredPosition;
                position[axis] += delta;
                content.anchoredPosition = position;
            }

            Scrollbar bar = axis == 0 ? horizontalScrollbar : verticalScrollbar;
            if (bar != null)
            {
                bar.size = contentSize > 0f ? Math.Clamp(viewSize / contentSize, 0f, 1f) : 1f;
                bar.value = value;
            }
        }
    }

    public class GridLayoutGroup : UIBehaviour
    {
        public enum Constraint
        {
            Flexible = 0,
            FixedColumnCount = 1,
            FixedRowCount = 2
        }

        static readonly List<GridLayoutGroup> s_All = new List<GridLayoutGroup>();

        public RectOffset padding = new RectOffset();
        public Vector2 cellSize = new Vector2(100f, 100f);
        public Vector2 spacing = Vector2.zero;
        public Constraint constraint = Constraint.Flexible;

        int m_ConstraintCount = 2;

        public int constraintCount
        {
            get { return m_ConstraintCount; }
            set { m_ConstraintCount = Math.Max(1, value); }
        }

        public GridLayoutGroup()
        {
            s_All.Add(this);
        }

        // Canvas.ForceUpdateCanvases: every live grid lays out its children.
        internal static void RebuildAll()
        {
            s_All.RemoveAll(g => g == null);
            foreach (GridLayoutGroup grid in s_All.ToArray())
            {
                if (grid.enabled)
                    grid.SetLayout();
            }
        }

        // Cells from the upper left corner, row by row (Unity's defaults: startCorner UpperLeft, startAxis Horizontal, childAlignment UpperLeft).
        // The grid's own rect then fits the cells along the axis it grows on (as the ContentSizeFitter of a scroll view's content does):
        // the width for FixedRowCount, the height otherwise.
        public void SetLayout()
        {
            RectTransform rt = transform as RectTransform;
            if (rt == null)
                return;

            List<RectTransform> children = new List<RectTransform>();
            foreach (Transform child in transform)
            {
                RectTransform childRT = child as RectTransform;
                if (childRT != null && child.gameObject.activeSelf)
                    children.Add(childRT);
            }

            int count = children.Count;
            int columns;
            int rows;
            if (constraint == Constraint.FixedColumnCount)
            {
                columns = constraintCount;
                rows = (count + columns - 1) / columns;
            }
            else if (constraint == Constraint.FixedRowCount)
            {
                rows = constraintCount;
                columns = (count + rows - 1) / rows;
            }
            else
            {
                float width = rt.rect.width - padding.horizontal + spacing.x;
                columns = Math.Max(1, (int)Math.Floor((width + 0.001f) / (cellSize.x + spacing.x)));
                rows = (count + columns - 1) / columns;
            }

            if (constraint == Constraint.FixedRowCount)
                SetSize(rt, 0, padding.horizontal + columns * cellSize.x + Math.Max(0, columns - 1) * spacing.x);
            else
                SetSize(rt, 1, padding.vertical + rows * cellSize.y + Math.Max(0, rows - 1) * spacing.y);

            int perRow = Math.Max(1, columns);
            for (int i = 0; i < count; i++)
            {
                RectTransform child = children[i];
                float x = padding.left + (cellSize.x + spacing.x) * (i % perRow);
                float y = padding.top + (cellSize.y + spacing.y) * (i / perRow);
                child.anchorMin = new Vector2(0f, 1f);
                child.anchorMax = new Vector2(0f, 1f);
                child.sizeDelta = cellSize;
                child.anchoredPosition = new Vector2(x + cellSize.x * child.pivot.x, -y - cellSize.y * (1f - child.pivot.y));
            }
        }

        static void SetSize(RectTransform rt, int axis, float size)
        {
            RectTransform parent = rt.parent as RectTransform;
            float parentSize = 0f;
            if (parent != null)
                parentSize = axis == 0 ? parent.rect.width : parent.rect.height;
            Vector2 sizeDelta = rt.sizeDelta;
            sizeDelta[axis] = size - parentSize * (rt.anchorMax[axis] - rt.anchorMin[axis]);
            rt.sizeDelta = sizeDelta;
        }
    }

    public class LayoutElement : UIBehaviour
    {
        public float preferredWidth = -1f;
        public float preferredHeight = -1f;
    }

    public class CanvasScaler : UIBehaviour
    {
        public Vector2 referenceResolution = new Vector2(800f, 600f);
    }

    public class AspectRatioFitter : UIBehaviour
    {
        public float aspectRatio = 1f;
    }
}
