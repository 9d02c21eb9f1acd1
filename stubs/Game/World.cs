// Stand-in for the game's world: its start (camera, clutter, the local player with a humanoid rig),
// its third-person camera, the grass clutter system, water, damage numbers and the menus' static
// flags. Everything here is plain state that the host sets through Game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Holds the world's plain state that the host sets directly: flags for open screens, the ground
/// and water, and the damage rate. Begin builds the camera, damage text, chat, clutter system and
/// ship, then spawns a local player on a simple humanoid rig. GameCamera, ZInput and the menu
/// classes read these static values instead of real input or UI state.
/// </summary>
public static class Game
{
    public static float m_localDamgeTakenRate = 1f;
    public static float m_groundHeight;
    public static float? m_waterLevel;
    public static FootStep.GroundMaterial m_groundMaterial = FootStep.GroundMaterial.Grass;
    /// <summary>Menus, chat, console, map and other screen states that are open.</summary>
    public static readonly HashSet<string> m_screens = new HashSet<string>();
    internal static Ship Ship;

    public static bool Screen(string name) => m_screens.Contains(name);

    /// <summary>The game's start: the camera, the clutter system, damage numbers, chat and the local player.</summary>
    public static Player Begin()
    {
        var cameraObject = new GameObject("GameCamera");
        cameraObject.AddComponent<Camera>();
        cameraObject.AddComponent<GameCamera>();
        new GameObject("DamageText").AddComponent<DamageText>();
        new GameObject("Chat").AddComponent<Chat>();
        var clutter = new GameObject("ClutterSystem").AddComponent<ClutterSystem>();
        clutter.m_clutter.Add(new ClutterSystem.Clutter { m_name = "grass", m_scaleMin = 0.8f, m_scaleMax = 1.4f });
        clutter.m_clutter.Add(new ClutterSystem.Clutter { m_name = "heath grass", m_scaleMin = 1f, m_scaleMax = 1.5f });
        clutter.m_clutter.Add(new ClutterSystem.Clutter { m_name = "flowers", m_scaleMin = 0.6f, m_scaleMax = 1.1f });
        Ship = new GameObject("Karve").AddComponent<Ship>();
        return SpawnPlayer();
    }

    private static Transform Bone(string name, Transform parent, float x, float y, float z)
    {
        var bone = new GameObject(name).transform;
        bone.SetParent(parent, false);
        bone.position = new Vector3(x, y, z);
        return bone;
    }

    private static Player SpawnPlayer()
    {
        var root = new GameObject("Player");
        root.layer = LayerMask.NameToLayer("character");
        var visual = new GameObject("Visual");
        visual.transform.SetParent(root.transform, false);
        Animator animator = visual.AddComponent<Animator>();
        var bones = animator.HumanBones;
        Transform armature = Bone("Armature", visual.transform, 0f, 0f, 0f);
        Transform hips = bones[HumanBodyBones.Hips] = Bone("Hips", armature, 0f, 1f, 0f);
        Transform spine = bones[HumanBodyBones.Spine] = Bone("Spine", hips, 0f, 1.12f, 0f);
        Transform chest = bones[HumanBodyBones.Chest] = Bone("Chest", spine, 0f, 1.3f, 0f);
        Transform neck = bones[HumanBodyBones.Neck] = Bone("Neck", chest, 0f, 1.5f, 0f);
        Transform head = bones[HumanBodyBones.Head] = Bone("Head", neck, 0f, 1.6f, 0.02f);
        foreach (int side in new[] { -1, 1 })
        {
            string s = side < 0 ? "Left" : "Right";
            Transform shoulder = Bone(s + "Shoulder", chest, side * 0.08f, 1.45f, 0f);
            Transform upper = Bone(s + "UpperArm", shoulder, side * 0.2f, 1.45f, 0f);
            Transform lower = Bone(s + "LowerArm", upper, side * 0.22f, 1.17f, 0f);
            Transform hand = Bone(s + "Hand", lower, side * 0.23f, 0.92f, 0.02f);
            Transform upperLeg = Bone(s + "UpperLeg", hips, side * 0.1f, 0.95f, 0f);
            Transform lowerLeg = Bone(s + "LowerLeg", upperLeg, side * 0.1f, 0.5f, 0f);
            Transform foot = Bone(s + "Foot", lowerLeg, side * 0.1f, 0.08f, 0.05f);
            bones[side < 0 ? HumanBodyBones.LeftShoulder : HumanBodyBones.RightShoulder] = shoulder;
            bones[side < 0 ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm] = upper;
            bones[side < 0 ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm] = lower;
            bones[side < 0 ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand] = hand;
            bones[side < 0 ? HumanBodyBones.LeftUpperLeg : HumanBodyBones.RightUpperLeg] = upperLeg;
            bones[side < 0 ? HumanBodyBones.LeftLowerLeg : HumanBodyBones.RightLowerLeg] = lowerLeg;
            bones[side < 0 ? HumanBodyBones.LeftFoot : HumanBodyBones.RightFoot] = foot;
        }
        var eye = new GameObject("EyePos").transform;
        eye.SetParent(root.transform, false);
        eye.localPosition = new Vector3(0f, 1.7f, 0f);

        Player player = root.AddComponent<Player>();
        player.m_eye = eye;
        player.m_visual = visual;
        player.m_hips = hips;
        root.AddComponent<FootStep>();
        VisEquipment vis = root.AddComponent<VisEquipment>();
        var allBones = new List<Transform>(bones.Values);
        vis.m_bodyModel = SkinnedPiece("body", visual.transform, allBones.ToArray(), new Vector3(0.6f, 1.8f, 0.4f), new Vector3(0f, 0.9f, 0f))
            .GetComponent<SkinnedMeshRenderer>();
        vis.SetHairAndBeard(head);
        Player.m_localPlayer = player;
        return player;
    }

    /// <summary>A skinned mesh piece under the parent, bound to the given bones.</summary>
    public static GameObject SkinnedPiece(string name, Transform parent, Transform[] bones, Vector3 size, Vector3 center)
    {
        var piece = new GameObject(name) { layer = parent.gameObject.layer };
        piece.transform.SetParent(parent, false);
        var renderer = piece.AddComponent<SkinnedMeshRenderer>();
        renderer.sharedMesh = new Mesh { name = name, bounds = new Bounds(center, size) };
        renderer.localBounds = new Bounds(center, size);
        renderer.bones = bones;
        renderer.rootBone = bones[0];
        renderer.sharedMaterial = new Material(null) { name = name };
        return piece;
    }

    /// <summary>A held item's model in the hand: a mesh renderer with its mesh bounds along +z.</summary>
    public static GameObject HeldItem(ItemDrop.ItemData item, Transform hand)
    {
        if (item == null || item.m_shared.m_size == Vector3.zero) return null;
        var instance = new GameObject(item.m_shared.m_name);
        instance.transform.SetParent(hand, false);
        Vector3 size = item.m_shared.m_size;
        instance.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(new Vector3(0f, 0f, size.z * 0.4f), size) };
        instance.AddComponent<MeshRenderer>().sharedMaterial = new Material(null);
        return instance;
    }

    /// <summary>Something to hit, this far in front of the player: a creature, tree, log, rock, rock5,
    /// destructible (named "tree" for a tree-flagged one) or building piece (named by its material).</summary>
    public static GameObject AddTarget(string kind, float distance, string name)
    {
        Player player = Player.m_localPlayer;
        var target = new GameObject(name ?? kind);
        target.transform.position = player.transform.position + player.GetLookYaw() * Vector3.forward * distance;
        target.transform.rotation = player.GetLookYaw() * Quaternion.Euler(0f, 180f, 0f);
        target.layer = LayerMask.NameToLayer(kind == "creature" ? "character" : "piece");
        var box = target.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 1f, 0f);
        box.size = new Vector3(0.8f, 2f, 0.8f);
        switch (kind)
        {
            case "creature": target.AddComponent<Character>(); break;
            case "tree": target.AddComponent<TreeBase>(); break;
            case "log": target.AddComponent<TreeLog>(); break;
            case "rock": target.AddComponent<MineRock>(); break;
            case "rock5": target.AddComponent<MineRock5>(); break;
            case "destructible":
                var destructible = target.AddComponent<Destructible>();
                if (name == "tree") destructible.m_destructibleType = DestructibleType.Tree;
                break;
            case "building":
                var piece = target.AddComponent<WearNTear>();
                if (name != null) piece.m_materialType = (WearNTear.MaterialType)System.Enum.Parse(typeof(WearNTear.MaterialType), name, true);
                break;
            case "wall": break;
            default: Object.Destroy(target); return null;
        }
        return target;
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public Camera m_skyCamera;
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public float m_nearClipPlaneMax = 0.2f;
    public float m_fov = 65f;
    public float m_zoomSens = 1f;
    public LayerMask m_blockCameraMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    private Camera m_camera;
    private float m_distance = 4f;
    private float m_shakeIntensity;
    private bool m_cameraShakeEnabled = true;

    public static bool InFreeFly() => Game.Screen("freefly");

    private void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
        var sky = new GameObject("SkyCamera");
        sky.transform.SetParent(transform, false);
        m_skyCamera = sky.AddComponent<Camera>();
    }

    public float Distance => m_distance;
    public float Shake => m_shakeIntensity;
    public void AddShake(float intensity) => m_shakeIntensity = Mathf.Max(m_shakeIntensity, intensity);

    /// <summary>The game's third-person camera: wheel zoom, the pose behind the eye, FOV, near clip,
    /// hiding the player when close, shake decay.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        // The camera is placed 0.25 m above and m_distance behind the eye with no check against
        // m_blockCameraMask, while the game pulls the camera closer when geometry blocks it.
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel() * m_zoomSens, m_minDistance, m_maxDistance);
        Quaternion look = player.m_eye.rotation;
        transform.SetPositionAndRotation(player.m_eye.position + look * new Vector3(0f, 0.25f, -m_distance), look);
        m_camera.fieldOfView = m_fov;
        m_skyCamera.fieldOfView = m_fov;
        m_camera.nearClipPlane = m_nearClipPlaneMax;
        player.SetVisible(m_distance > m_minDistance);
        // The shake flag is stored but never used here, and shake only decays by one unit per
        // second without moving the camera.
        m_cameraShakeEnabled = !Game.Screen("noshake");
        m_shakeIntensity = Mathf.Max(0f, m_shakeIntensity - Time.deltaTime);
    }
}

public class ClutterSystem : MonoBehaviour
{
    public class Clutter
    {
        public string m_name;
        public float m_scaleMin;
        public float m_scaleMax;
    }

    public static ClutterSystem instance;
    public List<Clutter> m_clutter = new List<Clutter>();
    public int m_rebuilds;

    private void Awake() => instance = this;
    /// <summary>
    /// Only counts calls in this stub; no clutter is cleared or rebuilt.
    /// </summary>
    public void ClearAll() => m_rebuilds++;
}

public enum LiquidType { Water, Tar, All = 10 }

public static class Floating
{
    /// <summary>
    /// The point, wave factor and liquid type are ignored, and the result is one global level or
    /// -10000 when none is set. The game, by contrast, samples the water at the given point.
    /// </summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) =>
        Game.m_waterLevel ?? -10000f;
}

public static class ZInput
{
    private static float scroll;
    private static int scrollFrame = -1;

    /// <summary>Host: the wheel moves by this much in the next frame.</summary>
    public static void Scroll(float value) { scroll = value; scrollFrame = Time.frameCount + 1; }
    /// <summary>
    /// A value set with Scroll is seen only on the next frame; for example, Scroll at frame 100
    /// gives its value on frame 101 and 0 on every other frame.
    /// </summary>
    public static float GetMouseScrollWheel() => Time.frameCount == scrollFrame ? scroll : 0f;
    /// <summary>
    /// Always false whatever the button name, while the game reads the bound input.
    /// </summary>
    public static bool GetButton(string name) => false;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    private void Awake() => instance = this;
    public bool HasFocus() => Game.Screen("chat");
}

/// <summary>
/// Each of these visibility checks only tests for a name in Game.m_screens, not the state of any
/// UI.
/// </summary>
public static class Console { public static bool IsVisible() => Game.Screen("console"); }
public static class TextInput { public static bool IsVisible() => Game.Screen("textinput"); }
public static class Menu { public static bool IsVisible() => Game.Screen("menu"); }
public static class InventoryGui { public static bool IsVisible() => Game.Screen("inventory"); }
public static class StoreGui { public static bool IsVisible() => Game.Screen("store"); }

public static class Minimap
{
    public static bool InTextInput() => Game.Screen("map");
    public static bool IsOpen() => Game.Screen("mapopen");
}

public static class Hud
{
    public static bool IsPieceSelectionVisible() => Game.Screen("pieces");
    public static bool InRadial() => Game.Screen("radial");
}

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }

    public static DamageText instance;
    /// <summary>The texts that were spawned.</summary>
    public readonly List<string> m_texts = new List<string>();

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddInworldText(TextType type, Vector3 pos, float distance, string text, bool mySelf)
    {
        // Only records the type and text; no text is shown in the world, and the position,
        // distance and mySelf are ignored.
        m_texts.Add(type + " " + text);
    }
}
