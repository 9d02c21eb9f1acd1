// Stand-in for the Unity engine's runtime (UnityEngine): the frame loop (Time, FixedUpdate in 0.02 s
// steps, Start/Update/LateUpdate, camera renders with onPreCull/onPostRender, OnGUI, destroys), plain
// holders for rendering and animation, axis-aligned box physics, keyboard input and IMGUI labels.
// Nothing is drawn to pixels: a camera records which renderers it would draw.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The host's handle on the engine: one call runs one frame.</summary>
    public static class Engine
    {
        internal static readonly List<Component> Components = new List<Component>();
        private static readonly List<Object> DestroyQueue = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private static float fixedAccumulator;

        internal static void QueueDestroy(Object obj) => DestroyQueue.Add(obj);

        internal static void Send(MonoBehaviour behaviour, string message)
        {
            Type type = behaviour.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(behaviour, null); }
            catch (TargetInvocationException e) { System.Console.WriteLine("[Error  :Unity] " + message + " of " + type.Name + ": " + e.InnerException); }
        }

        private static void Broadcast(string message, Func<MonoBehaviour, bool> before = null)
        {
            foreach (MonoBehaviour behaviour in Components.OfType<MonoBehaviour>().ToArray())
            {
                if (behaviour.destroyed || !behaviour.isActiveAndEnabled) continue;
                if (before != null && !before(behaviour)) continue;
                Send(behaviour, message);
            }
        }

        public static void Frame(float dt)
        {
            Time.frameCount++;
            // deltaTime is set straight from dt, and timeScale is never read anywhere. Setting
            // timeScale therefore has no effect here, unlike Unity, where deltaTime is the
            // unscaled step times timeScale.
            Time.deltaTime = Time.unscaledDeltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            // Advances by the simulated step, not by wall-clock time as in Unity.
            Time.realtimeSinceStartup += dt;

            fixedAccumulator += dt;
            while (fixedAccumulator >= Time.fixedDeltaTime - 1e-6f)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Broadcast("FixedUpdate");
            }
            Broadcast("Start", b => { if (b.started) return false; b.started = true; return true; });
            Broadcast("Update");
            Broadcast("LateUpdate");
            foreach (Camera camera in Components.OfType<Camera>().ToArray())
            {
                if (!camera.destroyed && camera.isActiveAndEnabled) camera.Render();
            }
            GUI.Labels.Clear();
            Broadcast("OnGUI");
            // A destroy asked for while the pass runs (from an OnDestroy) happens in the same pass.
            while (DestroyQueue.Count > 0)
            {
                Object[] batch = DestroyQueue.ToArray();
                DestroyQueue.Clear();
                foreach (Object obj in batch) obj.DestroyNow();
            }
            Input.EndFrame();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    // ---- rendering --------------------------------------------------------------------------------

    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D();
    }

    public sealed class Shader : Object
    {
        // Only the built-in shader the plug-in asks for is in this build.
        public static Shader Find(string shaderName) =>
            shaderName == "Hidden/Internal-Colored" ? new Shader { name = shaderName } : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, int> ints = new Dictionary<string, int>();
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; }
        public Color color { get; set; }
        public int renderQueue { get; set; }
        public void SetInt(string property, int value) => ints[property] = value;
        public int GetInt(string property) => ints.TryGetValue(property, out int v) ? v : 0;
    }

    public sealed class MaterialPropertyBlock { }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Rendering.LightProbeUsage lightProbeUsage { get; set; }
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public Transform probeAnchor { get; set; }
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        /// <summary>
        /// Here this only checks that the renderer is enabled and active in the hierarchy. Unity's
        /// isVisible is true only while some camera actually sees the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;

        public Material sharedMaterial { get => materials.Length > 0 ? materials[0] : null; set => materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = value ?? new Material[0]; }
        public void GetSharedMaterials(List<Material> into) { into.Clear(); into.AddRange(materials); }
        /// <summary>
        /// Both property-block calls do nothing here. Unity's GetPropertyBlock fills the block with
        /// the renderer's values, and SetPropertyBlock applies them.
        /// </summary>
        public void GetPropertyBlock(MaterialPropertyBlock into) { }
        public void SetPropertyBlock(MaterialPropertyBlock from) { }

        protected virtual Bounds LocalBounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
            }
        }

        /// <summary>World-space box around the local bounds' corners.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds;
                Matrix4x4 toWorld = transform.localToWorldMatrix;
                Bounds world = new Bounds(toWorld.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = local.center + new Vector3(
                        (i & 1) == 0 ? -local.extents.x : local.extents.x,
                        (i & 2) == 0 ? -local.extents.y : local.extents.y,
                        (i & 4) == 0 ? -local.extents.z : local.extents.z);
                    world.Encapsulate(toWorld.MultiplyPoint3x4(corner));
                }
                return world;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class ParticleSystemRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
        public bool skinnedMotionVectors { get; set; }
        protected override Bounds LocalBounds => localBounds;
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera camera);
        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float aspect { get; set; } = 16f / 9f;

        /// <summary>The renderers this camera would have drawn in its last render.</summary>
        public readonly List<Renderer> Drawn = new List<Renderer>();

        internal void Render()
        {
            onPreCull?.Invoke(this);
            Drawn.Clear();
            // Nothing is culled by position, field of view or layer: every live, enabled renderer
            // in an active object is listed. Unity draws only what falls inside the camera's
            // frustum and culling mask.
            foreach (Renderer renderer in Engine.Components.OfType<Renderer>())
            {
                if (!renderer.destroyed && renderer.enabled && renderer.gameObject.activeInHierarchy && !renderer.forceRenderingOff
                    && renderer.shadowCastingMode != Rendering.ShadowCastingMode.ShadowsOnly)
                    Drawn.Add(renderer);
            }
            onPostRender?.Invoke(this);
        }
    }

    // ---- animation --------------------------------------------------------------------------------

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand, UpperChest
    }

    public sealed class Animator : Behaviour
    {
        public readonly Dictionary<HumanBodyBones, Transform> HumanBones = new Dictionary<HumanBodyBones, Transform>();
        public bool isHuman => HumanBones.Count > 0;
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.CullUpdateTransforms;
        public Transform GetBoneTransform(HumanBodyBones bone) => HumanBones.TryGetValue(bone, out Transform t) ? t : null;
    }

    // ---- physics ----------------------------------------------------------------------------------

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class SphereCollider : Collider { public float radius = 0.5f; }

    /// <summary>An axis-aligned box at the transform's position plus center.</summary>
    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        /// <summary>
        /// Only position and lossy scale are used, so the box never turns with the transform and
        /// center is not scaled. A Unity BoxCollider follows the object's full rotation and scale.
        /// </summary>
        internal Bounds WorldBounds => new Bounds(transform.position + center, Vector3.Scale(size, transform.lossyScale));
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public struct LayerMask
    {
        // The fixed table of layer names the game uses, by index.
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain",
            "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox",
            "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_net", "character_noenv",
            "vehicle", "smoke", "", "camera"
        };

        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query)
            => SphereCast(origin, 0f, direction, out hit, maxDistance, layerMask, query);

        /// <summary>The sphere is swept as a ray against each box grown by the radius.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hit = default(RaycastHit);
            bool found = false;
            foreach (RaycastHit candidate in Cast(origin, radius, direction, maxDistance, layerMask))
            {
                if (!found || candidate.distance < hit.distance) { hit = candidate; found = true; }
            }
            return found;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            int count = 0;
            foreach (RaycastHit candidate in Cast(origin, 0f, direction, maxDistance, layerMask))
            {
                if (count >= results.Length) break;
                results[count++] = candidate;
            }
            return count;
        }

        /// <summary>
        /// Only BoxColliders are tested, and the trigger setting is never read. Unity casts against
        /// every kind of collider, including SphereColliders, which are skipped here.
        /// </summary>
        private static IEnumerable<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask)
        {
            Vector3 dir = direction.normalized;
            foreach (BoxCollider box in Engine.Components.OfType<BoxCollider>().ToArray())
            {
                if (box.destroyed || !box.enabled || !box.gameObject.activeInHierarchy || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
                Bounds b = box.WorldBounds;
                // The grown box keeps square edges and corners, so near them a sphere hits sooner
                // than in Unity's exact sweep, whose swept shape is rounded.
                b.extents += Vector3.one * radius;
                if (RayBox(origin, dir, b, out float distance, out Vector3 normal) && distance <= maxDistance)
                    yield return new RaycastHit { distance = distance, point = origin + dir * distance, normal = normal, collider = box };
            }
        }

        private static bool RayBox(Vector3 origin, Vector3 dir, Bounds b, out float distance, out Vector3 normal)
        {
            // Because tMin starts at 0, an origin already inside a box gives a hit at distance 0.
            // Unity's Raycast and SphereCast ignore colliders the cast starts inside.
            float tMin = 0f, tMax = float.MaxValue;
            normal = Vector3.zero;
            distance = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Mathf.Abs(dir[axis]) < 1e-8f)
                {
                    if (origin[axis] < b.min[axis] || origin[axis] > b.max[axis]) return false;
                    continue;
                }
                float t1 = (b.min[axis] - origin[axis]) / dir[axis];
                float t2 = (b.max[axis] - origin[axis]) / dir[axis];
                float near = Mathf.Min(t1, t2), far = Mathf.Max(t1, t2);
                if (near > tMin)
                {
                    tMin = near;
                    normal = Vector3.zero;
                    normal[axis] = -Mathf.Sign(dir[axis]);
                }
                tMax = Mathf.Min(tMax, far);
                if (tMin > tMax) return false;
            }
            distance = tMin;
            return true;
        }
    }

    // ---- input ------------------------------------------------------------------------------------

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();

        /// <summary>Host: the key goes down in the next frame, with the given keys held through it.</summary>
        public static void Press(KeyCode key, params KeyCode[] held)
        {
            Down.Add(key);
            Held.Add(key);
            foreach (KeyCode k in held) Held.Add(k);
        }

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKey(KeyCode key) => Held.Contains(key);

        internal static void EndFrame()
        {
            Down.Clear();
            // Held is cleared along with Down, so GetKey is true only in the one frame after
            // Press. In Unity, GetKey stays true until the key is released.
            Held.Clear();
        }
    }

    // ---- IMGUI ------------------------------------------------------------------------------------

    public sealed class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public sealed class GUIStyleState { public Color textColor; }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// The copy takes only these three fields and gets a fresh normal state, so textColor is
        /// lost. Unity's copy constructor copies the whole style.
        /// </summary>
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; richText = other.richText; wordWrap = other.wordWrap; }
        public int fontSize = 12;
        public bool richText;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();
        /// <summary>
        /// Height is the line count times (fontSize + 4), and width and word wrap are ignored.
        /// Unity measures with the font and wraps to the width.
        /// </summary>
        public float CalcHeight(GUIContent content, float width) => ((content.text ?? "").Split('\n').Length) * (fontSize + 4f);
    }

    public sealed class GUISkin { public GUIStyle label = new GUIStyle(); }

    public static class GUI
    {
        /// <summary>The text of every label drawn in this frame's OnGUI.</summary>
        public static readonly List<string> Labels = new List<string>();
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static void Label(Rect position, string text, GUIStyle style) => Labels.Add(text);
        public static void DrawTexture(Rect position, Texture image) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvided }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum CullMode { Off, Front, Back }
}
