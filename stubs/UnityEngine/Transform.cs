// Stand-in for Unity's Transform and RectTransform: a parent/child hierarchy of local position,
// rotation and scale, with world values computed through the parents.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        [System.NonSerialized] internal Transform parentInternal;
        [System.NonSerialized] internal List<Transform> children = new List<Transform>();
        private Vector3 localPosition_;
        private Quaternion localRotation_ = Quaternion.identity;
        private Vector3 localScale_ = Vector3.one;

        internal void CopyFrom(Transform old)
        {
            localPosition_ = old.localPosition_;
            localRotation_ = old.localRotation_;
            localScale_ = old.localScale_;
            parentInternal = old.parentInternal;
            if (parentInternal != null) parentInternal.children[parentInternal.children.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (Transform child in children) child.parentInternal = this;
        }

        internal IEnumerable<Transform> SelfAndDescendants()
        {
            yield return this;
            foreach (Transform child in children.ToArray())
                foreach (Transform t in child.SelfAndDescendants()) yield return t;
        }

        internal void SetParentInternal(Transform parent)
        {
            if (parentInternal != null) parentInternal.children.Remove(this);
            parentInternal = parent;
            if (parent != null) parent.children.Add(this);
        }

        public Transform parent { get { return parentInternal; } set { SetParent(value, true); } }
        public Transform root { get { Transform t = this; while (t.parentInternal != null) t = t.parentInternal; return t; } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 p = position; Quaternion r = rotation; Vector3 s = lossyScale;
            SetParentInternal(parent);
            if (!worldPositionStays) return;
            position = p; rotation = r;
            Vector3 ps = parent != null ? parent.lossyScale : Vector3.one;
            localScale_ = new Vector3(Div(s.x, ps.x), Div(s.y, ps.y), Div(s.z, ps.z));
        }

        private static float Div(float a, float b) { return b == 0f ? a : a / b; }

        public Vector3 localPosition { get { return localPosition_; } set { localPosition_ = value; } }
        public Vector3 localScale { get { return localScale_; } set { localScale_ = value; } }

        public Vector3 position
        {
            get { return parentInternal == null ? localPosition_ : parentInternal.TransformPoint(localPosition_); }
            set { localPosition_ = parentInternal == null ? value : parentInternal.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parentInternal == null ? localRotation_ : parentInternal.rotation * localRotation_; }
            set { localRotation_ = parentInternal == null ? value : Quaternion.Inverse(parentInternal.rotation) * value; }
        }

        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }

        public Vector3 lossyScale
        {
            get { return parentInternal == null ? localScale_ : Vector3.Scale(parentInternal.lossyScale, localScale_); }
        }

        public Vector3 forward { get { return rotation * Vector3.forward; } }

        public Vector3 TransformPoint(Vector3 point)
        {
            return position + rotation * Vector3.Scale(lossyScale, point);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            Vector3 s = lossyScale;
            return new Vector3(Div(local.x, s.x), Div(local.y, s.y), Div(local.z, s.z));
        }

        /// <summary>
        /// This stub matches only the names of direct children, so "a/b" finds nothing, while Unity
        /// reads a slash-separated name as a path down through the children.
        /// </summary>
        public Transform Find(string name)
        {
            foreach (Transform child in children) if (child.gameObject.name == name) return child;
            return null;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set { Vector2 max = offsetMax; sizeDelta = max - value; anchoredPosition = value + Vector2.Scale(sizeDelta, pivot); }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set { Vector2 min = offsetMin; sizeDelta = value - min; anchoredPosition = min + Vector2.Scale(sizeDelta, pivot); }
        }

        /// <summary>The rectangle in local space: the parent's size between the anchors plus sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                Vector2 parentSize = parentInternal is RectTransform p ? p.rect.size : Vector2.zero;
                Vector2 size = Vector2.Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }
}
