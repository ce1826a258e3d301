// Stand-in for the engine's physics queries, cameras, lights and navigation. Nothing is simulated:
// colliders are shapes that rays are tested against, a rigidbody holds its settings, and the
// navigation mesh is the tops of the level's colliders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public sealed class PhysicsMaterial : Object { }

    public abstract class Collider : Component
    {
        public bool isTrigger;
        public bool enabled = true;
        public PhysicsMaterial sharedMaterial;

        // The shape as a local box (centre, half size); a sphere is tested as itself.
        internal abstract (Vector3 centre, Vector3 half) LocalBox { get; }

        public Bounds bounds
        {
            get
            {
                var (c, h) = LocalBox;
                var m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(c + Vector3.Scale(h, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, ((i & 4) >> 1) - 1))));
                return b;
            }
        }

        // Entry distance along a ray given in this collider's local space, or -1.
        internal virtual float Enter(Vector3 o, Vector3 d)
        {
            var (c, h) = LocalBox;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int a = 0; a < 3; a++)
            {
                float lo = c[a] - h[a], hi = c[a] + h[a];
                if (Math.Abs(d[a]) < 1e-9f) { if (o[a] < lo || o[a] > hi) return -1f; continue; }
                float t1 = (lo - o[a]) / d[a], t2 = (hi - o[a]) / d[a];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            return near <= far && near >= 0f ? near : -1f;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override (Vector3, Vector3) LocalBox => (center, size * 0.5f);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override (Vector3, Vector3) LocalBox => (center, Vector3.one * radius);
        internal override float Enter(Vector3 o, Vector3 d)
        {
            var oc = o - center;
            float a = Vector3.Dot(d, d), b = 2f * Vector3.Dot(oc, d), c = oc.sqrMagnitude - radius * radius;
            float disc = b * b - 4 * a * c;
            if (disc < 0f) return -1f;
            float t = (-b - (float)Math.Sqrt(disc)) / (2 * a);
            return t >= 0f ? t : -1f;
        }
    }

    // Tested as the box around it.
    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        internal override (Vector3, Vector3) LocalBox
        {
            get
            {
                float along = Math.Max(height * 0.5f, radius);
                var half = direction == 0 ? new Vector3(along, radius, radius) : direction == 1 ? new Vector3(radius, along, radius) : new Vector3(radius, radius, along);
                return (center, half);
            }
        }
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public Vector3 angularVelocity, centerOfMass, inertiaTensor = Vector3.one;
        public Quaternion inertiaTensorRotation = Quaternion.identity;
        public bool automaticCenterOfMass = true, automaticInertiaTensor = true;
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Sets the transform's rotation at once in this stub; in Unity, MoveRotation on a
        /// rigidbody takes effect at the next physics step rather than on the call.
        /// </summary>
        public void MoveRotation(Quaternion r) => transform.rotation = r;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
        /// <summary>
        /// Always the collider's own transform in this stub; Unity gives the transform of the
        /// attached rigidbody when the collider has one, which can be a parent's.
        /// </summary>
        public Transform transform => collider ? collider.transform : null;
    }

    public struct LayerMask
    {
        /// <summary>
        /// Layer names come from this fixed table, so NameToLayer, LayerToName and GetMask know
        /// only these; Unity reads them from the project's tag and layer settings.
        /// </summary>
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "Player", "PhysGrabObject", "StaticGrabObject", "Enemy", "PlayerOnlyCollision", "PhysGrabObjectHinge", "CollisionCheck" };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new() { value = v };
        public static int NameToLayer(string name) => string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(names, name);
        public static string LayerToName(int layer) => layer >= 0 && layer < names.Length ? names[layer] : "";
        public static int GetMask(params string[] layers) => layers.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
    }

    public static class Physics
    {
        /// <summary>Every enabled collider on the mask's layers that the ray enters within the distance.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var dir = direction.normalized;
            int count = 0;
            foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (count >= results.Length) break;
                if (!c.enabled || (layerMask & 1 << c.gameObject.layer) == 0 || c.isTrigger && query == QueryTriggerInteraction.Ignore) continue;
                var toLocal = c.transform.worldToLocalMatrix;
                float t = c.Enter(toLocal.MultiplyPoint3x4(origin), toLocal.MultiplyVector(dir));
                if (t < 0f || t > maxDistance) continue;
                results[count++] = new RaycastHit { point = origin + dir * t, distance = t, collider = c };
            }
            return count;
        }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f, aspect = 16f / 9f;
        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));

        // Perspective: x and y from 0 to 1 across the view, z the depth in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float tan = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f), z = local.z;
            if (Math.Abs(z) < 1e-6f) z = 1e-6f;
            return new Vector3(0.5f + 0.5f * local.x / (z * tan * aspect), 0.5f + 0.5f * local.y / (z * tan), local.z);
        }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2 }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float intensity = 1f, range = 10f, spotAngle = 30f;
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public static class NavMesh
    {
        // The walkable surface nearest the point straight below or above it within maxDistance:
        // the top of a level collider, found with the physics stand-in's ray queries.
        public static bool SamplePosition(Vector3 source, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // areaMask is ignored here, only colliders on the Default layer count, and at most 64
            // hits are looked at; Unity samples the baked navigation mesh within the areas the
            // mask selects.
            var hits = new RaycastHit[64];
            int count = Physics.RaycastNonAlloc(source + Vector3.up * maxDistance, Vector3.down, hits, maxDistance * 2f,
                LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
            hit = new NavMeshHit { position = hits.Take(count).OrderBy(h => Mathf.Abs(h.point.y - source.y)).FirstOrDefault().point };
            return count > 0;
        }
    }
}
