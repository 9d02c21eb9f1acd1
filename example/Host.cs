// The host example: starts the stand-in game, loads the plug-in the way the mod loader does, and runs
// one script command a line, each calling the stand-ins as the game would.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using VikingEyes;

public static class Host
{
    /// <summary>
    /// One frame's time step at 60 frames a second; Frames and Quit pass it to Engine.Frame for
    /// each frame they run.
    /// </summary>
    public const float Dt = 1f / 60f;
    public static Player Player;
    public static BaseUnityPlugin Plugin;
    /// <summary>
    /// Every FeelBus event since the last show; Show prints this list and then clears it.
    /// </summary>
    private static readonly List<FeelEvent> Events = new List<FeelEvent>();
    /// <summary>
    /// Objects the script placed with target, wall and effect; "target clear" destroys all of them,
    /// walls and effects included, not only targets.
    /// </summary>
    private static readonly List<GameObject> Targets = new List<GameObject>();
    /// <summary>
    /// State names that SetState puts into Game.m_screens rather than into the player's own states.
    /// </summary>
    private static readonly string[] Screens = { "chat", "console", "textinput", "menu", "map", "mapopen", "inventory", "store", "pieces", "radial", "freefly", "noshake" };
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Starts the game and loads the plug-in with its config under the given folder.</summary>
    public static void Start(string configFolder)
    {
        // Must be set before the plug-in loads, because the BaseUnityPlugin constructor builds its
        // .cfg path from Paths.ConfigPath.
        Paths.ConfigPath = configFolder;
        Player = Game.Begin();
        // Subscribed before the load, so events raised while the plug-in starts are kept too.
        FeelBus.Raised += e => Events.Add(e);
        Plugin = Chainloader.LoadPlugin(typeof(VikingEyes.Plugin));
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Engine.Frame(Dt);
    }

    private static float F(string text) => float.Parse(text, Inv);

    /// <summary>Runs one script line; returns what it prints.</summary>
    public static string Exec(string line)
    {
        int hash = line.IndexOf('#');
        // Everything after a # is a comment, and the rest splits on any whitespace: "look 90 10 #
        // turn" gives look, 90 and 10, and a blank or comment-only line does nothing.
        string[] a = (hash >= 0 ? line.Substring(0, hash) : line).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return "";
        switch (a[0])
        {
            case "frames": Frames(int.Parse(a[1], Inv)); break;
            // The first key is the main key and any further ones are held with it, each name
            // parsed ignoring case, e.g. "key f5 leftshift".
            case "key": Input.Press(Key(a[1]), a.Skip(2).Select(Key).ToArray()); break;
            case "scroll": ZInput.Scroll(F(a[1])); break;
            case "look": Player.SetLook(F(a[1]), F(a[2])); break;
            case "move": Player.SetMove(F(a[1]), F(a[2])); break;
            case "gait":
                // The three gaits exclude each other, and jog is the absence of all three, which
                // FootStep.OnFoot reads as Jog when the player is neither swimming nor sneaking.
                Player.m_states.ExceptWith(new[] { "walk", "run", "sneak" });
                if (a[1] != "jog") Player.m_states.Add(a[1]);
                break;
            case "state": SetState(a[1], a[2] == "on"); break;
            case "ground":
                Game.m_groundHeight = F(a[1]);
                if (a.Length > 2) Game.m_groundMaterial = (FootStep.GroundMaterial)Enum.Parse(typeof(FootStep.GroundMaterial), a[2], true);
                break;
            // "water off" removes the level, and without a level Move no longer holds a swimming
            // body at the surface.
            case "water": Game.m_waterLevel = a[1] == "off" ? (float?)null : F(a[1]); break;
            case "wall": Wall(F(a[1])); break;
            case "effect": Effect(F(a[1])); break;
            case "step":
                // left and right map to the foot bone names, and any other word is used as a
                // transform name as it stands; First throws if no child has that name.
                string foot = a[1] == "left" ? "LeftFoot" : a[1] == "right" ? "RightFoot" : a[1];
                Player.GetComponent<FootStep>().OnFoot(Player.GetComponentsInChildren<Transform>().First(t => t.name == foot));
                break;
            case "jump": Player.Jump(); break;
            case "fall": Player.StartFall(F(a[1])); break;
            case "equip":
                // "equip none" first clears the left slot through the Shield clear type, then the
                // null item with no clear type falls to the default branch and clears the right
                // hand.
                if (a[1] == "none") Player.EquipItem(null, ItemDrop.ItemData.ItemType.Shield);
                // An unknown item name throws instead of equipping nothing.
                Player.EquipItem(a[1] == "none" ? null : ItemDrop.Create(a[1]) ?? throw new ArgumentException("no item " + a[1]));
                break;
            case "target":
                if (a[1] == "clear") { Targets.ForEach(UnityEngine.Object.Destroy); Targets.Clear(); }
                else Targets.Add(Game.AddTarget(a[1], F(a[2]), a.Length > 3 ? a[3] : null));
                break;
            case "attack": Player.StartAttack(null, a.Length > 1 && a[1] == "secondary"); break;
            case "hit": Hit(a); break;
            case "stagger": Player.RPC_Stagger(0L, -Player.transform.forward); break;
            case "dodge": Player.QueueDodge(F(a[1]), F(a[2])); break;
            case "shake": GameCamera.instance.AddShake(F(a[1])); break;
            case "set":
                // The value is cut from the raw line, not from the tokens, so it may hold spaces:
                // "set Section|Key = 75" gives section Section, key Key and text 75. A path
                // without | throws, and so does a section and key that were never bound.
                string rest = line.Substring(line.IndexOf("set", StringComparison.Ordinal) + 3);
                string path = rest.Substring(0, rest.IndexOf('=')).Trim();
                Plugin.Config[path.Split('|')[0], path.Split('|')[1]].SetSerializedValue(rest.Substring(rest.IndexOf('=') + 1).Trim());
                break;
            case "api": return Api(a);
            // Adds an entry to Chainloader.PluginInfos under the given GUID, with the remaining
            // words joined as its name, so a later lookup of that GUID finds it.
            case "plugin": Chainloader.Register(a[1], string.Join(" ", a.Skip(2))); break;
            case "show": return Print(Show());
            case "quit": return Print(Quit());
            default: throw new ArgumentException("unknown command: " + line);
        }
        return "";
    }

    /// <summary>
    /// Writes the text to standard output and also returns it, so both the console and the caller
    /// of Exec get it.
    /// </summary>
    private static string Print(string text)
    {
        System.Console.Write(text);
        return text;
    }

    private static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

    private static void SetState(string name, bool on)
    {
        if (name == "climbing") Valheim_Climbing_Mod.ClimbingState.Climbing = on;
        else if (name == "climbthrows") Valheim_Climbing_Mod.ClimbingState.Throws = on;
        else if (Screens.Contains(name)) { if (on) Game.m_screens.Add(name); else Game.m_screens.Remove(name); }
        else if (on) Player.m_states.Add(name);
        else Player.m_states.Remove(name);
    }

    private static void Wall(float distance)
    {
        var wall = new GameObject("wall") { layer = LayerMask.NameToLayer("static_solid") };
        Vector3 forward = Player.m_eye.forward;
        // The centre sits distance + 0.25 m ahead of the eye, and the wall is 0.5 m thick along
        // the view, so its near face is at distance: looking along +z with distance 2, the centre
        // is 2.25 m ahead and the face is at 2.0 m.
        wall.transform.position = Player.m_eye.position + forward * (distance + 0.25f);
        var box = wall.AddComponent<BoxCollider>();
        // The thin side faces the view: when the look is mostly along world z, the box is 3 m wide
        // on x and 0.5 m deep on z, otherwise the two sizes swap.
        box.size = new Vector3(Mathf.Abs(forward.z) > 0.5f ? 3f : 0.5f, 3f, Mathf.Abs(forward.z) > 0.5f ? 0.5f : 3f);
        Targets.Add(wall);
    }

    // An effect the way the game parents its own: a renderer under the player's root, in front of the eyes.
    private static void Effect(float distance)
    {
        var effect = new GameObject("effect");
        // Parented with its local values kept, then placed in world space in front of the eye.
        effect.transform.SetParent(Player.transform, false);
        effect.transform.position = Player.m_eye.position + Player.m_eye.forward * distance;
        // The 0.1 m bounds give the renderer a size that the camera can draw or cull.
        effect.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, Vector3.one * 0.1f) };
        effect.AddComponent<MeshRenderer>();
        Targets.Add(effect);
    }

    // hit DAMAGE [type T] [from X Z] [fire F] [poison P] [spirit S] [ranged] [noattacker]
    private static void Hit(string[] a)
    {
        // Defaults: an enemy hit from attacker id 1, with all its damage blunt and taken from the
        // first number; the options below change these.
        var hit = new HitData { m_hitType = HitData.HitType.EnemyHit, m_attacker = new ZDOID { m_id = 1 } };
        hit.m_damage.m_blunt = F(a[1]);
        Vector3 from = Vector3.forward;
        for (int i = 2; i < a.Length; i++)
        {
            switch (a[i])
            {
                // Each option that takes a value reads it with ++i, so an option missing its value
                // throws, and an unknown word is skipped.
                case "type": hit.m_hitType = (HitData.HitType)Enum.Parse(typeof(HitData.HitType), a[++i], true); break;
                case "from": from = new Vector3(F(a[++i]), 0f, F(a[++i])); break;
                case "fire": hit.m_damage.m_fire = F(a[++i]); break;
                case "poison": hit.m_damage.m_poison = F(a[++i]); break;
                case "spirit": hit.m_damage.m_spirit = F(a[++i]); break;
                case "ranged": hit.m_ranged = true; break;
                case "noattacker": hit.m_attacker = ZDOID.None; break;
            }
        }
        // from is the attacker's side in the look's frame, so (1,0,0) is to the right of where the
        // player looks. m_dir points from attacker to player, hence the minus: with yaw 0 and the
        // default forward, m_dir is (0,0,-1).
        hit.m_dir = -(Player.GetLookYaw() * from).normalized;
        // The hit lands 1.2 m above the player's position.
        hit.m_point = Player.transform.position + Vector3.up * 1.2f;
        Player.Damage(hit);
    }

    // api Method args: numbers as floats, x,y,z as a vector, anything else as text.
    private static string Api(string[] a)
    {
        // A comma argument needs three parts or it throws; a number always becomes a float, never
        // an int, so a method with an int parameter fails in Invoke.
        object[] args = a.Skip(2).Select(s =>
            s.Contains(',') ? (object)new Vector3(F(s.Split(',')[0]), F(s.Split(',')[1]), F(s.Split(',')[2]))
            : float.TryParse(s, NumberStyles.Float, Inv, out float f) ? f : (object)s).ToArray();
        // Members with this name are tried in order: a property or field always matches, and a
        // method only when it has as many parameters as there are arguments. If none matches,
        // First throws.
        MemberInfo member = typeof(VikingEyesApi).GetMember(a[1]).First(m => !(m is MethodInfo mi) || mi.GetParameters().Length == args.Length);
        // For a property or field the arguments are ignored and the static value is read.
        object result = member is PropertyInfo p ? p.GetValue(null) : member is FieldInfo f ? f.GetValue(null) : ((MethodInfo)member).Invoke(null, args);
        // A null result, which a void method also gives, prints nothing; otherwise the line is the
        // name, " = " and the value in invariant format.
        return result == null ? "" : Print(a[1] + " = " + Convert.ToString(result, Inv) + "\n");
    }

    public static string Show()
    {
        var text = new StringBuilder();
        GameCamera gameCamera = GameCamera.instance;
        Camera camera = gameCamera.GetComponent<Camera>();
        CameraRig rig = CameraRig.Instance;
        text.Append("camera ").Append(gameCamera.transform.position).Append(" rot ").Append(gameCamera.transform.eulerAngles)
            .Append(" fov ").Append(camera.fieldOfView.ToString("0.0", Inv)).Append(" near ").Append(camera.nearClipPlane.ToString("0.000", Inv))
            .Append(" distance ").Append(gameCamera.Distance.ToString("0.00", Inv)).Append('\n');
        // Without a camera rig instance, the view, context and layer lines are left out.
        if (rig != null)
        {
            text.Append("view ").Append(rig.FirstPersonWanted ? "first" : "third").Append(" weight ").Append(rig.FirstPersonWeight.ToString("0.00", Inv))
                .Append(" context ").Append(rig.ContextName).Append(rig.ForcedReason != null ? " (" + rig.ForcedReason + ")" : "")
                .Append(" eye ").Append(rig.EyeAnchorWorld).Append(" focus ").Append(rig.FocusDistance.ToString("0.00", Inv))
                .Append(" collision ").Append(rig.CollisionPull.ToString("0.000", Inv)).Append('\n');
            // Layer positions are printed in centimetres: 0.012 m shows as 1.2.
            foreach (FeelLayer layer in rig.Stack.Layers)
                text.Append("layer ").Append(layer.Name).Append(" pos ").Append((layer.Position * 100f).ToString()).Append(" cm rot ").Append(layer.Rotation).Append('\n');
        }
        text.Append("events");
        foreach (FeelEvent e in Events) text.Append(' ').Append(e.Type).Append('(').Append(e.Magnitude.ToString("0.00", Inv)).Append(e.Detail != null ? " " + e.Detail : "").Append(')');
        // The events, and the damage numbers below, are cleared after printing, so each show
        // reports only what came after the previous one.
        Events.Clear();
        text.Append("\ndrew");
        // The list holds only renderers the camera drew that sit under the player or carry the
        // VikingEyes_ name prefix.
        foreach (Renderer r in camera.Drawn.Where(r => r.transform.IsChildOf(Player.transform) || r.name.StartsWith("VikingEyes_", StringComparison.Ordinal)))
            text.Append(' ').Append(r.name);
        var vis = Player.GetComponent<VisEquipment>();
        // The local scale of each held item's instance, or - for an empty hand.
        text.Append("\nheld right ").Append(vis.RightItemInstance != null ? vis.RightItemInstance.transform.localScale.ToString() : "-")
            .Append(" left ").Append(vis.LeftItemInstance != null ? vis.LeftItemInstance.transform.localScale.ToString() : "-").Append('\n');
        List<string> numbers = DamageText.instance.m_texts;
        if (numbers.Count > 0) text.Append("numbers ").Append(string.Join(", ", numbers)).Append('\n');
        numbers.Clear();
        List<ClutterSystem.Clutter> grass = ClutterSystem.instance.m_clutter;
        if (grass.Count > 0)
            text.Append("grass ").Append(string.Join(", ", grass.Select(c => c.m_name + " " + c.m_scaleMin.ToString("0.00", Inv) + ".." + c.m_scaleMax.ToString("0.00", Inv)))).Append('\n');
        // Printed only once an attack has recorded a non-zero aim direction.
        if (Player.m_lastAttack != null && Player.m_lastAttack.m_lastAimDir != Vector3.zero) text.Append("aim ").Append(Player.m_lastAttack.m_lastAimDir).Append('\n');
        // A multi-line label gets "overlay " in front of each of its lines.
        foreach (string label in GUI.Labels) text.Append("overlay ").Append(label.Replace("\n", "\noverlay ")).Append('\n');
        return text.ToString();
    }

    public static string Quit()
    {
        // A second quit prints nothing, so when a script ends in quit and Program adds its own
        // quit, the count is reported once.
        if (Plugin == null) return "";
        // A frame runs between Destroy and the count so the destruction can finish first, as Unity
        // defers Destroy to the end of a frame.
        UnityEngine.Object.Destroy(Plugin.gameObject);
        Engine.Frame(Dt);
        Plugin = null;
        // Counts the methods Harmony still has patched with the plug-in's Guid among their patch
        // owners, which are the patches left behind after the plug-in is gone.
        int left = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(VikingEyes.Plugin.Guid));
        return "quit: patches left " + left + "\n";
    }
}
