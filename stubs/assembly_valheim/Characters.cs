// Stands in for the game's characters: Character (health, damage), Humanoid (inventory), Player (the local player and
// the other players seen through their network objects), HitData and the Hoverable / Interactable interfaces.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public partial interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public partial class Heightmap : MonoBehaviour
{
    /// <summary>
    /// Only two biomes are listed here; the game's enum has more, such as the Black Forest.
    /// </summary>
    public enum Biome
    {
        None = 0,
        Meadows = 1
    }
}

public partial class HitData
{
    public DamageTypes m_damage;
    public ZDOID m_attacker = ZDOID.None;
    public Vector3 m_point;

    public partial struct DamageTypes
    {
        /// <summary>
        /// A single damage number stands in here; the game's DamageTypes keeps a separate value for
        /// each kind of damage, and its GetTotalDamage adds them up.
        /// </summary>
        public float m_damage;
    }

    public float GetTotalDamage() => m_damage.m_damage;

    public void SetAttacker(Character attacker) => m_attacker = attacker == null ? ZDOID.None : attacker.GetZDOID();

    public Character GetAttacker() => Character.GetCharacter(m_attacker);

    internal void Serialize(ZPackage package)
    {
        package.Write(m_damage.m_damage);
        package.Write(m_attacker);
        package.Write(m_point);
    }

    internal static HitData Deserialize(ZPackage package) =>
        new HitData { m_damage = new DamageTypes { m_damage = package.ReadSingle() }, m_attacker = package.ReadZDOID(), m_point = package.ReadVector3() };
}

public partial class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    public float m_health = 100f;
    public float m_maxHealth = 100f;
    protected ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static Character GetCharacter(ZDOID id) => id.IsNone() ? null : s_characters.FirstOrDefault(character => character != null && character.GetZDOID() == id);

    public ZDOID GetZDOID() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;

    public bool IsOwner() => m_nview != null && m_nview.IsOwner();

    public float GetHealth() => IsOwner() ? m_health : m_nview.GetZDO().GetFloat("health", m_maxHealth);

    public bool IsDead() => GetHealth() <= 0f;

    /// <summary>The attacker's side: the hit goes to whichever client owns the character.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (IsOwner())
        {
            RPC_Damage(ZRoutedRpc.instance.m_id, hit);
            return;
        }
        ZPackage package = new ZPackage();
        hit.Serialize(package);
        ZRoutedRpc.instance.InvokeRoutedRPC(GetZDOID().UserID, "Damage", GetZDOID(), package);
    }

    internal static void RegisterRPCs()
    {
        ZRoutedRpc.instance.Register<ZDOID, ZPackage>("Damage", (sender, id, package) =>
        {
            Character character = GetCharacter(id);
            if (character != null && character.IsOwner()) character.RPC_Damage(sender, HitData.Deserialize(package));
        });
    }

    /// <summary>The victim's side; a hit from another player counts only while the victim has PvP on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        if (this is Player victim && hit.GetAttacker() is Player attacker && attacker != victim && !victim.IsPVPEnabled())
        {
            System.Console.WriteLine(victim.GetPlayerName() + " is not in PvP: the hit from " + attacker.GetPlayerName() + " has no effect");
            return;
        }
        ApplyDamage(hit, true, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects)
    {
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        m_health = Mathf.Max(0f, m_health - damage);
        m_nview.GetZDO().Set("health", m_health);
        Character attacker = hit.GetAttacker();
        System.Console.WriteLine(GetHoverName() + " takes " + damage + " damage" + (attacker != null ? " from " + attacker.GetHoverName() : "") + ", health " + m_health);
        if (m_health <= 0f) OnDeath();
    }

    public virtual string GetHoverName() => name;

    protected virtual void OnDeath()
    {
    }
}

public partial class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);

    public Inventory GetInventory() => m_inventory;
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private bool m_pvp;
    private Vector3? m_moveTarget;
    private readonly Queue<HitData> m_queuedAttacks = new Queue<HitData>();
    private readonly Queue<Character> m_queuedTargets = new Queue<Character>();

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players.Where(player => player != null).ToList();

    /// <summary>Makes this the player of this client: its network object carries the id, name and state others see.</summary>
    public void SetLocalPlayer(long playerID, string playerName)
    {
        m_localPlayer = this;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("playerID", playerID);
        zdo.Set("playerName", playerName);
        zdo.Set("health", m_health);
        zdo.Set("pvp", m_pvp);
    }

    public long GetPlayerID() => m_nview.GetZDO().GetLong("playerID");

    public string GetPlayerName() => m_nview.GetZDO().GetString("playerName");

    public override string GetHoverName() => GetPlayerName();

    public bool IsPVPEnabled() => IsOwner() ? m_pvp : m_nview.GetZDO().GetBool("pvp");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPVP(bool enabled)
    {
        if (m_pvp == enabled) return;
        m_pvp = enabled;
        m_nview.GetZDO().Set("pvp", enabled);
        Message(MessageHud.MessageType.Center, enabled ? "PvP enabled" : "PvP disabled");
    }

    /// <summary>
    /// Always Meadows here, wherever the player stands; the game reports the biome at the player's
    /// position.
    /// </summary>
    public Heightmap.Biome GetCurrentBiome() => Heightmap.Biome.Meadows;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public void MoveTo(Vector3 target) => m_moveTarget = target;

    public void QueueAttack(Character target, HitData hit)
    {
        m_queuedTargets.Enqueue(target);
        m_queuedAttacks.Enqueue(hit);
    }

    /// <summary>Every frame: the local player acts on input while it takes input; others follow their network object.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        ZDO zdo = m_nview.GetZDO();
        if (!IsOwner())
        {
            transform.position = zdo.GetPosition();
            return;
        }
        if (this == m_localPlayer && TakeInput())
        {
            if (m_moveTarget.HasValue && !IsDead())
            {
                transform.position = m_moveTarget.Value;
                System.Console.WriteLine(GetPlayerName() + " walked to (" + transform.position.x + ", " + transform.position.z + ")");
            }
            PlayerAttackInput(Time.deltaTime);
        }
        // Input the player did not take this frame is lost, as a key press would be.
        m_moveTarget = null;
        m_queuedAttacks.Clear();
        m_queuedTargets.Clear();
        zdo.SetPosition(transform.position);
    }

    /// <summary>
    /// Only death stops input here; the game's TakeInput also returns false while menus, the
    /// console or text input are open.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => !IsDead();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlayerAttackInput(float dt)
    {
        while (m_queuedAttacks.Count > 0)
        {
            Character target = m_queuedTargets.Dequeue();
            HitData hit = m_queuedAttacks.Dequeue();
            if (target == null) continue;
            System.Console.WriteLine(GetPlayerName() + " attacks " + target.GetHoverName() + " for " + hit.GetTotalDamage());
            target.Damage(hit);
        }
    }

    /// <summary>
    /// Only health and a message here; in the game, a player's death also leaves a tombstone that
    /// holds the inventory.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        m_nview.GetZDO().Set("health", 0f);
        Message(MessageHud.MessageType.Center, "You died");
    }

    /// <summary>Builds a piece in front of the player, paying its cost from the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece)
    {
        // Cost is checked against item counts only, and the piece appears two metres ahead; the
        // game places it where the build ghost is aimed and can also require a nearby crafting
        // station.
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            string item = requirement.m_resItem.m_itemData.m_shared.m_name;
            if (m_inventory.CountItems(item) < requirement.m_amount)
            {
                Message(MessageHud.MessageType.Center, "Missing requirement: " + item + " x" + requirement.m_amount);
                return false;
            }
        }
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount);
        }
        Instantiate(piece.gameObject, transform.position + transform.forward * 2f, transform.rotation);
        Message(MessageHud.MessageType.TopLeft, "Placed " + piece.m_name);
        return true;
    }

    public void Respawn()
    {
        m_health = m_maxHealth;
        m_nview.GetZDO().Set("health", m_health);
        OnSpawned();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        Message(MessageHud.MessageType.Center, GetPlayerName() + " has arrived");
    }
}
