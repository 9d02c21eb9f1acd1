// J15-J18: the body seen from the eyes, held items, facing, spine and legs, weapon hold, own
// effects and damage numbers, grass.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingEyes;
using Xunit;

public class BodyTests : GameTest
{
    /// <summary>
    /// The main camera is the Camera on the game camera object. Its Drawn list is compared below
    /// with the sky camera's list to see which parts each view shows.
    /// </summary>
    private static Camera Main => GameCamera.instance.GetComponent<Camera>();
    /// <summary>
    /// Keeps only renderers under the player's transform and keeps their draw order, so Take(3)
    /// checks the first three things drawn, in order.
    /// </summary>
    private static string[] Drew(Camera camera) => camera.Drawn.Where(r => r.transform.IsChildOf(Player.transform)).Select(r => r.name).ToArray();
    /// <summary>
    /// Reads bones through the Animator on m_visual, so positions and rotations come from the
    /// animated rig rather than the player root.
    /// </summary>
    private static Transform Bone(HumanBodyBones bone) => Player.m_visual.GetComponent<Animator>().GetBoneTransform(bone);
    private static VisEquipment Vis => Player.GetComponent<VisEquipment>();

    [Fact]
    public void FirstPersonDrawsTheHeadlessBodyAndHeldItemsShrink()
    {
        Run("equip sword", "equip shield", "equip helmet", "equip cape", "frames 30");
        Assert.True(Player.m_visual.activeSelf);
        // In first person the held sword and shield come first, then VikingEyes_body. The regular
        // body, hair, beard, helmet and cape must all be missing from the main camera.
        Assert.Equal(new[] { "sword", "shield", "VikingEyes_body" }, Drew(Main).Take(3));
        Assert.Empty(Drew(Main).Intersect(new[] { "body", "Hair", "Beard", "Helmet", "Cape" }));
        // The parts missing from the main view still reach the sky camera, so they are hidden per
        // camera and not switched off.
        Assert.Contains("Hair", Drew(GameCamera.instance.m_skyCamera));
        Assert.Contains("Cape", Drew(GameCamera.instance.m_skyCamera));
        Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.On, Vis.m_bodyModel.shadowCastingMode);
        // Index 1 depends on the child order of the body model's skinned renderers. One of its
        // bones scaled below 0.001 is what makes the drawn body headless.
        Assert.True(Vis.m_bodyModel.GetComponentsInChildren<SkinnedMeshRenderer>()[1].bones.Any(b => b.localScale.x < 0.001f));
        // Held items shrink only in first person: 0.85 for the sword here, 0.65 for a torch, and
        // back to 1 in third person.
        Assert.Equal(0.85f, Vis.RightItemInstance.transform.localScale.x, 3);
        // Setting returns an undo, so HideCapeFromEyes goes back to its old value when the using
        // block ends. One frame is enough for the cape to show.
        using (Setting("5 - Body|HideCapeFromEyes", "false")) { Run("frames 1"); Assert.Contains("Cape", Drew(Main)); }

        Run("equip chest", "frames 2");
        Assert.Contains("VikingEyes_Chest", Drew(Main));
        Run("equip torch", "frames 2");
        Assert.Equal(0.65f, Vis.RightItemInstance.transform.localScale.x, 3);

        // While dodging, the torch is not drawn and a VikingEyes_proxy under the right hand bone
        // is squashed to near zero. The 60 frames let the dodge end before the view toggles.
        Run("dodge 0 1", "frames 3");
        Assert.DoesNotContain("torch", Drew(Main));
        Assert.True(Bone(HumanBodyBones.RightHand).GetComponentsInChildren<Transform>().Any(t => t.name == "VikingEyes_proxy" && t.localScale.x < 0.001f));
        Run("frames 60");

        // An empty Except means every listed part is drawn in third person. The replacement body
        // is gone and the item is back at scale 1.
        Run("key H", "frames 90");
        Assert.Empty(new[] { "body", "Hair", "Beard", "torch", "shield", "Helmet", "Cape", "Chest" }.Except(Drew(Main)));
        Assert.DoesNotContain("VikingEyes_body", Drew(Main));
        Assert.Equal(1f, Vis.RightItemInstance.transform.localScale.x, 3);
        // In third person SetVisible(false) really hides the visual. Back in first person the same
        // call leaves m_visual active, as KeepVisible requires.
        Player.SetVisible(false);
        Assert.False(Player.m_visual.activeSelf);
        Run("key H", "frames 90");
        Player.SetVisible(false);
        Assert.True(Player.m_visual.activeSelf);
    }

    [Fact]
    public void BodyFacesTheViewBendsTheSpineAndTurnsTheLegs()
    {
        // While moving, the body yaw follows the 90° view. Sneaking turns off facing the view, so
        // the body ends at 180° instead.
        Run("look 90 0", "move 1 0", "frames 10");
        Assert.Equal(90f, Player.transform.eulerAngles.y, 1);
        Run("gait sneak", "frames 10");
        Assert.Equal(180f, Player.transform.eulerAngles.y, 1);
        Run("gait jog", "move 0 0", "look 0 40", "frames 60");
        Assert.Equal(0f, Player.transform.eulerAngles.y, 0);
        // Looking 40° down while standing bends the chest by more than 1° but by at most 15 × 0.35
        // = 5.25°, plus a small tolerance.
        Quaternion bent = Bone(HumanBodyBones.Chest).localRotation;
        Assert.True(Quaternion.Angle(bent, Quaternion.identity) > 1f);
        Assert.True(Quaternion.Angle(bent, Quaternion.identity) <= 15f * 0.35f + 0.01f);
        // BeforeRig puts the chest back to identity, so each frame's bend is applied fresh and
        // never stacks on the last one.
        BodyPresence.Instance.BeforeRig();
        Assert.Equal(0f, Quaternion.Angle(Bone(HumanBodyBones.Chest).localRotation, Quaternion.identity), 2);
        Run("look 0 0", "frames 30");

        // With a 30° threshold, a 20° look keeps the feet at 0° and twists the spine instead. A
        // 50° look passes the threshold, and the body turns to within about 2° of 50.
        using (Setting("5 - Body|LegsTurnThreshold", "30"))
        {
            Run("look 20 0", "frames 30");
            Assert.Equal(0f, Player.transform.eulerAngles.y, 0);
            Assert.True(Quaternion.Angle(Bone(HumanBodyBones.Spine).localRotation, Quaternion.identity) > 1f);
            Run("look 50 0", "frames 60");
            Assert.InRange(Player.transform.eulerAngles.y, 47.9f, 50.1f);
        }
        Run("look 0 0", "frames 60");
    }

    [Fact]
    public void WeaponHoldRaisesTheHandsIntoView()
    {
        Vector3 Hand() => Player.m_eye.position - Bone(HumanBodyBones.RightHand).position;
        Run("equip sword", "equip shield", "frames 120");
        // After 120 frames with sword and shield, the ready pose holds the right hand above 1.3
        // and more than 0.3 ahead in world space.
        Vector3 held = Bone(HumanBodyBones.RightHand).position;
        Assert.True(held.y > 1.3f && held.z > 0.3f, held.ToString());
        float leftRest = Bone(HumanBodyBones.LeftHand).position.y;
        // Blocking lifts the left hand more than 0.05 above its resting height.
        Run("state blocking on", "frames 60");
        Assert.True(Bone(HumanBodyBones.LeftHand).position.y > leftRest + 0.05f);
        // Ten frames into an attack, the right hand has dropped more than 0.1 below its held
        // height.
        Run("state blocking off", "frames 60", "attack", "frames 10");
        Assert.True(Bone(HumanBodyBones.RightHand).position.y < held.y - 0.1f);
        Run("frames 120");
        // With ReadyPose at 0 the hands are not raised, and the right hand falls below 1.
        using (Setting("5 - Body|ReadyPose", "0"))
        {
            Run("frames 60");
            Assert.True(Bone(HumanBodyBones.RightHand).position.y < 1f);
        }
    }

    [Fact]
    public void OwnEffectsNearTheEyesAndOwnDamageNumbersHide()
    {
        // Of the two effects, the main camera draws only one and the sky camera draws both. So the
        // effect near the eyes is hidden from the main view only, and no player MeshRenderer has
        // forceRenderingOff set.
        Run("effect 0.3", "effect 3", "frames 40");
        Assert.Equal(new[] { "effect" }, Drew(Main).Where(n => n == "effect"));
        Assert.Equal(new[] { "effect", "effect" }, Drew(GameCamera.instance.m_skyCamera).Where(n => n == "effect"));
        Assert.DoesNotContain(Player.GetComponentsInChildren<MeshRenderer>(), r => r.forceRenderingOff);
        Run("target clear");

        // The live list is cleared first, so only damage texts from this test are counted.
        List<string> texts = DamageText.instance.m_texts;
        texts.Clear();
        // Neither an open hit nor a blocked hit leaves a damage text in first person. The single
        // hit taken while in third person is recorded as "Normal 5".
        Run("hit 5", "equip shield", "state blocking on", "frames 30", "hit 5", "state blocking off", "frames 60");
        Assert.Empty(texts);
        Run("key H", "frames 90", "hit 5", "key H", "frames 90");
        Assert.Equal(new[] { "Normal 5" }, texts);
    }

    [Fact]
    public void GrassScalesFromItsOriginalsAndRestores()
    {
        ClutterSystem clutter = ClutterSystem.instance;
        // The starting minimum is 0.8 × 0.8 = 0.64. At 1.2 the range becomes 0.96 to 1.68, worked
        // from the original 0.8 and 1.4 rather than from 0.64, and it costs exactly one rebuild.
        Assert.Equal(0.8f * 0.8f, clutter.m_clutter[0].m_scaleMin, 4);
        int rebuilds = clutter.m_rebuilds;
        using (Setting("5 - Body|GrassScale", "1.2"))
        {
            Run("frames 40");
            Assert.Equal((0.8f * 1.2f, 1.4f * 1.2f), (clutter.m_clutter[0].m_scaleMin, clutter.m_clutter[0].m_scaleMax));
            Assert.Equal(rebuilds + 1, clutter.m_rebuilds);
        }
        Run("frames 40");
        // Restore puts the original 0.8 and 1.4 back.
        GrassScale.Restore();
        Assert.Equal((0.8f, 1.4f), (clutter.m_clutter[0].m_scaleMin, clutter.m_clutter[0].m_scaleMax));
        Run("frames 40");
    }

    [Fact]
    public void BoneTweaksRestoreOnlyWhatTheyWrote()
    {
        // Two 10° rotations followed by Restore return the bone to identity, so Restore undoes the
        // total of its own writes.
        var bone = new GameObject("bone").transform;
        var tweak = new BoneTweak();
        tweak.Reset(bone);
        tweak.Rotate(Quaternion.Euler(10f, 0f, 0f));
        tweak.Rotate(Quaternion.Euler(10f, 0f, 0f));
        tweak.Restore();
        Assert.Equal(Quaternion.identity, bone.localRotation);
        // When another writer sets a 5° yaw after the tweak, Restore keeps that yaw. Only the
        // tweak's own part is taken back.
        tweak.Rotate(Quaternion.Euler(10f, 0f, 0f));
        bone.localRotation = Quaternion.Euler(0f, 5f, 0f);
        tweak.Restore();
        Assert.Equal(5f, bone.localEulerAngles.y, 3);
        UnityEngine.Object.Destroy(bone.gameObject);

        // GetSpineChain fills the given array with Spine then Chest and returns how many it wrote.
        // It returns 0 for an empty array.
        var chain = new Transform[2];
        PlayerBones bones = PlayerBones.Find(Player);
        Assert.Equal(2, bones.GetSpineChain(chain));
        Assert.Equal(new[] { "Spine", "Chest" }, chain.Select(t => t.name));
        Assert.Equal(0, bones.GetSpineChain(new Transform[0]));
        Assert.False(PlayerBones.Find(null).Valid);
    }

    [Fact]
    public void FaceViewAndKeepVisibleConditions()
    {
        // Facing the view needs movement. Sneaking, swimming, being attached, riding, being
        // encumbered or standing still each turn it off.
        Run("move 0 1", "frames 2");
        Assert.True(BodyPresence.ShouldFaceView(Player));
        foreach (string state in new[] { "sneak", "swimming", "attached", "riding", "encumbered" })
        {
            Run("state " + state + " on");
            Assert.False(BodyPresence.ShouldFaceView(Player), state);
            Run("state " + state + " off");
        }
        Run("move 0 0", "frames 2");
        Assert.False(BodyPresence.ShouldFaceView(Player));
        // KeepVisible is false for a null player and false when the plug-in's Enabled setting is
        // off.
        Assert.True(BodyPresence.KeepVisible(Player));
        Assert.False(BodyPresence.KeepVisible(null));
        using (Setting("1 - General|Enabled", "false")) Assert.False(BodyPresence.KeepVisible(Player));
    }
}
