// Stand-in for the Unity engine (UnityEngine), a plain one: nothing is drawn or simulated. It keeps
// the objects of the scene, their components and transforms, and runs the frame step (Frame.Step)
// that calls Awake, Start, Update and LateUpdate by name and carries out delayed Destroy calls.
// Children follow their parent's position only, not its rotation.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        public static void Destroy(Object obj, float t = 0f) => Frame.Doomed.Add((obj, Time.time + t));

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Frame.Objects.SelectMany(go => go.components.Prepend<Object>(go)).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Frame.Objects.Add(this);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            // As the engine's RequireComponent does, a particle system brings its renderer.
            if (component is ParticleSystem) AddComponent<ParticleSystemRenderer>();
            Frame.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>
        /// includeInactive is ignored here, as the stub has no inactive objects; in Unity, passing
        /// false skips components on inactive children.
        /// </summary>
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            transform.SelfAndDescendants().SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + localPosition;
            set => localPosition = _parent == null ? value : value - _parent.position;
        }

        /// <summary>Keeps the world position, as the engine's parent setter does.</summary>
        public Transform parent
        {
            get => _parent;
            set
            {
                Vector3 world = position;
                _parent?._children.Remove(this);
                _parent = value;
                _parent?._children.Add(this);
                position = world;
            }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        internal IEnumerable<Transform> SelfAndDescendants() =>
            _children.ToList().SelectMany(c => c.SelfAndDescendants()).Prepend(this);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    /// <summary>The engine's player loop, one step a frame; the start calls it.</summary>
    public static class Frame
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<(Object obj, float at)> Doomed = new List<(Object, float)>();

        /// <summary>Runs first in each frame: the networking handles what it received here.</summary>
        internal static event Action EarlyUpdate;

        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            EarlyUpdate?.Invoke();

            MonoBehaviour[] live = Object.FindObjectsOfType<MonoBehaviour>();
            foreach (MonoBehaviour b in live.Where(b => !b.started))
            {
                b.started = true;
                Call(b, "Start");
            }
            // Update and LateUpdate reach every live behaviour here, enabled or not, and so does
            // Start above; Unity sends these messages only to enabled behaviours.
            foreach (MonoBehaviour b in live) Call(b, "Update");
            foreach (MonoBehaviour b in live) Call(b, "LateUpdate");

            foreach ((Object obj, float at) due in Doomed.Where(d => d.at <= Time.time).ToList())
            {
                Doomed.Remove(due);
                // Destroyed objects get no OnDestroy message here, though Unity sends one to their
                // behaviours.
                if (due.obj is GameObject go)
                {
                    go.transform.parent = null;
                    foreach (Transform t in go.transform.SelfAndDescendants()) Objects.Remove(t.gameObject);
                }
                else if (due.obj is Component c) c.gameObject.components.Remove(c);
            }
        }

        /// <summary>The engine calls these messages by name, private ones too; an error is logged, as there.</summary>
        internal static void Call(object target, string message)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try
                {
                    method.Invoke(target, null);
                }
                catch (TargetInvocationException e)
                {
                    Console.Error.WriteLine(e.InnerException);
                }
                return;
            }
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : default;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>The shortest turn from the forward axis (0, 0, 1) to forward.</summary>
        public static Quaternion LookRotation(Vector3 forward)
        {
            Vector3 f = forward.normalized;
            // Unity's LookRotation keeps the result's up axis near world up; this shortest arc can
            // differ from it by a roll about forward, so only the facing direction is sure to
            // match.
            if (f.z < -0.9999f) return new Quaternion(0f, 1f, 0f, 0f);
            float s = (float)Math.Sqrt(2f * (1f + f.z));
            return new Quaternion(-f.y / s, f.x / s, 0f, s / 2f);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Math.Clamp(t, 0f, 1f);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
    }

    public enum LightType
    {
        Point,
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; }
        public float range { get; set; }
        public float intensity { get; set; }
    }

    public class Shader : Object
    {
        /// <summary>Every shader is in this build.</summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color color, float time)
        {
            this.color = color;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; }
        public GradientAlphaKey[] alphaKeys { get; private set; }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public class AnimationCurve
    {
        public (float time, float value)[] keys { get; private set; }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve { keys = new[] { (timeStart, valueStart), (timeEnd, valueEnd) } };
    }

    public enum ParticleSystemSimulationSpace
    {
        World,
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
    }

    public enum ParticleSystemShapeType
    {
        Sphere,
        Cone,
    }

    public enum ParticleSystemRenderMode
    {
        Billboard,
        Stretch,
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; }
    }

    /// <summary>Holds what is set on its modules; no particle is simulated.</summary>
    public class ParticleSystem : Component
    {
        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public RotationOverLifetimeModule rotationOverLifetime { get; } = new RotationOverLifetimeModule();
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get; } = new LimitVelocityOverLifetimeModule();
        /// <summary>
        /// Play and Stop do nothing here, and Stop ignores both arguments; in Unity they start and
        /// halt emission.
        /// </summary>
        public void Play()
        {
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
        }

        public class MainModule
        {
            public bool loop = true, playOnAwake = true;
            public float duration = 5f;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public MinMaxCurve startDelay, startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation, gravityModifier;
            public MinMaxGradient startColor;
        }

        public class EmissionModule
        {
            public MinMaxCurve rateOverTime = 10f;
            public Burst[] bursts = new Burst[0];

            public void SetBursts(Burst[] bursts) => this.bursts = bursts;
        }

        public class ShapeModule
        {
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle, radius = 1f;
        }

        public class ColorOverLifetimeModule
        {
            public bool enabled;
            public MinMaxGradient color;
        }

        public class SizeOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve size;
        }

        public class RotationOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve z;
        }

        public class LimitVelocityOverLifetimeModule
        {
            public bool enabled;
            public float dampen;
            public MinMaxCurve limit;
        }

        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public AnimationCurve curve;

            public MinMaxCurve(float constant) : this(constant, constant)
            {
            }

            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
                curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve) : this(multiplier, multiplier)
            {
                this.curve = curve;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;

            public MinMaxGradient(Color min, Color max)
            {
                colorMin = min;
                colorMax = max;
                gradient = null;
            }

            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { gradient = gradient };
        }

        public struct Burst
        {
            public float time;
            public short count;

            public Burst(float time, short count)
            {
                this.time = time;
                this.count = count;
            }
        }
    }
}
