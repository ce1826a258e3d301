// Stand-in for the engine's Transform: the parent/child tree, local and world placement, and the
// conversions between them.
using System.Collections;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        Vector3 localPos, localScl = Vector3.one;
        Quaternion localRot = Quaternion.identity;
        internal Transform parentT;
        internal readonly System.Collections.Generic.List<Transform> children = new();

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value.normalized; }
        public Vector3 localScale { get => localScl; set => localScl = value; }
        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root => parentT ? parentT.root : this;
        /// <summary>
        /// Enumerates a copy of the child list taken when the loop starts, so children reparented
        /// during the loop are still visited; Unity walks the live children by index.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Matrix4x4 localToWorldMatrix =>
            parentT ? parentT.localToWorldMatrix * Matrix4x4.TRS(localPos, localRot, localScl) : Matrix4x4.TRS(localPos, localRot, localScl);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentT ? parentT.localToWorldMatrix.MultiplyPoint3x4(localPos) : localPos;
            set => localPos = parentT ? parentT.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }
        public Quaternion rotation
        {
            get => parentT ? parentT.rotation * localRot : localRot;
            set => localRotation = parentT ? Quaternion.Inverse(parentT.rotation) * value : value;
        }
        public Vector3 lossyScale => parentT ? Vector3.Scale(parentT.lossyScale, localScl) : localScl;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            if (newParent == parentT) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            Engine.ChangeActivity(gameObject, () =>
            {
                parentT?.children.Remove(this);
                parentT = newParent;
                newParent?.children.Add(this);
            });
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            var above = newParent ? newParent.lossyScale : Vector3.one;
            localScl = new Vector3(scale.x / above.x, scale.y / above.y, scale.z / above.z);
        }

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
                if (!(t = t.children.FirstOrDefault(c => c.name == part))) return null;
            return t;
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (var t = this; t; t = t.parentT)
                if (t == ancestor) return true;
            return false;
        }
    }
}
