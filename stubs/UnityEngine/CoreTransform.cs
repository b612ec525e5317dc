// Stand-in for the Unity engine: the position, rotation and scale of a scene object in its hierarchy.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform() { }
        internal Transform parentT;
        internal List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentT == null ? m : parentT.localToWorldMatrix * m;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parentT == null ? value : parentT.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        /// <summary>
        /// This property is read-only in the stub. Unity's Transform.right can also be set.
        /// </summary>
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up { get => rotation * Vector3.up; set {
                // The shortest rotation that turns the world up onto the value.
                Vector3 to = value.normalized, axis = Vector3.Cross(Vector3.up, to);
                float angle = Mathf.Atan2(axis.magnitude, Vector3.Dot(Vector3.up, to)) * Mathf.Rad2Deg;
                rotation = axis.sqrMagnitude < 1e-12f ? (to.y < 0 ? Quaternion.AngleAxis(180, Vector3.right) : Quaternion.identity) : Quaternion.AngleAxis(angle, axis);
            } }
        /// <summary>
        /// This member is internal and read-only here. Unity's Transform.forward is public and can
        /// be set.
        /// </summary>
        internal Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);

        public void LookAt(Vector3 worldPosition)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 1e-10f) rotation = Quaternion.LookRotation(d, Vector3.up);
        }

        // The scale along each of this object's own axes in the world (skew dropped), as the engine's lossy scale.
        Vector3 LossyScale()
        {
            Matrix4x4 m = localToWorldMatrix; Quaternion r = Quaternion.Inverse(rotation);
            return new Vector3((r * m.MultiplyVector(Vector3.right)).x, (r * m.MultiplyVector(Vector3.up)).y, (r * m.MultiplyVector(Vector3.forward)).z);
        }

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentT || (p != null && p.IsChildOf(this))) return;
            Vector3 wp = position, ws = LossyScale(); Quaternion wr = rotation; bool wasActive = go.activeInHierarchy;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                Vector3 ps = p == null ? Vector3.one : p.LossyScale();
                localScale = new Vector3(ps.x == 0 ? 0 : ws.x / ps.x, ps.y == 0 ? 0 : ws.y / ps.y, ps.z == 0 ? 0 : ws.z / ps.z);
            }
            if (go.activeInHierarchy != wasActive) EngineLoop.RefreshTree(go);
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.parentT) if (t == parent) return true;
            return false;
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.children.Find(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
    }
}
