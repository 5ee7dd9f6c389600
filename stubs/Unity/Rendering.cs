// Stand-in for Unity's rendering assets and components (Mesh, renderers, Material, textures, Font, Camera, Animator, ParticleSystem): data is held, nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class Texture2D : Texture
    {
        private readonly Color[] pixels;
        private static Texture2D white;
        public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4) { name = "UnityWhite" }; for (int i = 0; i < 16; i++) white.pixels[i] = Color.white; }
                return white;
            }
        }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        /// <summary>
        /// This does nothing here; Unity uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public class Sprite : Object { }

    public class Font : Object { }

    public class Material : Object
    {
        /// <summary>
        /// Only the name and color are copied, while Unity's copy takes the shader and every
        /// property.
        /// </summary>
        public Material(Material source) { name = source.name; color = source.color; }
        public Color color { get; set; } = Color.white;
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0];
        private int[] tris = new int[0];
        public Mesh() { }
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public int vertexCount => verts.Length;
        /// <summary>
        /// Bounds are not updated when triangles are set here; Unity recalculates them on that
        /// assignment.
        /// </summary>
        public int[] triangles { get => (int[])tris.Clone(); set => tris = (int[])(value ?? new int[0]).Clone(); }
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Bounds bounds { get; set; }
        public bool isReadable => true;
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Bounds b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>
        /// Every normal is set to up here, unlike Unity, which derives normals from the triangles.
        /// </summary>
        public void RecalculateNormals() => normals = Enumerable.Repeat(Vector3.up, verts.Length).ToArray();
        /// <summary>A box mesh (8 corners, 12 triangles) of the given size around the origin.</summary>
        internal static Mesh Box(Vector3 size, string name)
        {
            Vector3 h = size * 0.5f;
            Mesh m = new Mesh { name = name };
            m.vertices = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z)).ToArray();
            m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            m.RecalculateBounds();
            return m;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh
        {
            get { if (sharedMesh != null && !owned) { sharedMesh = Instantiate(sharedMesh); owned = true; } return sharedMesh; }
            set { sharedMesh = value; owned = true; }
        }
        private bool owned;
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public Material sharedMaterial { get => materials.Length == 0 ? null : materials[0]; set { if (materials.Length == 0) materials = new Material[1]; materials[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])(value ?? new Material[0]).Clone(); }
        public Material material
        {
            get { if (sharedMaterial != null && !ownMaterial) { sharedMaterial = new Material(sharedMaterial); ownMaterial = true; } return sharedMaterial; }
            set { sharedMaterial = value; ownMaterial = true; }
        }
        private bool ownMaterial;
        protected virtual Bounds LocalBounds() => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default;
        /// <summary>World-space box around the local bounds' eight corners.</summary>
        public Bounds bounds => WorldBox(transform, LocalBounds());
        internal static Bounds WorldBox(Transform t, Bounds local)
        {
            Matrix4x4 m = t.localToWorldMatrix;
            Bounds b = new Bounds(m.MultiplyPoint3x4(local.min), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z)));
            return b;
        }
    }

    public class MeshRenderer : Renderer { }
    public class SpriteRenderer : Renderer
    {
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class Camera : Behaviour
    {
        public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID).FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
        public float fieldOfView { get; set; } = 60f;
        public float depth { get; set; }
        /// <summary>Perspective projection of a world point to screen pixels; z is the distance along the view.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            float f = Screen.height * 0.5f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (Mathf.Abs(local.z) < 1e-6f) return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, local.z);
            return new Vector3(Screen.width * 0.5f + local.x * f / local.z, Screen.height * 0.5f + local.y * f / local.z, local.z);
        }
        public Ray ViewportPointToRay(Vector3 pos) => ScreenPointToRay(new Vector3(pos.x * Screen.width, pos.y * Screen.height, pos.z));
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float f = Screen.height * 0.5f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            Vector3 dir = new Vector3(pos.x - Screen.width * 0.5f, pos.y - Screen.height * 0.5f, f);
            // The ray starts at the camera position, while Unity starts it on the near clip plane.
            return new Ray(transform.position, transform.TransformDirection(dir));
        }
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        public float speed { get; set; } = 1f;
        /// <summary>
        /// Only the state name is recorded; no state machine runs and no animation plays, unlike
        /// Unity.
        /// </summary>
        public void Play(string stateName) => parameters["state"] = stateName;
    }

    public class Animation : Behaviour
    {
        public bool isPlaying { get; private set; }
        /// <summary>
        /// This always returns true, even with no clip, while Unity returns false when there is
        /// nothing to play.
        /// </summary>
        public bool Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
        internal sealed class Settings
        {
            public bool loop = true, playOnAwake = true, emission = true, collision, trigger, subEmitters, lights, trails;
            public int maxParticles = 1000;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemStopAction stopAction;
        }
        internal readonly Settings settings = new Settings();
        public struct MainModule
        {
            internal Settings s;
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public ParticleSystemStopAction stopAction { get => s.stopAction; set => s.stopAction = value; }
        }
        public struct EmissionModule { internal Settings s; public bool enabled { get => s.emission; set => s.emission = value; } }
        public struct CollisionModule { internal Settings s; public bool enabled { get => s.collision; set => s.collision = value; } }
        public struct TriggerModule { internal Settings s; public bool enabled { get => s.trigger; set => s.trigger = value; } }
        public struct SubEmittersModule { internal Settings s; public bool enabled { get => s.subEmitters; set => s.subEmitters = value; } }
        public struct LightsModule { internal Settings s; public bool enabled { get => s.lights; set => s.lights = value; } }
        public struct TrailModule { internal Settings s; public bool enabled { get => s.trails; set => s.trails = value; } }
        public MainModule main => new MainModule { s = settings };
        public EmissionModule emission => new EmissionModule { s = settings };
        public CollisionModule collision => new CollisionModule { s = settings };
        public TriggerModule trigger => new TriggerModule { s = settings };
        public SubEmittersModule subEmitters => new SubEmittersModule { s = settings };
        public LightsModule lights => new LightsModule { s = settings };
        public TrailModule trails => new TrailModule { s = settings };
        public bool isPlaying { get; private set; }
        /// <summary>How many particles Emit asked for, capped by maxParticles (no simulation).</summary>
        public int particleCount { get; private set; }
        public void Play() => Play(true);
        /// <summary>
        /// The withChildren argument is ignored, so child systems do not start as they would in
        /// Unity.
        /// </summary>
        public void Play(bool withChildren) => isPlaying = true;
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
        }
        public void Clear() => particleCount = 0;
        /// <summary>
        /// The count never falls over time, since no particle ages or dies here, unlike Unity.
        /// </summary>
        public void Emit(int count) => particleCount = Math.Min(settings.maxParticles, particleCount + count);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
