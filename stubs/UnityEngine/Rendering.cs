// Stand-in for Unity's rendering: cameras (with real projection math from the camera transform),
// canvases, renderers, materials, textures, sprites, particle systems and the immediate-mode GUI.
// Nothing is drawn: these hold values. A particle system keeps a plain particle list that is
// simulated (emission, ageing, motion) up to the current Time whenever it is read.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        [SerializeField] private float m_Aspect;
        [field: SerializeField] public float fieldOfView { get; set; } = 60f;
        [field: SerializeField] public bool orthographic { get; set; }
        [field: SerializeField] public float orthographicSize { get; set; } = 5f;
        [field: SerializeField] public float nearClipPlane { get; set; } = 0.3f;
        [field: SerializeField] public float farClipPlane { get; set; } = 1000f;

        // The first enabled camera tagged "MainCamera", else the first enabled camera.
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (var cam in FindObjectsOfType<Camera>())
                {
                    if (!cam.enabled || !cam.gameObject.activeInHierarchy) continue;
                    if (cam.gameObject.tag == "MainCamera") return cam;
                    if (first == null) first = cam;
                }
                return first;
            }
        }

        public float aspect
        {
            get => m_Aspect > 0f ? m_Aspect : (Screen.height > 0 ? (float)Screen.width / Screen.height : 16f / 9f);
            set => m_Aspect = value;
        }
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;

        private float TanHalfFov => (float)Math.Tan(fieldOfView * 0.5 * Math.PI / 180.0);

        // Viewport: x, y in 0..1 across the view, z = distance in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfH = orthographic ? orthographicSize : Math.Abs(p.z) < 1e-6f ? 1e-6f * TanHalfFov : p.z * TanHalfFov;
            float halfW = halfH * aspect;
            return new Vector3(p.x / halfW * 0.5f + 0.5f, p.y / halfH * 0.5f + 0.5f, p.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float halfH = orthographic ? orthographicSize : position.z * TanHalfFov;
            float halfW = halfH * aspect;
            var local = new Vector3((position.x - 0.5f) * 2f * halfW, (position.y - 0.5f) * 2f * halfH, position.z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float w = Math.Max(1, pixelWidth), h = Math.Max(1, pixelHeight);
            return ViewportToWorldPoint(new Vector3(position.x / w, position.y / h, position.z));
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        [field: SerializeField] public RenderMode renderMode { get; set; }
        [field: SerializeField] public int sortingOrder { get; set; }
    }

    public class Renderer : Component
    {
        [SerializeField] private Material[] m_Materials = new Material[0];
        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public int sortingLayerID { get; set; }
        [field: SerializeField] public int sortingOrder { get; set; }

        public bool isVisible => enabled && gameObject.activeInHierarchy;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new[] { value }; else { m_Materials = (Material[])m_Materials.Clone(); m_Materials[0] = value; } }
        }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])(value ?? new Material[0]).Clone(); }

        // As in Unity, reading material gives this renderer its own copy of the shared material.
        public Material material
        {
            get
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = OwnCopy(m_Materials[0]);
                return m_Materials[0];
            }
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get
            {
                var own = new Material[m_Materials.Length];
                for (int i = 0; i < own.Length; i++) own[i] = OwnCopy(m_Materials[i]);
                m_Materials = own;
                return (Material[])own.Clone();
            }
            set => sharedMaterials = value;
        }

        private Material OwnCopy(Material m)
        {
            if (m != null && ReferenceEquals(m.instanceOwner, this)) return m;
            var copy = m != null ? new Material(m) { name = m.name + " (Instance)" } : new Material(Shader.Find("Standard"));
            copy.instanceOwner = this;
            return copy;
        }

        // World box: centred on the transform, sized by its scale down the hierarchy.
        public Bounds bounds
        {
            get
            {
                Vector3 s = Vector3.one;
                for (Transform t = transform; t != null; t = t.parent) s = Vector3.Scale(s, t.localScale);
                return new Bounds(transform.position, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public sealed class SpriteRenderer : Renderer
    {
        [field: SerializeField] public Sprite sprite { get; set; }
        [field: SerializeField] public Color color { get; set; } = Color.white;
        [field: SerializeField] public Vector2 size { get; set; } = Vector2.one;
        [field: SerializeField] public bool flipX { get; set; }
        [field: SerializeField] public bool flipY { get; set; }
    }

    public sealed class TextMesh : Component
    {
        [field: SerializeField] public string text { get; set; } = "";
        [field: SerializeField] public Color color { get; set; } = Color.white;
    }

    public sealed class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        internal Renderer instanceOwner;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "Material";
            colors["_Color"] = Color.white;
        }

        public Material(Material source)
        {
            if (source == null) { colors["_Color"] = Color.white; name = "Material"; return; }
            name = source.name;
            shader = source.shader;
            colors = new Dictionary<string, Color>(source.colors);
            floats = new Dictionary<string, float>(source.floats);
            textures = new Dictionary<string, Texture>(source.textures);
        }

        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) => colors.ContainsKey(name) || floats.ContainsKey(name) || textures.ContainsKey(name);
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : new Color(0f, 0f, 0f, 0f);
        public void SetColor(string name, Color value) => colors[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out var f) ? f : 0f;
        public void SetFloat(string name, float value) => floats[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;
        public void SetTexture(string name, Texture value) => textures[name] = value;
    }

    public class Texture : Object
    {
        protected Texture() { }
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4) { name = "UnityWhite" };
        public static Texture2D blackTexture { get; } = new Texture2D(4, 4) { name = "UnityBlack" };
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture != null ? texture.name : "Sprite" };
    }

    // ---------------------------------------------------------------- particles

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }

    public sealed class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public Color startColor { get; set; }
            public float startSize { get; set; }
        }

        // Settings (serialized: copied by Instantiate). The modules write through to these.
        [SerializeField] private float m_Duration = 5f;
        [SerializeField] private bool m_Loop = true;
        [SerializeField] private MinMaxCurve m_StartLifetime = 5f;
        [SerializeField] private MinMaxCurve m_StartSpeed = 5f;
        [SerializeField] private MinMaxCurve m_StartSize = 1f;
        [SerializeField] private MinMaxGradient m_StartColor = Color.white;
        [SerializeField] private int m_MaxParticles = 1000;
        [SerializeField] private ParticleSystemSimulationSpace m_SimulationSpace;
        [SerializeField] private bool m_EmissionEnabled = true;
        [SerializeField] private MinMaxCurve m_RateOverTime = 10f;

        public struct MainModule
        {
            private readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public float duration { get => ps.m_Duration; set => ps.m_Duration = value; }
            public bool loop { get => ps.m_Loop; set => ps.m_Loop = value; }
            public MinMaxCurve startLifetime { get => ps.m_StartLifetime; set => ps.m_StartLifetime = value; }
            public MinMaxCurve startSpeed { get => ps.m_StartSpeed; set => ps.m_StartSpeed = value; }
            public MinMaxCurve startSize { get => ps.m_StartSize; set => ps.m_StartSize = value; }
            public MinMaxGradient startColor { get => ps.m_StartColor; set => ps.m_StartColor = value; }
            public int maxParticles { get => ps.m_MaxParticles; set => ps.m_MaxParticles = Math.Max(0, value); }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.m_SimulationSpace; set => ps.m_SimulationSpace = value; }
            // Ages the particles with Time.unscaledTime (for systems shown while timeScale is 0).
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.m_EmissionEnabled; set => ps.m_EmissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => ps.m_RateOverTime; set => ps.m_RateOverTime = value; }
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        // Runtime state lives outside the fields, so a clone starts stopped and empty.
        private sealed class State
        {
            public readonly List<Particle> particles = new List<Particle>();
            public bool playing, emitting;
            public float elapsed, emitCarry, lastTime = float.NaN;
        }
        private static readonly ConditionalWeakTable<ParticleSystem, State> states = new ConditionalWeakTable<ParticleSystem, State>();
        private State S => states.GetValue(this, _ => new State());

        private float Now => Time.time;

        // Brings the simulation up to the current time.
        private State Advance()
        {
            var s = S;
            float now = Now;
            if (float.IsNaN(s.lastTime) || now < s.lastTime) { s.lastTime = now; return s; }
            float dt = now - s.lastTime;
            s.lastTime = now;
            if (dt <= 0f) return s;
            float step = Math.Max(0.05f, dt / 200f);
            while (dt > 0f) { float h = Math.Min(step, dt); Step(s, h); dt -= h; }
            return s;
        }

        private void Step(State s, float dt)
        {
            for (int i = s.particles.Count - 1; i >= 0; i--)
            {
                var p = s.particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { s.particles.RemoveAt(i); continue; }
                p.position += p.velocity * dt;
                s.particles[i] = p;
            }
            if (s.emitting)
            {
                s.elapsed += dt;
                if (m_EmissionEnabled)
                {
                    s.emitCarry += m_RateOverTime.constant * dt;
                    while (s.emitCarry >= 1f) { s.emitCarry -= 1f; EmitOne(s); }
                }
                if (!m_Loop && s.elapsed >= m_Duration) s.emitting = false;
            }
            if (s.playing && !s.emitting && s.particles.Count == 0) s.playing = false;
        }

        private void EmitOne(State s)
        {
            if (s.particles.Count >= m_MaxParticles) return;
            s.particles.Add(new Particle
            {
                position = transform.position,
                velocity = transform.forward * m_StartSpeed.constant,
                startLifetime = m_StartLifetime.constant,
                remainingLifetime = m_StartLifetime.constant,
                startColor = m_StartColor.color,
                startSize = m_StartSize.constant,
            });
        }

        public bool isPlaying => Advance().playing;
        public bool isEmitting => Advance().emitting;
        public bool isStopped { get { var s = Advance(); return !s.playing && s.particles.Count == 0; } }
        public int particleCount => Advance().particles.Count;

        public void Play(bool withChildren = true)
        {
            var s = Advance();
            if (!s.playing || !s.emitting)
            {
                s.playing = s.emitting = true;
                s.elapsed = 0f;
                s.emitCarry = 0f;
            }
            if (withChildren) foreach (var c in Children()) c.Play(false);
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            var s = Advance();
            s.playing = s.emitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.particles.Clear();
            if (withChildren) foreach (var c in Children()) c.Stop(false, stopBehavior);
        }

        public void Clear(bool withChildren = true)
        {
            Advance().particles.Clear();
            if (withChildren) foreach (var c in Children()) c.Clear(false);
        }

        public void Emit(int count)
        {
            var s = Advance();
            for (int i = 0; i < count; i++) EmitOne(s);
        }

        public int GetParticles(Particle[] particles)
        {
            var s = Advance();
            int n = Math.Min(particles.Length, s.particles.Count);
            s.particles.CopyTo(0, particles, 0, n);
            return n;
        }

        public void SetParticles(Particle[] particles, int size)
        {
            var s = Advance();
            s.particles.Clear();
            for (int i = 0; i < Math.Min(size, particles.Length); i++)
                if (particles[i].remainingLifetime > 0f) s.particles.Add(particles[i]);
        }

        private IEnumerable<ParticleSystem> Children()
        {
            foreach (var c in GetComponentsInChildren<ParticleSystem>())
                if (!ReferenceEquals(c, this)) yield return c;
        }
    }

    // ---------------------------------------------------------------- immediate-mode GUI

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
    }

    public sealed class GUISkin
    {
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter };
    }

    // Immediate-mode GUI: holds its settings and draws nothing; the boxes' text of the latest OnGUI
    // pass is kept in Engine.GUIText (null when that pass drew no box) for the host to print.
    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color color { get; set; } = Color.white;
        public static void Box(Rect position, string text) { Engine.GUIText = Engine.GUIText == null ? text : Engine.GUIText + "\n" + text; }
    }
}
