// Stand-in for the game's hit, item, skill and attack data (HitData, ItemDrop, Skills, Attack) and
// for the objects a swing can damage. Members are named as the plug-in calls them; the bodies do the
// plain thing.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Imitates the game's hit, item, skill and attack data with plain state. Create fills an item's
/// shared data for a fixed set of names. Attack.OnAttackTrigger calls Damage on each active
/// IDestructible behaviour in reach, and every DamageTarget records the hits it is given.
/// </summary>
public interface IDestructible
{
    void Damage(HitData hit);
}

public struct ZDOID
{
    public long m_id;
    public static ZDOID None => default(ZDOID);
    public bool IsNone() => m_id == 0;
    public static bool operator ==(ZDOID a, ZDOID b) => a.m_id == b.m_id;
    public static bool operator !=(ZDOID a, ZDOID b) => a.m_id != b.m_id;
    public override bool Equals(object obj) => obj is ZDOID other && other.m_id == m_id;
    public override int GetHashCode() => m_id.GetHashCode();
}

public class HitData
{
    public enum HitType
    {
        Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Self,
        CinderFire = 20, AshlandsOcean = 21
    }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() =>
            m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier;
            m_spirit *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public bool m_ranged;
    public HitType m_hitType;
    public ZDOID m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public bool HaveAttacker() => !m_attacker.IsNone();
}

public static class Skills
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes,
        WoodCutting, Crossbows
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Hands, Trophy,
            TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, TwoHandedWeaponLeft
        }

        public enum AnimationState
        {
            Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, FishingRod, Crossbow,
            Knives, Staves, Greatsword, MagicItem, DualAxes, Scythe
        }

        public class SharedData
        {
            public string m_name;
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public AnimationState m_animationState;
            public Attack m_attack;
            public Attack m_secondaryAttack;
            public float m_timedBlockBonus = 1f;
            public float m_blockPower;
            public bool m_dodgeable;
            public float m_movementModifier;
            public PieceTable m_buildPieces;
            /// <summary>The held model's mesh size, metres (x across, y up, z along the item).</summary>
            public Vector3 m_size = new Vector3(0.1f, 0.1f, 0.5f);
        }

        public SharedData m_shared = new SharedData();
    }

    /// <summary>The game's items by name, as the host equips them.</summary>
    public static ItemData Create(string name)
    {
        var d = new ItemData.SharedData { m_name = name };
        Attack Melee(Attack.AttackType type, float angle = 90f) => new Attack { m_attackType = type, m_attackAngle = angle };
        Attack Shot(string projectile) => new Attack { m_attackType = Attack.AttackType.Projectile, m_attackProjectile = Projectile.Prefab(projectile) };
        void Weapon(ItemData.ItemType item, Skills.SkillType skill, ItemData.AnimationState state, Attack attack, Vector3 size, Attack secondary = null)
        {
            d.m_itemType = item; d.m_skillType = skill; d.m_animationState = state; d.m_attack = attack; d.m_size = size;
            d.m_secondaryAttack = secondary ?? attack; d.m_blockPower = 10f;
        }
        var one = ItemData.ItemType.OneHandedWeapon;
        var two = ItemData.ItemType.TwoHandedWeapon;
        switch (name)
        {
            case "sword": Weapon(one, Skills.SkillType.Swords, ItemData.AnimationState.OneHanded, Melee(Attack.AttackType.Horizontal), new Vector3(0.08f, 0.04f, 1f)); break;
            case "greatsword": Weapon(two, Skills.SkillType.Swords, ItemData.AnimationState.Greatsword, Melee(Attack.AttackType.Horizontal), new Vector3(0.1f, 0.05f, 1.6f)); break;
            case "axe": Weapon(one, Skills.SkillType.Axes, ItemData.AnimationState.OneHanded, Melee(Attack.AttackType.Horizontal), new Vector3(0.2f, 0.05f, 0.8f)); break;
            case "battleaxe": Weapon(two, Skills.SkillType.Axes, ItemData.AnimationState.TwoHandedAxe, Melee(Attack.AttackType.Horizontal), new Vector3(0.4f, 0.05f, 1.5f)); break;
            case "club": Weapon(one, Skills.SkillType.Clubs, ItemData.AnimationState.OneHanded, Melee(Attack.AttackType.Vertical), new Vector3(0.12f, 0.12f, 0.8f)); break;
            case "sledge": Weapon(two, Skills.SkillType.Clubs, ItemData.AnimationState.TwoHandedClub, Melee(Attack.AttackType.Area, 360f), new Vector3(0.3f, 0.3f, 1.4f)); break;
            case "atgeir": Weapon(two, Skills.SkillType.Polearms, ItemData.AnimationState.Atgeir, Melee(Attack.AttackType.Horizontal), new Vector3(0.1f, 0.05f, 2f), Melee(Attack.AttackType.Area, 360f)); break;
            case "spear": Weapon(one, Skills.SkillType.Spears, ItemData.AnimationState.OneHanded, Melee(Attack.AttackType.Vertical, 30f), new Vector3(0.05f, 0.05f, 1.8f), Shot("spear_projectile")); break;
            case "knife": Weapon(one, Skills.SkillType.Knives, ItemData.AnimationState.Knives, Melee(Attack.AttackType.Horizontal), new Vector3(0.04f, 0.02f, 0.35f)); break;
            case "pickaxe": Weapon(two, Skills.SkillType.Pickaxes, ItemData.AnimationState.TwoHandedClub, Melee(Attack.AttackType.Vertical, 30f), new Vector3(0.5f, 0.05f, 1.1f)); d.m_itemType = ItemData.ItemType.Tool; break;
            case "fists": Weapon(ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Unarmed, ItemData.AnimationState.Unarmed, Melee(Attack.AttackType.Horizontal), Vector3.zero); break;
            case "bow": Weapon(ItemData.ItemType.Bow, Skills.SkillType.Bows, ItemData.AnimationState.Bow, Shot("arrow"), new Vector3(0.1f, 1.3f, 0.1f)); d.m_dodgeable = true; break;
            case "crossbow": Weapon(ItemData.ItemType.Bow, Skills.SkillType.Crossbows, ItemData.AnimationState.Crossbow, Shot("bolt"), new Vector3(0.6f, 0.1f, 0.8f)); d.m_dodgeable = true; break;
            case "staff": Weapon(two, Skills.SkillType.ElementalMagic, ItemData.AnimationState.Staves, Shot("fireball"), new Vector3(0.06f, 0.06f, 1.6f)); break;
            case "shield": d.m_itemType = ItemData.ItemType.Shield; d.m_blockPower = 30f; d.m_timedBlockBonus = 2f; d.m_size = new Vector3(0.6f, 0.7f, 0.08f); break;
            case "towershield": d.m_itemType = ItemData.ItemType.Shield; d.m_blockPower = 60f; d.m_timedBlockBonus = 1f; d.m_size = new Vector3(0.8f, 1.3f, 0.1f); break;
            case "torch": Weapon(ItemData.ItemType.Torch, Skills.SkillType.Clubs, ItemData.AnimationState.Torch, Melee(Attack.AttackType.Horizontal), new Vector3(0.06f, 0.06f, 1f)); break;
            case "hammer": case "hoe": case "cultivator":
                Weapon(ItemData.ItemType.Tool, Skills.SkillType.None, ItemData.AnimationState.OneHanded, Melee(Attack.AttackType.Vertical), new Vector3(0.15f, 0.05f, 0.6f));
                d.m_buildPieces = new GameObject("_" + char.ToUpperInvariant(name[0]) + name.Substring(1) + "PieceTable").AddComponent<PieceTable>();
                break;
            case "helmet": d.m_itemType = ItemData.ItemType.Helmet; break;
            case "chest": d.m_itemType = ItemData.ItemType.Chest; d.m_movementModifier = -0.2f; break;
            case "legs": d.m_itemType = ItemData.ItemType.Legs; break;
            case "cape": d.m_itemType = ItemData.ItemType.Shoulder; break;
            default: return null;
        }
        return new ItemData { m_shared = d };
    }
}

public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public float m_attackAngle = 90f;
    public float m_attackRange = 2.5f;
    public bool m_hitTerrain;
    public bool m_useCharacterFacing;
    public GameObject m_attackProjectile;
    /// <summary>Where the last projectile of this attack was aimed.</summary>
    public Vector3 m_lastAimDir;

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammoItem;
    private int m_currentAttackCainLevel;

    public Attack Clone() => (Attack)MemberwiseClone();

    internal void Start(Humanoid character, ItemDrop.ItemData weapon, int chainLevel)
    {
        m_character = character;
        m_weapon = weapon;
        m_currentAttackCainLevel = chainLevel;
    }

    public ItemDrop.ItemData GetWeapon() => m_weapon;

    /// <summary>The hit moment: melee damages what is in reach in front, an area attack what is around,
    /// a projectile takes its spawn point and aim.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        Humanoid character = m_character;
        if (character == null || character.IsStaggering()) return;
        // A projectile attack here only records its aim direction and spawns nothing, unlike the
        // game, which launches the projectile.
        if (m_attackType == AttackType.Projectile)
        {
            GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir);
            m_lastAimDir = aimDir;
            return;
        }
        bool area = m_attackType == AttackType.Area;
        Vector3 origin = character.transform.position + Vector3.up;
        bool hitSomething = false;
        // Unlike the game, which finds melee targets through physics queries against colliders and
        // layers, this stub scans every active behaviour in the scene that implements
        // IDestructible, so colliders and line of sight play no part.
        foreach (MonoBehaviour target in Object.FindObjectsOfType<MonoBehaviour>().Where(b => b is IDestructible && b != character && b.gameObject.activeInHierarchy).ToArray())
        {
            Vector3 to = target.transform.position + Vector3.up - origin;
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            if (flat.magnitude > (area ? 3f : m_attackRange)) continue;
            if (!area && Vector3.Angle(character.transform.forward, flat) > Mathf.Max(m_attackAngle, 30f) * 0.5f) continue;
            var hit = new HitData { m_attacker = character.GetZDOID(), m_dir = flat.normalized, m_point = target.transform.position + Vector3.up, m_hitType = HitData.HitType.PlayerHit };
            // Every hit carries a fixed 10 slash damage whatever the weapon, skill or chain level,
            // while the game derives damage from the weapon.
            hit.m_damage.m_slash = 10f;
            ((IDestructible)target).Damage(hit);
            hitSomething = true;
        }
        if (hitSomething) character.FreezeFrame(0.15f);
        else if (area) m_hitTerrain = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        Transform eye = m_character.m_eye;
        spawnPoint = eye.position + eye.rotation * new Vector3(0.25f, -0.3f, 0.5f);
        aimDir = eye.forward;
    }
}

public class Projectile : MonoBehaviour
{
    public bool m_hitOwner;
    public bool m_hitFriendly;

    internal static GameObject Prefab(string name)
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        prefab.AddComponent<Projectile>();
        return prefab;
    }

    /// <summary>The object a collider belongs to: the nearest parent that can be damaged, else its own.</summary>
    public static GameObject FindHitObject(Collider collider)
    {
        for (Transform t = collider.transform; t != null; t = t.parent)
            if (t.GetComponent<IDestructible>() != null) return t.gameObject;
        return collider.gameObject;
    }
}

public class BaseAI : MonoBehaviour
{
    /// <summary>
    /// Two characters count as enemies here only when exactly one of them is a Player, while the
    /// game compares their factions.
    /// </summary>
    public static bool IsEnemy(Character a, Character b) => (a is Player) != (b is Player);
    /// <summary>
    /// Fixed at false in this stub.
    /// </summary>
    public bool IsAggravatable() => false;
}

/// <summary>The things a swing can damage; each keeps the hits it took.</summary>
public abstract class DamageTarget : MonoBehaviour, IDestructible
{
    public readonly List<HitData> m_hits = new List<HitData>();
    public abstract void Damage(HitData hit);
}

/// <summary>
/// These Damage methods only record the hit; unlike the game, they change no health and drop
/// nothing.
/// </summary>
public class TreeBase : DamageTarget { [MethodImpl(MethodImplOptions.NoInlining)] public override void Damage(HitData hit) => m_hits.Add(hit); }
public class TreeLog : DamageTarget { [MethodImpl(MethodImplOptions.NoInlining)] public override void Damage(HitData hit) => m_hits.Add(hit); }
public class MineRock : DamageTarget { [MethodImpl(MethodImplOptions.NoInlining)] public override void Damage(HitData hit) => m_hits.Add(hit); }
public class MineRock5 : DamageTarget { [MethodImpl(MethodImplOptions.NoInlining)] public override void Damage(HitData hit) => m_hits.Add(hit); }

[System.Flags]
public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4 }

public class Destructible : DamageTarget
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public DestructibleType GetDestructibleType() => m_destructibleType;
    [MethodImpl(MethodImplOptions.NoInlining)] public override void Damage(HitData hit) => m_hits.Add(hit);
}

public class WearNTear : DamageTarget
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble }
    public MaterialType m_materialType;
    [MethodImpl(MethodImplOptions.NoInlining)] public override void Damage(HitData hit) => m_hits.Add(hit);
}

public class PieceTable : MonoBehaviour { }

public class Ship : MonoBehaviour { }
