// Stand-in for UnityEngine (Transform, RectTransform), written from this plugin's calls.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World = 0, Self = 1 }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentField;
        internal List<Transform> children = new List<Transform>();
        private Vector3 localPositionField = Vector3.zero;
        private Quaternion localRotationField = Quaternion.identity;
        private Vector3 localScaleField = Vector3.one;

        internal void TakeOver(Transform old)
        {
            parentField = old.parentField;
            if (parentField != null) parentField.children[parentField.children.IndexOf(old)] = this;
            children = old.children;
            foreach (Transform c in children) c.parentField = this;
            localPositionField = old.localPositionField;
            localRotationField = old.localRotationField;
            localScaleField = old.localScaleField;
            old.children = new List<Transform>();
            old.parentField = null;
        }

        public Vector3 localPosition { get => localPositionField; set => localPositionField = value; }
        public Quaternion localRotation { get => localRotationField; set => localRotationField = value.normalized; }
        public Vector3 localScale { get => localScaleField; set => localScaleField = value; }
        public Vector3 localEulerAngles { get => localRotationField.eulerAngles; set => localRotationField = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => parentField == null ? localPositionField : parentField.localToWorldMatrix.MultiplyPoint3x4(localPositionField);
            set => localPositionField = parentField == null ? value : parentField.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => parentField == null ? localRotationField : parentField.rotation * localRotationField;
            set => localRotationField = (parentField == null ? value : Quaternion.Inverse(parentField.rotation) * value).normalized;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// Multiplies the scales axis by axis and ignores every rotation in the chain. Unity's
        /// lossyScale takes parent rotation into account, so the two differ under rotated parents
        /// with non-uniform scale. The rescale in SetParent rests on the same product.
        /// </summary>
        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = localScaleField;
                for (Transform t = parentField; t != null; t = t.parentField) s = Vector3.Scale(s, t.localScaleField);
                return s;
            }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(localPositionField, localRotationField, localScaleField);
                return parentField == null ? m : parentField.localToWorldMatrix * m;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);
        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = localRotationField * q;
            else rotation = q * rotation;
        }
        public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(new Vector3(xAngle, yAngle, zAngle), Space.Self);
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo) => Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);
        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);
        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self) localRotation = localRotationField * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        // ---- hierarchy ----
        public Transform parent { get => parentField; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.parentField != null) t = t.parentField; return t; } }
        public int childCount => children.Count;

        public void SetParent(Transform parent) => SetParent(parent, true);
        /// <summary>
        /// No cycle check in this stub: a descendant passed as p becomes the parent and loops the
        /// hierarchy. Unity refuses such a parent with an error.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this) return;
            if (ReferenceEquals(p, null) || p.destroyed) p = null;
            if (p == parentField) return;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            bool wasActive = gameObjectField.activeInHierarchy;
            parentField?.children.Remove(this);
            parentField = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                localScaleField = new Vector3(ps.x != 0f ? scale.x / ps.x : scale.x, ps.y != 0f ? scale.y / ps.y : scale.y, ps.z != 0f ? scale.z / ps.z : scale.z);
            }
            bool nowActive = gameObjectField.activeInHierarchy;
            if (!wasActive && nowActive) gameObjectField.Activate();
            else if (wasActive && !nowActive) gameObjectField.Deactivate();
        }

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= children.Count) throw new UnityException("Transform child out of bounds");
            return children[index];
        }
        /// <summary>
        /// A root always gives 0 in this stub. Unity gives its index among its scene's root
        /// objects.
        /// </summary>
        public int GetSiblingIndex() => parentField == null ? 0 : parentField.children.IndexOf(this);
        /// <summary>
        /// Does nothing on a root in this stub, where Unity reorders the scene's roots.
        /// </summary>
        public void SetSiblingIndex(int index)
        {
            if (parentField == null) return;
            List<Transform> list = parentField.children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.parentField)
                if (t == parent) return true;
            return false;
        }

        // Path lookup "a/b/c" among descendants, one level per segment.
        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in current.children)
                    if (!IsNull(c) && c.gameObjectField.name == part) { next = c; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }
        public Transform FindChild(string n) => Find(n);

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        /// <summary>
        /// Unity's enum also has Vertical = 1. This stub has only Horizontal.
        /// </summary>
        public enum Axis { Horizontal = 0 }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get => new Vector2(localPosition.x, localPosition.y); set => localPosition = new Vector3(value.x, value.y, localPosition.z); }
        public Vector3 anchoredPosition3D { get => localPosition; set => localPosition = value; }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }
        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta;
                if (parentField is RectTransform p)
                {
                    Vector2 ps = p.rect.size;
                    size += Vector2.Scale(anchorMax - anchorMin, ps);
                }
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }
}
