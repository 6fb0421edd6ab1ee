/*
 * Stand-in for Valheim's characters, players and creature AI (global namespace), which cannot be
 * had here: the members that MeldaZo calls, patches or looks up by name, doing the plain thing.
 * Damage goes to the owning peer as an RPC and lowers health through SetHealth; a player's frame
 * runs its input, motion and death check. Patched methods are NoInlining so Harmony reaches
 * every call.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public enum HitType
    {
        Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld,
        Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean,
    }

    public HitType m_hitType;
    public float m_damage;
}

public class Attack
{
    public bool m_stopped;

    public void Stop() => m_stopped = true;
}

public class PieceTable : MonoBehaviour { }

public class ZSyncAnimation : MonoBehaviour
{
    public readonly Dictionary<string, bool> m_bools = new();

    public void SetBool(string name, bool value) => m_bools[name] = value;
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    public bool m_aiSkipTarget, m_dead, m_blocking;
    public float m_health = 100f, m_maxHealth = 100f, m_runSpeed = 6f, m_jumpForce = 8f;
    public Vector3 m_moveDir, m_pushForce, m_rootMotion;
    public HitData m_lastHit;
    public ZNetView m_nview;
    public ZSyncAnimation m_zanim;
    public Rigidbody m_body;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_body = GetComponent<Rigidbody>();
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    /// <summary>
    /// Sends the hit to the peer that owns this character.
    /// </summary>
    public void Damage(HitData hit) => m_nview.InvokeRPC("RPC_Damage", hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        m_lastHit = hit;
        ApplyDamage(hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit) => SetHealth(GetHealth() - hit.m_damage);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHealth(float health) => m_health = Mathf.Min(health, m_maxHealth);

    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public bool IsDead() => m_dead;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckDeath()
    {
        if (!IsDead() && GetHealth() <= 0f) OnDeath();
    }

    /// <summary>
    /// A creature that dies leaves the world.
    /// </summary>
    public virtual void OnDeath() => Destroy(gameObject);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMotion() => transform.position += (m_moveDir * m_runSpeed + m_pushForce) * Time.deltaTime + m_rootMotion;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump() => m_body.linearVelocity += Vector3.up * m_jumpForce;

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public ZDOID GetZDOID() => m_nview.GetZDO().m_uid;
}

public class Humanoid : Character
{
    public Attack m_currentAttack;
    public float m_attackDrawTime;
    public List<string> m_inventory = new();
    public string m_rightItem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        // This always succeeds with a fresh Attack. Valheim's StartAttack can refuse, for example
        // with no weapon ready or an attack already running.
        m_currentAttack = new Attack();
        return true;
    }

    /// <summary>
    /// Takes an item from the inventory into the right hand.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(string item)
    {
        if (m_inventory.Contains(item)) m_rightItem = item;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(string item) => m_inventory.Remove(item);
}

public class Player : Humanoid
{
    private static readonly List<Player> s_players = new();
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new();
    public Character m_hoveringCreature;
    public PieceTable m_buildPieces;
    public object m_doodadController;
    public string m_emote;
    public List<string> m_actionQueue = new();
    public bool m_autoRun, m_inDodge, m_attached, m_teleporting, m_cutscene;
    public float m_queuedAttackTimer, m_queuedSecondAttackTimer, m_queuedDodgeTimer;

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player closest = null;
        foreach (var player in s_players)
        {
            var distance = Vector3.Distance(player.transform.position, point);
            if (distance < maxRange)
            {
                maxRange = distance;
                closest = player;
            }
        }
        return closest;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>
    /// Loads the character's saved custom data from its profile.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        if (Game.s_profiles.TryGetValue(m_name, out var saved)) m_customData = new Dictionary<string, string>(saved);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save() => Game.s_profiles[m_name] = new Dictionary<string, string>(m_customData);

    /// <summary>
    /// One frame on the owner's machine: input, dodge, motion, then the death check.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!m_nview.IsOwner()) return;
        if (TakeInput())
            SetControls(ZInput.GetButton("Forward") ? Vector3.forward : Vector3.zero, ZInput.GetButton("Attack"), false, false,
                false, false, false, ZInput.GetButton("Jump"), false, false, false, ZInput.GetButton("Dodge"));
        UpdateDodge(Time.deltaTime);
        UpdateMotion();
        CheckDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !Menu.IsVisible() && !InventoryGui.IsVisible();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        SetMoveDir(movedir);
        m_blocking = block;
        m_autoRun = autoRun;
        if (jump) Jump();
        if (attack) StartAttack(null, false);
        if (dodge) m_queuedDodgeTimer = 0.5f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateDodge(float dt)
    {
        if (m_queuedDodgeTimer <= 0f) return;
        m_queuedDodgeTimer = 0f;
        m_inDodge = true;
    }

    /// <summary>
    /// A player stays in the world, dead.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath() => m_dead = true;

    public bool IsTeleporting() => m_teleporting;
    public bool InCutscene() => m_cutscene;
    public bool InPlaceMode() => m_buildPieces;
    private void SetPlaceMode(PieceTable buildPieces) => m_buildPieces = buildPieces;
    private void StopEmote() => m_emote = "";
    private void ClearActionQueue() => m_actionQueue.Clear();
    public void StopDoodadControl() => m_doodadController = null;
    public void AttachStop() => m_attached = false;
    public long GetPlayerID() => m_name.GetStableHashCode();
    public string GetPlayerName() => m_name;
    public Character GetHoverCreature() => m_hoveringCreature;
}

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 30f, m_huntRange = 200f;
    public bool m_huntPlayer;

    /// <summary>
    /// The nearest living player in view that is not skipped; failing that, when hunting, the
    /// closest player within the hunt range.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Character FindEnemy()
    {
        // Only players are candidates here, and nothing blocks the view. Valheim's FindEnemy looks
        // at every character hostile to this AI and needs the AI to sense it.
        Character closest = null;
        var nearest = m_viewRange;
        foreach (Character character in Player.GetAllPlayers())
        {
            var distance = Vector3.Distance(character.transform.position, transform.position);
            if (!character.m_aiSkipTarget && !character.IsDead() && distance < nearest)
            {
                nearest = distance;
                closest = character;
            }
        }
        if (!closest && m_huntPlayer) closest = Player.GetClosestPlayer(transform.position, m_huntRange);
        return closest;
    }
}

public class MonsterAI : BaseAI
{
    public Character m_targetCreature;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTarget(Character attacker) => m_targetCreature = attacker;
}
