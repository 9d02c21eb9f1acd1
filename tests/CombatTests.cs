// J13-J14: attacks, hits by material, misses, releases and bow aim; blocks, parries, guard breaks,
// hits taken, staggers and dodges.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using VikingEyes;
using Xunit;

public class CombatTests : GameTest
{
    /// <summary>
    /// Clears any target, equips the weapon and waits 100 frames so the last swing ends. It can
    /// place a target 1.5 away, optionally named, then returns every feel event raised by the
    /// attack over 60 frames.
    /// </summary>
    private static List<FeelEvent> Attack(string weapon, string target = null, string name = null, bool secondary = false)
    {
        Run("target clear", "equip " + weapon, "frames 100");
        if (target != null) Run("target " + target + " 1.5" + (name != null ? " " + name : ""));
        return Events(secondary ? "attack secondary" : "attack", "frames 60");
    }

    /// <summary>
    /// Single throws unless exactly one hit was raised, so each use also asserts a single hit.
    /// </summary>
    private static string Hit(List<FeelEvent> events) => events.Single(e => e.Type == FeelEventType.AttackHit).Detail;

    [Fact]
    public void AttacksWindUpHitByMaterialMissAndRelease()
    {
        // The windup comes first and its magnitude depends on the weapon: 1 for the sword, 0 for
        // the knife, 3.5 for the battleaxe. A sword hit on a creature reads as flesh with
        // magnitude 1.5.
        var swing = Attack("sword", "creature");
        Assert.Equal((FeelEventType.AttackWindup, 1f, "sword"), (swing[0].Type, swing[0].Magnitude, swing[0].Detail));
        Assert.Equal("flesh", Hit(swing));
        Assert.Equal(1.5f, swing.Single(e => e.Type == FeelEventType.AttackHit).Magnitude);
        Assert.Equal(0f, Attack("knife")[0].Magnitude);
        Assert.Equal(3.5f, Attack("battleaxe")[0].Magnitude);

        // Sixteen frames into an axe hit, hitstop is active and the Combat layer has rotated more
        // than 0.5.
        Run("equip axe", "target creature 1.5", "attack", "frames 16");
        Assert.True(Rig.HitstopActive);
        Assert.True(Layer("Combat").Rotation.magnitude > 0.5f);

        // Each tuple holds the target kind, an optional object name and the expected material.
        // Destructibles and buildings take their material from the name, and a copper rock reads
        // as ore.
        var targets = new[] { ("tree", null, "wood"), ("log", null, "wood"), ("rock", null, "stone"), ("rock", "rock_copper", "ore"),
            ("destructible", "tree", "wood"), ("destructible", "barrel", "wood"), ("destructible", "pot", "stone"),
            ("building", "wood", "wood"), ("building", "marble", "stone"), ("building", "iron", "metal") };
        foreach (var (kind, name, material) in targets) Assert.Equal(material, Hit(Attack("axe", kind, name)));
        // A pickaxe on rock also raises a Trauma event named "stone hit".
        Assert.Contains(Attack("pickaxe", "rock"), e => e.Type == FeelEventType.Trauma && e.Detail == "stone hit");

        // A sword swing with no target raises a miss of 0.45. A sledge with no target hits the
        // earth at 3.5 × 0.7 = 2.45 and shakes the ground.
        var miss = Attack("sword");
        Assert.Equal(0.45f, miss.Single(e => e.Type == FeelEventType.AttackMissed).Magnitude, 3);
        var slam = Attack("sledge");
        Assert.Equal(("earth", 3.5f * 0.7f), (Hit(slam), slam.Single(e => e.Type == FeelEventType.AttackHit).Magnitude));
        Assert.Contains(slam, e => e.Type == FeelEventType.Trauma && e.Detail == "ground shake");

        // Bow, crossbow and staff releases push back against the eye's forward (dot below -0.8). A
        // secondary spear throw pushes along it.
        foreach (var (weapon, detail) in new[] { ("bow", "bow release"), ("crossbow", "crossbow recoil"), ("staff", "staff recoil") })
        {
            FeelEvent release = Attack(weapon).Single(e => e.Type == FeelEventType.Impulse);
            Assert.Equal(detail, release.Detail);
            Assert.True(Vector3.Dot(release.Direction, Player.m_eye.forward) < -0.8f);
        }
        FeelEvent pull = Attack("spear", secondary: true).Single(e => e.Type == FeelEventType.Impulse);
        Assert.Equal("spear throw", pull.Detail);
        Assert.True(Vector3.Dot(pull.Direction, Player.m_eye.forward) > 0.99f);
    }

    [Fact]
    public void BowAimsFromTheEyesOnlyInFirstPerson()
    {
        // With a wall 4 away, the bow aims from the eyes: 3° to 8° off the camera's forward,
        // toward left and up. With the setting off, or in third person, the aim equals the eye's
        // forward.
        Run("equip bow", "frames 60", "wall 4", "attack", "frames 60");
        Vector3 aim = Player.m_lastAttack.m_lastAimDir, forward = GameCamera.instance.transform.forward;
        Assert.InRange(Vector3.Angle(aim, forward), 3f, 8f);
        Assert.True(aim.x < 0f && aim.y > 0f);
        using (Setting("8 - Combat|BowAimFromEyes", "false"))
        {
            Run("attack", "frames 60");
            Assert.True(Vector3.Angle(Player.m_lastAttack.m_lastAimDir, Player.m_eye.forward) < 0.01f);
        }
        Run("key H", "frames 90", "attack", "frames 60");
        Assert.True(Vector3.Angle(Player.m_lastAttack.m_lastAimDir, Player.m_eye.forward) < 0.01f);
    }

    [Fact]
    public void BlocksParriesGuardBreaksHitsStaggersAndDodges()
    {
        // A held block raises one Blocked event and tips the Combat layer below -0.3 on x.
        Run("equip shield", "state blocking on", "frames 30");
        var blocked = Events("hit 10", "frames 2").Single();
        Assert.Equal((FeelEventType.Blocked, "blocked"), (blocked.Type, blocked.Detail));
        Assert.True(Layer("Combat").Rotation.x < -0.3f);

        // Raising the block just 3 frames before the hit turns it into a parry, which starts slow
        // motion and a FOV pulse.
        Run("state blocking off", "frames 2", "state blocking on", "frames 3");
        var parry = Events("hit 10", "frames 2").Single();
        Assert.Equal((FeelEventType.Parried, "parry"), (parry.Type, parry.Detail));
        Assert.True(Rig.SlowMotionActive && Rig.FovPulseDegrees > 0f);

        Run("frames 60");
        // An 80 hit against the block breaks the guard and raises four events in this order, the
        // first being Blocked.
        var broken = Events("hit 80", "frames 2");
        Assert.Equal(new[] { "guard break", "guard break", "guard broken hit", "heavy hit" }, broken.Select(e => e.Detail));
        Assert.Equal(FeelEventType.Blocked, broken[0].Type);

        Run("state blocking off", "frames 90");
        // An open 10 hit with 5 fire raises a single HitTaken event of magnitude 0.15.
        var taken = Events("hit 10 fire 5", "frames 2").Single();
        Assert.Equal((FeelEventType.HitTaken, 0.15f, "hit"), (taken.Type, taken.Magnitude, taken.Detail));
        // The "hit" and "heavy hit" details are left out of the joined string, so a 30 hit must
        // name exactly these three events.
        var heavy = Events("hit 30", "frames 2");
        Assert.Equal("HitTaken Trauma Blink", string.Join(" ", heavy.Select(e => e.Type + (e.Detail == "heavy hit" || e.Detail == "hit" ? "" : e.Detail))));
        // Falls, drowning and attacker-less Undefined hits raise nothing. So does a 500 hit, after
        // which health is refilled for the later steps.
        Assert.Empty(Events("hit 30 type Fall", "hit 30 type Drowning", "hit 10 type Undefined noattacker", "frames 2"));
        Assert.Empty(Events("hit 500", "frames 2"));
        Player.m_health = Player.m_maxHealth;

        Run("frames 90");
        // A stagger raises one event and rotates the Combat layer. A second stagger 10 frames
        // later raises none.
        var stagger = Events("stagger", "frames 2");
        Assert.Equal((FeelEventType.Staggered, "stagger"), (stagger.Single().Type, stagger.Single().Detail));
        Assert.True(Layer("Combat").Rotation.magnitude > 0.5f);
        Run("frames 10");
        Assert.Empty(Events("stagger", "frames 2"));

        Run("frames 90");
        // Ten frames after a dodge to the right, the Combat layer has rolled below -1 on z.
        var dodge = Events("dodge 1 0", "frames 2").Single();
        Assert.Equal((FeelEventType.Dodged, "dodge"), (dodge.Type, dodge.Detail));
        Run("frames 10");
        Assert.True(Layer("Combat").Rotation.z < -1f);
        Run("frames 90");
    }

    [Fact]
    public void ProfilesClassesBlowsAndTimeEffectOverlap()
    {
        // Assert.Same checks the exact shared instance for each item name. The hammer falls to
        // Other, and null maps to None.
        var expected = new Dictionary<string, WeaponProfile>
        {
            ["sword"] = WeaponProfiles.Sword, ["greatsword"] = WeaponProfiles.Greatsword, ["axe"] = WeaponProfiles.Axe,
            ["battleaxe"] = WeaponProfiles.Battleaxe, ["club"] = WeaponProfiles.Club, ["sledge"] = WeaponProfiles.Sledge,
            ["atgeir"] = WeaponProfiles.Atgeir, ["spear"] = WeaponProfiles.Spear, ["knife"] = WeaponProfiles.Knife,
            ["pickaxe"] = WeaponProfiles.Pickaxe, ["fists"] = WeaponProfiles.Fists, ["bow"] = WeaponProfiles.Bow,
            ["crossbow"] = WeaponProfiles.Crossbow, ["staff"] = WeaponProfiles.Staff, ["hammer"] = WeaponProfiles.Other,
        };
        foreach (var pair in expected) Assert.Same(pair.Value, WeaponProfiles.For(ItemDrop.Create(pair.Key)));
        Assert.Same(WeaponProfiles.None, WeaponProfiles.For(null));

        // The sword's contact kick is 1.5 by default and 2.25 with MeleeKickMedium at 3. A heavy
        // setting of 0 gives the sledge no kick, and the bow never kicks.
        Assert.Equal(1.5f, WeaponProfiles.Sword.ContactKick());
        using (Setting("8 - Combat|MeleeKickMedium", "3")) Assert.Equal(2.25f, WeaponProfiles.Sword.ContactKick(), 4);
        using (Setting("8 - Combat|MeleeKickHeavy", "0")) Assert.Equal(0f, WeaponProfiles.Sledge.ContactKick());
        Assert.Equal(0f, WeaponProfiles.Bow.ContactKick());

        // An EnemyHit counts as a blow even with attacker id 0. Undefined counts only with a
        // nonzero attacker. Type 22 and CinderFire never count.
        MethodInfo isBlow = typeof(CombatHooks).GetMethod("IsBlow", BindingFlags.NonPublic | BindingFlags.Static);
        bool Blow(HitData.HitType type, long attacker) => (bool)isBlow.Invoke(null, new object[] { new HitData { m_hitType = type, m_attacker = new ZDOID { m_id = attacker } } });
        Assert.True(Blow(HitData.HitType.EnemyHit, 0));
        Assert.True(Blow(HitData.HitType.Undefined, 1));
        Assert.False(Blow(HitData.HitType.Undefined, 0));
        Assert.False(Blow((HitData.HitType)22, 1));
        Assert.False(Blow(HitData.HitType.CinderFire, 1));

        CameraRig loaded = Rig;
        var rig = new CameraRig();
        try
        {
            // Three overlapping slow motions give 0.25 per second for the first 1.0 s and full
            // speed after it. The NaN hitstop adds no stop.
            rig.SlowMotion(0.5f, 0.5f);
            rig.SlowMotion(0.2f, 0.25f);
            rig.SlowMotion(5f, 0.9f);
            rig.Hitstop(float.NaN);
            MethodInfo consume = typeof(CameraRig).GetMethod("ConsumeTimeEffects", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.Equal(0.25f * 0.1f, (float)consume.Invoke(rig, new object[] { 0.1f }), 5);
            Assert.Equal(0.25f * 0.9f, (float)consume.Invoke(rig, new object[] { 0.9f }), 5);
            Assert.Equal(0.5f, (float)consume.Invoke(rig, new object[] { 0.5f }), 5);
        }
        finally { rig.Dispose(); CameraRig.Instance = loaded; }
    }
}
