// Stand-in for UnityEngine.RectTransform: a UI rectangle placed by anchors, pivot, anchored position and
// size delta within its parent's rectangle (a root canvas spans the screen).
using System;

namespace UnityEngine
{
    public sealed partial class RectTransform : Transform
    {
        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_AnchoredPosition = Vector2.zero;
        Vector2 m_SizeDelta = new Vector2(100f, 100f);
        Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }
        public enum Axis { Horizontal = 0, Vertical = 1 }

        public static event Action<RectTransform> reapplyDrivenProperties;

        public Vector2 anchorMin { get => m_AnchorMin; set { m_AnchorMin = value; Changed(); } }
        public Vector2 anchorMax { get => m_AnchorMax; set { m_AnchorMax = value; Changed(); } }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set { m_AnchoredPosition = value; Changed(); } }
        public Vector2 sizeDelta { get => m_SizeDelta; set { m_SizeDelta = value; Changed(); } }
        public Vector2 pivot { get => m_Pivot; set { m_Pivot = value; Changed(); } }

        public Vector3 anchoredPosition3D
        {
            get => new Vector3(m_AnchoredPosition.x, m_AnchoredPosition.y, localPosition.z);
            set
            {
                m_AnchoredPosition = new Vector2(value.x, value.y);
                Vector3 p = localPosition;
                p.z = value.z;
                localPosition = p;
                Changed();
            }
        }

        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                m_SizeDelta -= offset;
                m_AnchoredPosition += Vector2.Scale(offset, Vector2.one - m_Pivot);
                Changed();
            }
        }

        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                m_SizeDelta += offset;
                m_AnchoredPosition += Vector2.Scale(offset, m_Pivot);
                Changed();
            }
        }

        // The parent's rectangle size; a root with a Canvas fills the screen.
        Vector2 ParentSize
        {
            get
            {
                if (m_Parent is RectTransform p) return p.rect.size;
                return Vector2.zero;
            }
        }

        bool IsRootCanvas => !(m_Parent is RectTransform) && GetComponent<Canvas>() != null;

        public Rect rect
        {
            get
            {
                // The size of a root canvas here always comes from the screen size divided by
                // scaleFactor, whatever the Canvas renderMode; in Unity a world space root canvas
                // instead takes its size from its own sizeDelta.
                Vector2 size = IsRootCanvas
                    ? new Vector2(Screen.width, Screen.height) / Mathf.Max(0.0001f, GetComponent<Canvas>().scaleFactor)
                    : Vector2.Scale(ParentSize, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        void Changed()
        {
            // Keeps localPosition where the anchored position puts the pivot inside the parent's rectangle.
            if (m_Parent is RectTransform p)
            {
                Rect pr = p.rect;
                Vector2 anchorRef = new Vector2(
                    pr.x + pr.width * Mathf.LerpUnclamped(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x),
                    pr.y + pr.height * Mathf.LerpUnclamped(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y));
                Vector3 lp = m_LocalPosition;
                m_LocalPosition = new Vector3(anchorRef.x + m_AnchoredPosition.x, anchorRef.y + m_AnchoredPosition.y, lp.z);
            }
            hasChanged = true;
        }

        internal override void OnParentChanged() => Changed();

        public void ForceUpdateRectTransforms() => Changed();

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            // A null or too short array makes this stub return silently, while Unity logs an error
            // before returning; in both the array is left untouched.
            if (fourCornersArray == null || fourCornersArray.Length < 4) return;
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // As with GetLocalCorners, a null or short array returns here with no error logged,
            // unlike Unity, which logs one.
            if (fourCornersArray == null || fourCornersArray.Length < 4) return;
            GetLocalCorners(fourCornersArray);
            Matrix4x4 m = localToWorldMatrix;
            for (int i = 0; i < 4; i++) fourCornersArray[i] = m.MultiplyPoint3x4(fourCornersArray[i]);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 sd = m_SizeDelta;
            sd[i] = size - ParentSize[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
            sizeDelta = sd;
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            float anchor = end ? 1f : 0f;
            Vector2 min = m_AnchorMin, max = m_AnchorMax, sd = m_SizeDelta, ap = m_AnchoredPosition;
            min[axis] = anchor;
            max[axis] = anchor;
            sd[axis] = size;
            ap[axis] = end ? -inset - size * (1f - m_Pivot[axis]) : inset + size * m_Pivot[axis];
            m_AnchorMin = min;
            m_AnchorMax = max;
            m_SizeDelta = sd;
            m_AnchoredPosition = ap;
            Changed();
        }
    }
}
