// Stand-in for the game's characters (Character, Humanoid, Player), the footstep component and the
// visible equipment. Plain state in fields that the host sets; the methods the plug-in patches are
// real, not inlined, and called in the order the game calls them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible
{
    public Transform m_eye;
    public GameObject m_visual;
    public float m_health = 100f;
    public float m_maxHealth = 100f;
    /// <summary>States the host switches on and off by name (swimming, sitting, dead, blocking, ...).</summary>
    public readonly HashSet<string> m_states = new HashSet<string>();

    protected Vector3 m_moveDir;
    private bool m_groundContact;
    private float m_maxAirAltitude;
    private Vector3 m_bodyVelocityCached;
    protected bool m_onGround = true;
    protected float m_verticalSpeed;
    protected float m_staggerTimer;
    public int m_freezeFrames;

    public bool Is(string state) => m_states.Contains(state);
    public GameObject GetVisual() => m_visual;
    public ZDOID GetZDOID() => new ZDOID { m_id = GetInstanceID() };
    public float GetMaxHealth() => m_maxHealth;
    public Vector3 GetVelocity() => m_bodyVelocityCached;
    public Vector3 GetHeadPoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * 1.7f;
    public bool IsDead() => m_health <= 0f || Is("dead");
    public bool IsStaggering() => m_staggerTimer > 0f;
    public bool IsOnGround() => m_onGround;
    public bool IsSwimming() => Is("swimming");
    public bool IsAttached() => Is("attached");
    public bool IsSitting() => Is("sitting");
    public bool IsEncumbered() => Is("encumbered");
    public bool IsRiding() => Is("riding");
    public bool IsTeleporting() => Is("teleporting");
    /// <summary>
    /// Always false in this stub; the game reads the player's own PvP setting.
    /// </summary>
    public bool IsPVPEnabled() => false;
    public bool IsCrouching() => Is("sneak");
    public bool IsRunning() => Is("run") && m_moveDir.sqrMagnitude > 0.01f;
    public bool IsWalking() => Is("walk");
    public bool CanMove() => !IsStaggering() && !IsDead();
    public virtual bool InDodge() => false;
    public virtual bool InAttack() => false;
    public virtual bool IsBlocking() => false;
    public bool IsDodgeInvincible() => InDodge();
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();

    /// <summary>Shows or hides the character's model.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVisible(bool visible)
    {
        if (m_visual != null) m_visual.SetActive(visible);
    }

    /// <summary>After touching ground: clears the contact flag and the peak altitude.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateGroundContact(float dt)
    {
        if (!m_groundContact) return;
        m_groundContact = false;
        m_maxAirAltitude = transform.position.y;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump(bool force = false)
    {
        if (m_onGround && CanMove() && !IsSwimming()) ForceJump(Vector3.up * 8f, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForceJump(Vector3 vel, bool updateVelocity = true)
    {
        m_onGround = false;
        m_verticalSpeed = vel.y;
        m_maxAirAltitude = transform.position.y;
    }

    /// <summary>
    /// Only counts calls and ignores the duration, whereas the game's FreezeFrame briefly pauses
    /// the character's animation.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FreezeFrame(float duration)
    {
        m_freezeFrames++;
    }

    /// <summary>A hit arrives: the block first, then the armour sees the full hit, then the damage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        if (this is Humanoid humanoid && humanoid.IsBlocking()) humanoid.BlockAttack(hit, null);
        if (this is Player player) player.DamageArmorDurability(hit);
        // Fire, poison and spirit become status effects and leave the hit.
        hit.m_damage.m_fire = hit.m_damage.m_poison = hit.m_damage.m_spirit = 0f;
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod)
    {
        float damage = hit.GetTotalDamage();
        m_health = Mathf.Max(0f, m_health - damage);
        if (showDamageText && damage > 0f && DamageText.instance != null)
            DamageText.instance.AddInworldText(DamageText.TextType.Normal, hit.m_point, 0f, damage.ToString("0"), this == Player.m_localPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Stagger(long sender, Vector3 forceDirection)
    {
        if (!IsStaggering()) m_staggerTimer = 1f;
    }

    /// <summary>One physics step of the body: ground, gravity, landing, velocity.</summary>
    protected void Move(float dt, Vector3 horizontal)
    {
        Vector3 old = transform.position;
        Vector3 pos = old + horizontal * dt;
        float ground = Game.m_groundHeight;
        if (IsSwimming() && Game.m_waterLevel.HasValue)
        {
            m_onGround = false;
            m_verticalSpeed = 0f;
            pos.y = Game.m_waterLevel.Value - (Is("diving") ? 2.6f : 1.6f);
        }
        else if (m_onGround)
        {
            if (pos.y > ground + 0.05f) { m_onGround = false; m_maxAirAltitude = pos.y; m_verticalSpeed = 0f; }
            else pos.y = ground;
        }
        if (!m_onGround && !IsSwimming())
        {
            m_verticalSpeed -= 9.81f * dt;
            pos.y += m_verticalSpeed * dt;
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, pos.y);
            if (pos.y <= ground)
            {
                pos.y = ground;
                m_verticalSpeed = 0f;
                m_onGround = true;
                m_groundContact = true;
            }
        }
        m_bodyVelocityCached = (pos - old) / dt;
        transform.position = pos;
        UpdateGroundContact(dt);
    }

    /// <summary>Host: the player steps off a ledge this high.</summary>
    public void StartFall(float height)
    {
        transform.position = new Vector3(transform.position.x, Game.m_groundHeight + height, transform.position.z);
        m_onGround = false;
        m_verticalSpeed = 0f;
        m_maxAirAltitude = transform.position.y;
    }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_unarmedWeapon = ItemDrop.Create("fists");
    public ItemDrop.ItemData m_helmetItem, m_chestItem, m_legItem, m_shoulderItem;
    public Attack m_lastAttack;
    protected Attack m_currentAttack;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected float m_blockTimer = -1f;
    private float m_attackTimer;
    private bool m_attackTriggered;
    private float m_lastAttackTime = -10f;
    private int m_chainLevel;

    public override bool InAttack() => m_currentAttack != null;
    public override bool IsBlocking() => Is("blocking") && !InAttack();
    public bool IsDrawingBow() => Is("drawing");
    public bool InMinorAction() => Is("minoraction");
    public ItemDrop.ItemData RightItem => m_rightItem;
    public ItemDrop.ItemData LeftItem => m_leftItem;

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.m_shared.m_attack != null) return m_rightItem;
        if (m_leftItem != null && m_leftItem.m_shared.m_attack != null) return m_leftItem;
        return m_unarmedWeapon;
    }

    /// <summary>Puts an item in its slot (or clears the slot of that kind) and updates the visible equipment.</summary>
    public void EquipItem(ItemDrop.ItemData item, ItemDrop.ItemData.ItemType clearType = ItemDrop.ItemData.ItemType.None)
    {
        var type = item != null ? item.m_shared.m_itemType : clearType;
        switch (type)
        {
            case ItemDrop.ItemData.ItemType.Helmet: m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield: m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Bow: m_leftItem = item; m_rightItem = null; break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon: m_rightItem = item; m_leftItem = null; break;
            default:
                m_rightItem = item;
                if (m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow) m_leftItem = null;
                break;
        }
        GetComponent<VisEquipment>().UpdateEquipmentVisuals(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsStaggering() || IsDead()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack template = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (template == null) return false;
        m_chainLevel = Time.time - m_lastAttackTime < 1.5f ? (m_chainLevel + 1) % 3 : 0;
        m_lastAttackTime = Time.time;
        m_currentAttack = template.Clone();
        m_currentAttack.Start(this, weapon, m_chainLevel);
        m_lastAttack = m_currentAttack;
        m_attackTimer = 0f;
        m_attackTriggered = false;
        return true;
    }

    /// <summary>The shield absorbs up to its block power (more for a timed block); past it the guard breaks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData shield = m_leftItem ?? GetCurrentWeapon();
        float power = shield.m_shared.m_blockPower;
        if (m_blockTimer >= 0f && m_blockTimer < 0.25f) power *= shield.m_shared.m_timedBlockBonus;
        float total = hit.GetTotalDamage();
        if (total > power) RPC_Stagger(0L, -hit.m_dir);
        hit.m_damage.Modify(total > 0f ? Mathf.Max(0f, total - power) / total : 0f);
        if (DamageText.instance != null)
            DamageText.instance.AddInworldText(DamageText.TextType.Blocked, hit.m_point, 0f, "Blocked", false);
        return true;
    }

    /// <summary>Timers of the block, the attack (its hit moment after 0.25 s, its end after 0.6 s) and the stagger.</summary>
    protected void UpdateCombat(float dt)
    {
        m_blockTimer = IsBlocking() ? (m_blockTimer < 0f ? 0f : m_blockTimer + dt) : -1f;
        m_staggerTimer = Mathf.Max(0f, m_staggerTimer - dt);
        if (m_currentAttack == null) return;
        m_attackTimer += dt;
        if (!m_attackTriggered && m_attackTimer >= 0.25f)
        {
            m_attackTriggered = true;
            m_currentAttack.OnAttackTrigger();
        }
        if (m_attackTimer >= 0.6f) m_currentAttack = null;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public float m_lookYaw;
    public float m_lookPitch;
    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    public Transform m_hips;
    private float m_queuedDodgeTimer;
    private Vector3 m_queuedDodgeDir;
    private float m_dodgeTimer;

    public override bool InDodge() => m_dodgeTimer > 0f;
    public bool InEmote() => Is("emote");
    public bool InPlaceMode() => Is("build");
    public bool InBed() => Is("bed");
    public bool InCutscene() => Is("cutscene");
    public bool InIntro() => Is("intro");
    /// <summary>
    /// A fixed name in this stub; the game returns the player's own name.
    /// </summary>
    public string GetPlayerName() => "Viking";
    public float GetStamina() => Is("exhausted") ? m_maxStamina * 0.05f : m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public Quaternion GetLookYaw() => Quaternion.Euler(0f, m_lookYaw, 0f);
    public Ship GetControlledShip() => Is("helm") ? Game.Ship : null;
    public PieceTable GetBuildTool() => m_rightItem != null ? m_rightItem.m_shared.m_buildPieces : null;

    public float GetEquipmentMovementModifier()
    {
        float sum = 0f;
        foreach (var item in new[] { m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_rightItem, m_leftItem })
            if (item != null) sum += item.m_shared.m_movementModifier;
        return sum;
    }

    /// <summary>Host: where the player looks, and the move input in the look's yaw frame.</summary>
    public void SetLook(float yaw, float pitch) { m_lookYaw = yaw; m_lookPitch = pitch; }
    public void SetMove(float x, float z) => m_moveDir = Vector3.ClampMagnitude(GetLookYaw() * new Vector3(x, 0f, z), 1f);

    public void QueueDodge(float x, float z)
    {
        m_queuedDodgeDir = (GetLookYaw() * new Vector3(x, 0f, z)).normalized;
        m_queuedDodgeTimer = 0.5f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AlwaysRotateCamera() => InAttack() || IsBlocking() || IsDrawingBow() || InPlaceMode();

    /// <summary>
    /// An empty body in this stub; in the game a hit wears down the durability of the armour worn.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DamageArmorDurability(HitData hit) { }

    /// <summary>Starts a queued dodge: faces its direction, clears the queue, dodges for a moment.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateDodge(float dt)
    {
        m_dodgeTimer = Mathf.Max(0f, m_dodgeTimer - dt);
        if (m_queuedDodgeTimer <= 0f) return;
        if (!InDodge() && m_onGround && CanMove())
        {
            transform.rotation = Quaternion.LookRotation(m_queuedDodgeDir);
            m_queuedDodgeTimer = 0f;
            m_dodgeTimer = 0.7f;
        }
        else m_queuedDodgeTimer -= dt;
    }

    private float Speed()
    {
        if (IsCrouching()) return 2f;
        if (IsWalking()) return 1.6f;
        if (Is("run")) return 7f;
        return IsSwimming() ? 2f : 4f;
    }

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        Vector3 horizontal = InDodge() ? transform.forward * 6f : CanMove() ? m_moveDir * Speed() : Vector3.zero;
        Move(dt, horizontal);
        UpdateDodge(dt);
        UpdateCombat(dt);
        if (!InDodge())
        {
            if (AlwaysRotateCamera()) transform.rotation = GetLookYaw();
            else if (m_moveDir.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(m_moveDir);
        }
    }

    // The look and the animated posture: the eye turns with the look, the hips sink when crouching or seated.
    private void Update()
    {
        m_eye.rotation = Quaternion.Euler(m_lookPitch, m_lookYaw, 0f);
        float hips = IsCrouching() ? 0.6f : IsSitting() || IsAttached() ? 0.55f : InBed() ? 0.35f : 1f;
        m_hips.localPosition = new Vector3(0f, hips, 0f);
    }
}

public class FootStep : MonoBehaviour
{
    public enum MotionType { Jog, Sprint, Walk, Sneak, Swimstroke, Climb, Landing }
    public enum GroundMaterial { None, Default, Water, Stone, Wood, Snow, Mud, Grass, GenericGround, Metal, Tar }

    public int m_effectsPlayed;

    /// <summary>A foot comes down: the motion from the character's state and the ground material pick the effect.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnFoot(Transform foot)
    {
        Character character = GetComponent<Character>();
        MotionType motion = character.IsSwimming() ? MotionType.Swimstroke
            : character.IsCrouching() ? MotionType.Sneak
            : character.IsRunning() ? MotionType.Sprint
            : character.IsWalking() ? MotionType.Walk
            : MotionType.Jog;
        FindBestStepEffect(character.IsSwimming() ? GroundMaterial.Water : Game.m_groundMaterial, motion);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private int FindBestStepEffect(GroundMaterial material, MotionType motion)
    {
        return ++m_effectsPlayed;
    }
}

public class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;
    private GameObject m_helmetItemInstance;
    private GameObject m_hairItemInstance;
    private GameObject m_beardItemInstance;
    private List<GameObject> m_chestItemInstances = new List<GameObject>();
    private List<GameObject> m_shoulderItemInstances = new List<GameObject>();
    private List<GameObject> m_legItemInstances = new List<GameObject>();
    private GameObject m_leftItemInstance;
    private GameObject m_rightItemInstance;

    public GameObject RightItemInstance => m_rightItemInstance;
    public GameObject LeftItemInstance => m_leftItemInstance;

    /// <summary>
    /// An empty body in this stub; the game refreshes the character's LOD group after an equipment
    /// change.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLodgroup() { }

    internal void SetHairAndBeard(Transform head)
    {
        m_hairItemInstance = Game.SkinnedPiece("Hair", head, new[] { head }, new Vector3(0.25f, 0.2f, 0.25f), new Vector3(0f, 0.1f, -0.02f));
        m_beardItemInstance = Game.SkinnedPiece("Beard", head, new[] { head }, new Vector3(0.18f, 0.15f, 0.1f), new Vector3(0f, -0.05f, 0.1f));
    }

    /// <summary>Rebuilds the item instances from what the humanoid wears and holds.</summary>
    public void UpdateEquipmentVisuals(Humanoid humanoid)
    {
        Animator animator = humanoid.m_visual.GetComponent<Animator>();
        Transform B(HumanBodyBones bone) => animator.GetBoneTransform(bone);
        Replace(ref m_rightItemInstance, Game.HeldItem(humanoid.RightItem, B(HumanBodyBones.RightHand)));
        Replace(ref m_leftItemInstance, Game.HeldItem(humanoid.LeftItem, B(HumanBodyBones.LeftHand)));
        Replace(ref m_helmetItemInstance, humanoid.m_helmetItem == null ? null
            : Game.SkinnedPiece("Helmet", B(HumanBodyBones.Head), new[] { B(HumanBodyBones.Head) }, new Vector3(0.3f, 0.3f, 0.3f), new Vector3(0f, 0.1f, 0f)));
        Transform visual = humanoid.m_visual.transform;
        ReplaceList(m_chestItemInstances, humanoid.m_chestItem == null ? null : Game.SkinnedPiece("Chest", visual,
            new[] { B(HumanBodyBones.Spine), B(HumanBodyBones.Chest), B(HumanBodyBones.LeftUpperArm), B(HumanBodyBones.RightUpperArm) },
            new Vector3(0.5f, 0.6f, 0.3f), new Vector3(0f, 1.3f, 0f)));
        ReplaceList(m_legItemInstances, humanoid.m_legItem == null ? null : Game.SkinnedPiece("Legs", visual,
            new[] { B(HumanBodyBones.Hips), B(HumanBodyBones.LeftUpperLeg), B(HumanBodyBones.RightUpperLeg) },
            new Vector3(0.4f, 1f, 0.3f), new Vector3(0f, 0.5f, 0f)));
        ReplaceList(m_shoulderItemInstances, humanoid.m_shoulderItem == null ? null : Game.SkinnedPiece("Cape", visual,
            new[] { B(HumanBodyBones.Chest), B(HumanBodyBones.Neck) }, new Vector3(0.5f, 1f, 0.1f), new Vector3(0f, 1.1f, -0.2f)));
        UpdateLodgroup();
    }

    private static void Replace(ref GameObject slot, GameObject next)
    {
        if (slot != null) Destroy(slot);
        slot = next;
    }

    private static void ReplaceList(List<GameObject> slots, GameObject next)
    {
        foreach (GameObject old in slots) Destroy(old);
        slots.Clear();
        if (next != null) slots.Add(next);
    }
}
