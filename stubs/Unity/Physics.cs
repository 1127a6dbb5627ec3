// Stand-in for UnityEngine's physics queries: Ray, RaycastHit, Bounds, Physics.Raycast against the
// axis-aligned boxes of the active colliders (Collider.bounds), LayerMask with NameToLayer reading the
// project's layer names from Layers.txt beside the program, and the Rigidbody and CharacterController
// types the game names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public partial struct Ray
    {
        public Vector3 origin { get; set; }
        public Vector3 direction { get; set; }

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }
    }

    public partial struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public partial struct Bounds
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
        public Vector3 min => center - size * 0.5f;
        public Vector3 max => center + size * 0.5f;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }
    }

    public partial struct LayerMask
    {
        static Dictionary<string, int> layers;

        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        // The names come from Layers.txt ("number name" a line), as Unity reads its TagManager
        // settings; an unknown name gives -1.
        public static int NameToLayer(string layerName)
        {
            if (layers == null)
                layers = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Layers.txt"))
                    .Where(l => l.Length > 0 && !l.StartsWith("#")).Select(l => l.Split(new[] { ' ' }, 2))
                    .ToDictionary(p => p[1], p => int.Parse(p[0]));
            return layers.TryGetValue(layerName, out int layer) ? layer : -1;
        }
    }

    public static partial class Physics
    {
        // Every layer but "Ignore Raycast" (2), as in Unity.
        public const int DefaultRaycastLayers = ~(1 << 2);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo) =>
            Raycast(ray.origin, ray.direction, out hitInfo, float.PositiveInfinity, DefaultRaycastLayers);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask);

        // The nearest box the ray enters within maxDistance; a box the ray starts inside is not hit.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            direction = direction.normalized;
            float nearest = maxDistance;
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                if (!collider.enabled || (layerMask & (1 << collider.gameObject.layer)) == 0)
                    continue;
                float distance = Entry(collider.bounds, origin, direction);
                if (distance >= 0 && distance <= nearest)
                {
                    nearest = distance;
                    hitInfo = new RaycastHit { collider = collider, distance = distance, point = origin + direction * distance };
                }
            }
            return hitInfo.collider != null;
        }

        // Slab test: the distance at which the ray enters the box, or -1.
        static float Entry(Bounds box, Vector3 origin, Vector3 direction)
        {
            float[] o = { origin.x, origin.y, origin.z }, d = { direction.x, direction.y, direction.z };
            float[] lo = { box.min.x, box.min.y, box.min.z }, hi = { box.max.x, box.max.y, box.max.z };
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i])
                        return -1;
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                enter = Math.Max(enter, Math.Min(t1, t2));
                exit = Math.Min(exit, Math.Max(t1, t2));
            }
            return enter >= 0 && enter <= exit ? enter : -1;
        }
    }

    public partial class Rigidbody : Component { }

    public partial class CharacterController : Collider { }
}
