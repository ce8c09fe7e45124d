// Stand-in for UnityEngine's Transform and RectTransform: parent and children, and the RectTransform
// layout relations (anchors, pivot, sizeDelta, offsets, rect, world corners without rotation or scale).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localScale { get; set; } = Vector3.one;

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Quaternion rotation
        {
            get => _parent != null ? _parent.rotation * localRotation : localRotation;
            // Assigns the world rotation straight to localRotation without removing the parent's
            // rotation, unlike Unity, which converts it into the parent's space.
            set => localRotation = value;
        }

        public Transform parent
        {
            get => _parent;
            set => SetParent(value);
        }

        public Transform root => _parent == null ? this : _parent.root;

        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        /// <summary>
        /// worldPositionStays is ignored, unlike Unity, which adjusts the local values so that the
        /// world transform is kept when it is true.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            if (_parent == newParent)
            {
                return;
            }

            bool before = gameObject.activeInHierarchy;
            Detach();
            _parent = newParent;
            if (newParent != null)
            {
                newParent.Children.Add(this);
                gameObject.Scene.Roots.Remove(gameObject);
                gameObject.Scene = newParent.gameObject.Scene;
            }
            else
            {
                gameObject.Scene.Roots.Add(gameObject);
            }

            if (before != gameObject.activeInHierarchy)
            {
                Lifecycle.HierarchyActivationChanged(gameObject, !before);
            }
        }

        internal void Detach()
        {
            if (_parent != null)
            {
                _parent.Children.Remove(this);
                _parent = null;
                gameObject.Scene.Roots.Add(gameObject);
            }
        }

        internal void TakeOver(Transform old)
        {
            _parent = old._parent;
            if (_parent != null)
            {
                _parent.Children[_parent.Children.IndexOf(old)] = this;
            }

            Children.AddRange(old.Children);
            foreach (Transform child in Children)
            {
                child._parent = this;
            }

            localScale = old.localScale;
            localRotation = old.localRotation;
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t._parent)
            {
                if (t == ancestor)
                {
                    return true;
                }
            }

            return false;
        }
    }

    public sealed class RectTransform : Transform
    {
        /// <summary>The size of a root Canvas, as a 1920×1080 screen.</summary>
        public static readonly Vector2 ScreenSize = new Vector2(1920f, 1080f);

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 shift = value - offsetMin;
                sizeDelta -= shift;
                anchoredPosition += Vector2.Scale(shift, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 shift = value - offsetMax;
                sizeDelta += shift;
                anchoredPosition += Vector2.Scale(shift, pivot);
            }
        }

        private RectTransform ParentRect => parent as RectTransform;

        private Vector2 Size
        {
            get
            {
                RectTransform p = ParentRect;
                if (p == null)
                {
                    return gameObject.GetComponent<Canvas>() != null ? ScreenSize : sizeDelta;
                }

                return Vector2.Scale(anchorMax - anchorMin, p.Size) + sizeDelta;
            }
        }

        /// <summary>Lower-left corner in world space.</summary>
        private Vector2 WorldMin
        {
            get
            {
                RectTransform p = ParentRect;
                if (p == null)
                {
                    return gameObject.GetComponent<Canvas>() != null ? Vector2.zero : anchoredPosition - Vector2.Scale(sizeDelta, pivot);
                }

                Vector2 anchorPoint = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                Vector2 pivotInParent = Vector2.Scale(anchorPoint, p.Size) + anchoredPosition;
                return p.WorldMin + pivotInParent - Vector2.Scale(Size, pivot);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = Size;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            Vector2 min = WorldMin;
            Vector2 size = Size;
            corners[0] = new Vector3(min.x, min.y, 0f);
            corners[1] = new Vector3(min.x, min.y + size.y, 0f);
            corners[2] = new Vector3(min.x + size.x, min.y + size.y, 0f);
            corners[3] = new Vector3(min.x + size.x, min.y, 0f);
        }
    }
}
