// Stand-in for UnityEngine components (colliders, Rigidbody, Physics, Animator, ParticleSystem, Canvas), written from this plugin's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore = 1 }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>
    /// Nothing simulates bodies here, so velocity changes only when it is assigned and isKinematic
    /// has no effect. In Unity, the physics step moves non-kinematic bodies.
    /// </summary>
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public bool isKinematic { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Collider collider { get; set; }
    }

    public class Collision
    {
        public Collider collider { get; set; }
        public GameObject gameObject => collider ? collider.gameObject : null;
    }

    // No physics world: every query finds nothing.
    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) { hitInfo = default; return false; }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => false;
    }

    // ---- animation ----
    public class AnimationClip : Object
    {
        public float length { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    // Overrides map each clip of the wrapped controller to a replacement (null = none).
    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        private readonly Dictionary<AnimationClip, AnimationClip> overrides = new Dictionary<AnimationClip, AnimationClip>();
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; animationClips = controller ? controller.animationClips : new AnimationClip[0]; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimationClip this[AnimationClip original]
        {
            get => original != null && overrides.TryGetValue(original, out AnimationClip c) ? c : null;
            set { if (original != null) overrides[original] = value; }
        }
        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> result)
        {
            result.Clear();
            foreach (AnimationClip clip in animationClips)
                result.Add(new KeyValuePair<AnimationClip, AnimationClip>(clip, this[clip]));
        }
        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> list)
        {
            foreach (KeyValuePair<AnimationClip, AnimationClip> p in list) this[p.Key] = p.Value;
        }
    }

    // No state machine runs.
    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public void Update(float deltaTime) { }
        public void Rebind() { }
    }

    // ---- particles ----
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemSimulationSpace { Local = 0 }

    // Each module is a struct view onto its system, as in Unity: setting a property of a copy changes the system.
    public class ParticleSystem : Component
    {
        [Serializable]
        internal sealed class Data
        {
            public MinMaxGradient startColor = new MinMaxGradient(Color.white), colorOverLifetime = new MinMaxGradient(Color.white), colorBySpeed = new MinMaxGradient(Color.white);
            public ParticleSystemSimulationSpace simulationSpace;
            public bool emissionEnabled = true, trailsEnabled, colorOverLifetimeEnabled, colorBySpeedEnabled;
        }
        internal Data data = new Data();
        private bool playing;

        /// <summary>
        /// Play and Stop only set a flag on the system, and on its children when asked. No
        /// particles are emitted, and Stop ignores stopBehavior, which in Unity decides whether
        /// live particles are also cleared.
        /// </summary>
        public void Play(bool withChildren) { foreach (ParticleSystem p in Targets(withChildren)) p.playing = true; }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { foreach (ParticleSystem p in Targets(withChildren)) p.playing = false; }
        /// <summary>
        /// Empty body here. In Unity, Clear removes every live particle from the system, and from
        /// its children when withChildren is true.
        /// </summary>
        public void Clear(bool withChildren) { }
        private ParticleSystem[] Targets(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public MainModule main => new MainModule(data);
        public EmissionModule emission => new EmissionModule(data);
        public TrailModule trails => new TrailModule(data);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(data);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(data);

        public struct MainModule
        {
            private readonly Data d;
            internal MainModule(Data d) { this.d = d; }
            public MinMaxGradient startColor { get => d.startColor; set => d.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => d.simulationSpace; set => d.simulationSpace = value; }
        }
        public struct EmissionModule
        {
            private readonly Data d;
            internal EmissionModule(Data d) { this.d = d; }
            public bool enabled { get => d.emissionEnabled; set => d.emissionEnabled = value; }
        }
        public struct TrailModule
        {
            private readonly Data d;
            internal TrailModule(Data d) { this.d = d; }
            public bool enabled { get => d.trailsEnabled; set => d.trailsEnabled = value; }
        }
        public struct ColorOverLifetimeModule
        {
            private readonly Data d;
            internal ColorOverLifetimeModule(Data d) { this.d = d; }
            public bool enabled { get => d.colorOverLifetimeEnabled; set => d.colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => d.colorOverLifetime; set => d.colorOverLifetime = value; }
        }
        public struct ColorBySpeedModule
        {
            private readonly Data d;
            internal ColorBySpeedModule(Data d) { this.d = d; }
            public bool enabled { get => d.colorBySpeedEnabled; set => d.colorBySpeedEnabled = value; }
            public MinMaxGradient color { get => d.colorBySpeed; set => d.colorBySpeed = value; }
        }

        [Serializable]
        public struct MinMaxGradient
        {
            private ParticleSystemGradientMode m_Mode;
            private Gradient m_GradientMin, m_GradientMax;
            private Color m_ColorMin, m_ColorMax;
            public MinMaxGradient(Color color) : this() { m_Mode = ParticleSystemGradientMode.Color; m_ColorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { m_Mode = ParticleSystemGradientMode.TwoColors; m_ColorMin = min; m_ColorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { m_Mode = ParticleSystemGradientMode.Gradient; m_GradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { m_Mode = ParticleSystemGradientMode.TwoGradients; m_GradientMin = min; m_GradientMax = max; }
            public ParticleSystemGradientMode mode { get => m_Mode; set => m_Mode = value; }
            public Color color { get => m_ColorMax; set => m_ColorMax = value; }
            public Color colorMin { get => m_ColorMin; set => m_ColorMin = value; }
            public Color colorMax { get => m_ColorMax; set => m_ColorMax = value; }
            public Gradient gradient { get => m_GradientMax; set => m_GradientMax = value; }
            public Gradient gradientMin { get => m_GradientMin; set => m_GradientMin = value; }
            public Gradient gradientMax { get => m_GradientMax; set => m_GradientMax = value; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public Material trailMaterial { get; set; }
    }

    // ---- UI canvas (UnityEngine namespace) ----
    public enum RenderMode { ScreenSpaceOverlay = 0 }

    /// <summary>
    /// This Canvas only holds settings: nothing is drawn or sorted. In Unity, the canvas renders
    /// its UI children in the given render mode and sorting order.
    /// </summary>
    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        // The outermost Canvas above this one (itself when there is none).
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c) root = c;
                }
                return root;
            }
        }
    }

    public enum TextAnchor { UpperCenter = 1, MiddleLeft = 3, MiddleCenter = 4 }

    [Serializable]
    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam ? (Vector2)cam.WorldToScreenPoint(worldPoint) : new Vector2(worldPoint.x, worldPoint.y);
    }
}
