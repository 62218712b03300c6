// Stand-in for Unity's UnityEngine.Transform and RectTransform (engine API, no rendering): hierarchy, local/world placement, UI rects.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        internal Vector3 m_LocalPosition = Vector3.zero;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;

        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value, true);
        }

        public int childCount => m_Children.Count;

        public Transform GetChild(int index) => m_Children[index];

        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < m_Children.Count; i++) yield return m_Children[i];
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_Parent) return;
            Vector3 position = this.position;
            Quaternion rotation = this.rotation;
            Vector3 scale = lossyScale;
            SetParentRaw(parent, -1);
            if (worldPositionStays)
            {
                this.position = position;
                this.rotation = rotation;
                localScale = parent == null ? scale : Div(scale, parent.lossyScale);
            }
            UnityHost.UpdateActivation(gameObject);
        }

        // Re-links in the hierarchy only (index -1 = last).
        internal void SetParentRaw(Transform parent, int index)
        {
            if (m_Parent != null) m_Parent.m_Children.Remove(this);
            m_Parent = parent;
            if (parent != null)
            {
                if (index < 0 || index > parent.m_Children.Count) parent.m_Children.Add(this);
                else parent.m_Children.Insert(index, this);
            }
        }

        static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);

        List<GameObject> Siblings()
        {
            var list = new List<GameObject>();
            if (m_Parent != null)
                foreach (Transform t in m_Parent.m_Children) list.Add(t.gameObject);
            else
                foreach (GameObject go in GameObject.s_All)
                    if (go.transform.m_Parent == null && go.isPrefab == gameObject.isPrefab) list.Add(go);
            return list;
        }

        /// <summary>
        /// For a root this counts every root object in GameObject.s_All that has the same isPrefab
        /// flag, in creation order and across all scenes; Unity counts only the root objects of the
        /// object's own scene.
        /// </summary>
        public int GetSiblingIndex() => Siblings().IndexOf(gameObject);

        // Among the children of the parent (root objects keep their order).
        public void SetSiblingIndex(int index)
        {
            // Unity also reorders a root object among the roots of its scene; in this stub the
            // call does nothing for a root.
            if (m_Parent == null) return;
            Transform p = m_Parent;
            p.m_Children.Remove(this);
            p.m_Children.Insert(System.Math.Clamp(index, 0, p.m_Children.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        // Path of child names "a/b" below this transform, inactive children included.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in t.m_Children)
                    if (child.gameObject.name == part)
                    {
                        next = child;
                        break;
                    }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public Transform FindChild(string n) => Find(n);

        public virtual Vector3 localPosition
        {
            get => m_LocalPosition;
            set => m_LocalPosition = value;
        }

        public Quaternion localRotation
        {
            get => m_LocalRotation;
            set => m_LocalRotation = value;
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set => m_LocalScale = value;
        }

        public Vector3 position
        {
            get => m_Parent == null ? localPosition : m_Parent.TransformPoint(localPosition);
            set => localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => m_LocalRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 right => rotation * Vector3.right;

        public Vector3 up => rotation * Vector3.up;

        public Vector3 forward => rotation * Vector3.forward;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, m_LocalRotation, m_LocalScale);
                return m_Parent == null ? local : m_Parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);

        // Euler degrees about the local axes (Space.Self).
        public void Rotate(float xAngle, float yAngle, float zAngle)
        {
            m_LocalRotation = m_LocalRotation * Quaternion.Euler(xAngle, yAngle, zAngle);
        }

        // Turns position and rotation about the world axis through point.
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }

        internal virtual void CopyFrom(Transform src)
        {
            m_LocalPosition = src.m_LocalPosition;
            m_LocalRotation = src.m_LocalRotation;
            m_LocalScale = src.m_LocalScale;
        }

        // AddComponent<RectTransform>() on an object with a plain Transform: the RectTransform takes its place.
        internal void ReplaceWithRectTransform()
        {
            var rt = new RectTransform();
            rt.m_GameObject = gameObject;
            rt.m_LocalRotation = m_LocalRotation;
            rt.m_LocalScale = m_LocalScale;
            int index = m_Parent != null ? m_Parent.m_Children.IndexOf(this) : -1;
            Transform p = m_Parent;
            SetParentRaw(null, -1);
            rt.SetParentRaw(p, index);
            foreach (Transform child in m_Children) child.m_Parent = rt;
            rt.m_Children.AddRange(m_Children);
            m_Children.Clear();
            rt.localPosition = m_LocalPosition;
            gameObject.m_Components[0] = rt;
            m_Destroyed = true;
        }
    }

    public sealed class RectTransform : Transform
    {
        internal Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        internal Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        internal Vector2 m_AnchoredPosition = Vector2.zero;
        internal Vector2 m_SizeDelta = new Vector2(100f, 100f);
        internal Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin
        {
            get => m_AnchorMin;
            set => m_AnchorMin = value;
        }

        public Vector2 anchorMax
        {
            get => m_AnchorMax;
            set => m_AnchorMax = value;
        }

        // Position of the pivot relative to the anchors' reference point.
        public Vector2 anchoredPosition
        {
            get => m_AnchoredPosition;
            set => m_AnchoredPosition = value;
        }

        // Size minus the size the anchors span in the parent's rect.
        public Vector2 sizeDelta
        {
            get => m_SizeDelta;
            set => m_SizeDelta = value;
        }

        public Vector2 pivot
        {
            get => m_Pivot;
            set => m_Pivot = value;
        }

        public Vector2 offsetMin
        {
            get => new Vector2(m_AnchoredPosition.x - m_SizeDelta.x * m_Pivot.x, m_AnchoredPosition.y - m_SizeDelta.y * m_Pivot.y);
            set
            {
                Vector2 c = value - offsetMin;
                m_SizeDelta -= c;
                m_AnchoredPosition += new Vector2(c.x * (1f - m_Pivot.x), c.y * (1f - m_Pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get => new Vector2(m_AnchoredPosition.x + m_SizeDelta.x * (1f - m_Pivot.x), m_AnchoredPosition.y + m_SizeDelta.y * (1f - m_Pivot.y));
            set
            {
                Vector2 c = value - offsetMax;
                m_SizeDelta += c;
                m_AnchoredPosition += new Vector2(c.x * m_Pivot.x, c.y * m_Pivot.y);
            }
        }

        // The rect in local space around the pivot: size = parent size * (anchorMax - anchorMin) + sizeDelta;
        // at a root: sizeDelta, or for a Canvas the screen size (divided by the canvas scale, as Unity sizes it).
        public Rect rect
        {
            get
            {
                Vector2 size = m_SizeDelta;
                if (m_Parent == null && gameObject.GetComponent<Canvas>() != null)
                    size = new Vector2(Screen.width / (m_LocalScale.x == 0f ? 1f : m_LocalScale.x), Screen.height / (m_LocalScale.y == 0f ? 1f : m_LocalScale.y));
                else if (m_Parent is RectTransform p)
                {
                    Rect pr = p.rect;
                    size = new Vector2(pr.width * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x, pr.height * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y);
                }
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        // Point in the parent's space that anchoredPosition is measured from.
        Vector2 AnchorReference()
        {
            if (!(m_Parent is RectTransform p)) return Vector2.zero;
            Rect pr = p.rect;
            return new Vector2(pr.x + pr.width * (m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x),
                pr.y + pr.height * (m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y));
        }

        public override Vector3 localPosition
        {
            get
            {
                Vector2 r = AnchorReference();
                return new Vector3(r.x + m_AnchoredPosition.x, r.y + m_AnchoredPosition.y, m_LocalPosition.z);
            }
            set
            {
                Vector2 r = AnchorReference();
                m_AnchoredPosition = new Vector2(value.x - r.x, value.y - r.y);
                m_LocalPosition = new Vector3(0f, 0f, value.z);
            }
        }

        internal override void CopyFrom(Transform src)
        {
            base.CopyFrom(src);
            if (src is RectTransform r)
            {
                m_AnchorMin = r.m_AnchorMin;
                m_AnchorMax = r.m_AnchorMax;
                m_AnchoredPosition = r.m_AnchoredPosition;
                m_SizeDelta = r.m_SizeDelta;
                m_Pivot = r.m_Pivot;
            }
        }
    }
}
