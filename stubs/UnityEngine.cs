// Stand-in for the Unity engine (UnityEngine, UnityEngine.AI): a plain replacement, not Unity, with only the members
// that REPOBirdMod and its example host call. Boxes stand in for colliders, flat rectangles for the baked navmesh.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 down => new(0, -1, 0);

        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1e-5f ? this * (1 / magnitude) : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
        {
            Vector3 delta = target - current;
            float distance = delta.magnitude;

            return distance <= maxDistanceDelta || distance == 0 ? target : current + delta * (maxDistanceDelta / distance);
        }

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);

        public override string ToString() => FormattableString.Invariant($"({x:0.00}, {y:0.00}, {z:0.00})");
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static float Distance(Vector2 a, Vector2 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
    }

    // Kept as Euler angles in degrees: x is the pitch (down is positive), y the yaw around the up axis.
    public struct Quaternion
    {
        public Vector3 eulerAngles { get; set; }

        public static Quaternion LookRotation(Vector3 forward) => new()
        {
            eulerAngles = new Vector3(-MathF.Atan2(forward.y, MathF.Sqrt(forward.x * forward.x + forward.z * forward.z)) * Mathf.Rad2Deg,
                MathF.Atan2(forward.x, forward.z) * Mathf.Rad2Deg, 0)
        };
    }

    public static class Mathf
    {
        public const float Rad2Deg = 180 / MathF.PI;

        public static float Abs(float f) => MathF.Abs(f);
        public static float Max(float a, float b) => MathF.Max(a, b);
        public static float Clamp01(float f) => MathF.Max(0, MathF.Min(1, f));
    }

    public static class Random
    {
        private static System.Random random = new(0);

        public static void InitState(int seed) => random = new System.Random(seed);

        public static float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);

        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 point;

                do point = new Vector3(Range(-1, 1), Range(-1, 1), Range(-1, 1));
                while (point.magnitude > 1);

                return point;
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    // What a player would see or hear, and what goes over the network, is logged here for the host to print.
    public static class Debug
    {
        public static readonly List<string> Messages = new();

        public static void Log(string message) => Messages.Add(message);
    }

    public class SpaceAttribute : Attribute
    {
    }

    public class Object
    {
        public string name;

        /// <summary>
        /// Only a null reference converts to false here; in Unity a destroyed object does too.
        /// </summary>
        public static implicit operator bool(Object o) => (object)o != null;
    }

    public class GameObject : Object
    {
        private static readonly List<GameObject> scene = new();
        private readonly List<Component> components = new();

        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            scene.Add(this);
        }

        // As Unity does for an active object, Awake runs as the component is added.
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new() { gameObject = this, name = name };
            components.Add(component);
            Call(component, "Awake");

            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public IEnumerable<T> GetComponents<T>() => components.OfType<T>();

        // The engine's loop: one frame of deltaTime seconds, Update on every component in the order they were added.
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;

            foreach (GameObject gameObject in scene.ToList())
                foreach (Component component in gameObject.components.ToList())
                    Call(component, "Update");
        }

        // Unloads the scene: every object goes, and the clock starts again.
        public static void UnloadScene()
        {
            scene.Clear();
            Time.time = 0;
            Debug.Messages.Clear();
        }

        private static void Call(Component component, string method) =>
            component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
    }

    // Position follows the parent's (rotation is not inherited); forward follows from the Euler angles.
    public class Transform : Component
    {
        public Transform parent;
        public Vector3 localPosition;
        public Quaternion rotation;

        public Vector3 position
        {
            get => parent ? parent.position + localPosition : localPosition;
            set => localPosition = parent ? value - parent.position : value;
        }

        public Vector3 forward
        {
            get
            {
                float pitch = rotation.eulerAngles.x / Mathf.Rad2Deg, yaw = rotation.eulerAngles.y / Mathf.Rad2Deg;

                return new Vector3(MathF.Sin(yaw) * MathF.Cos(pitch), -MathF.Sin(pitch), MathF.Cos(yaw) * MathF.Cos(pitch));
            }
        }
    }

    public class Camera : Component
    {
    }

    public class Animator : Component
    {
        /// <summary>
        /// Only logs the trigger name; unlike Unity, it changes no animator state.
        /// </summary>
        public void SetTrigger(string name) => Debug.Log($"animator trigger {name}");
    }

    // Plays for a second; Play while it plays changes nothing.
    public class ParticleSystem : Component
    {
        private float playingUntil = -1;

        public void Play()
        {
            if (Time.time < playingUntil)
                return;

            playingUntil = Time.time + 1;
            Debug.Log($"particles {name} at {transform.position}");
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public enum QueryTriggerInteraction
    {
        Ignore
    }

    public static class LayerMask
    {
        /// <summary>
        /// Returns 1 whatever the names, unlike Unity, which sets one bit per named layer.
        /// </summary>
        public static int GetMask(params string[] layerNames) => 1;
    }

    // Colliders are axis-aligned boxes that the host lays out; every box is on the Default layer.
    public static class Physics
    {
        public static readonly List<(Vector3 min, Vector3 max)> Boxes = new();

        /// <summary>
        /// Both overloads ignore layerMask and the trigger option and test every box, unlike Unity,
        /// which hits only colliders on layers in the mask.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.Ignore) =>
            Raycast(origin, direction, out RaycastHit _, maxDistance, layerMask);

        // The nearest box face within maxDistance; a ray that starts inside a box does not hit that box.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            Vector3 d = direction.normalized;
            float nearest = float.MaxValue;

            foreach ((Vector3 min, Vector3 max) in Boxes)
            {
                float enter = float.MinValue, exit = float.MaxValue;

                for (int axis = 0; axis < 3; axis++)
                {
                    float o = Axis(origin, axis), dir = Axis(d, axis), low = Axis(min, axis), high = Axis(max, axis);

                    if (MathF.Abs(dir) < 1e-6f)
                    {
                        if (o < low || o > high)
                            exit = float.MinValue;
                        continue;
                    }

                    float t1 = (low - o) / dir, t2 = (high - o) / dir;
                    enter = MathF.Max(enter, MathF.Min(t1, t2));
                    exit = MathF.Min(exit, MathF.Max(t1, t2));
                }

                if (enter <= exit && enter >= -1e-3f && enter <= maxDistance)
                    nearest = MathF.Min(nearest, MathF.Max(enter, 0));
            }

            hitInfo = new RaycastHit { point = origin + d * nearest };

            return nearest <= maxDistance;
        }

        private static float Axis(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public class NavMeshAgent : Component
    {
        public float stoppingDistance;
    }

    // The baked navmesh: flat walkable rectangles (min.y == max.y) that the host lays out.
    public static class NavMesh
    {
        public static readonly List<(Vector3 min, Vector3 max)> Areas = new();

        /// <summary>
        /// Ignores areaMask and samples every rectangle, unlike Unity, which keeps to the areas in
        /// the mask.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float nearest = float.MaxValue;

            foreach ((Vector3 min, Vector3 max) in Areas)
            {
                Vector3 point = new(MathF.Max(min.x, MathF.Min(max.x, sourcePosition.x)), min.y, MathF.Max(min.z, MathF.Min(max.z, sourcePosition.z)));
                float distance = Vector3.Distance(point, sourcePosition);

                if (distance < nearest)
                {
                    nearest = distance;
                    hit.position = point;
                }
            }

            return nearest <= maxDistance;
        }
    }
}
