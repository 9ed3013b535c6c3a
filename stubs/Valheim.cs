// Stand-in for Valheim (the game's assembly, global namespace): not the game, only the members the
// mod and its host call, each doing the game's plain work, and the few vanilla prefabs the mod uses
// (placeholder art: bare bones under "Visual").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public interface IDoodadController { }

// Named by the mod's `using static` only.
public class ItemSets { }

public class Character : MonoBehaviour
{
    public string m_name;
    public bool m_tamed, m_flying, m_swimming;
    public int m_level = 1;
    public float m_health = 100f;
    public Rigidbody m_body;
    public BaseAI m_baseAI;
    public ZNetView m_nview;
    public GameObject m_visual;

    protected virtual void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_baseAI = GetComponent<BaseAI>();
        m_nview = GetComponent<ZNetView>();
        m_visual = transform.Find("Visual").gameObject;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverText() =>
        Localization.instance.Localize(m_tamed ? m_name + "\n[E] $hud_pet\n[Shift+E] $hud_rename" : m_name);

    public bool IsTamed() => m_tamed;
    public bool IsPlayer() => this is Player;
    public bool IsFlying() => m_flying;
    public bool IsSwimming() => m_swimming;
    public bool InAttack() => false;
    public bool HaveRider() => TryGetComponent(out Tameable tame) && tame.HaveRider();
    public BaseAI GetBaseAI() => m_baseAI;
    public void TakeOff() => m_flying = true;
    public void Land() => m_flying = false;

    public void Jump(bool force = false)
    {
        if (!m_flying) m_body.velocity += 8f * Vector3.up;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSlideAngle() => 45f;
}

public class Humanoid : Character
{
    public Inventory m_inventory;
    public ItemDrop.ItemData m_rightItem, m_currentAttack;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory();
    }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        m_rightItem = item;
        return true;
    }

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (m_rightItem == null) return false;
        m_currentAttack = m_rightItem;
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    internal static readonly List<Player> s_players = new();
    public IDoodadController m_doodadController;
    public bool m_teleporting;
    public float m_teleportTimer, m_lastHoverInteractTime;
    public Vector3 m_teleportTargetPos;
    public Quaternion m_teleportTargetRot;
    public Transform m_attachPoint;
    public string m_lastMessage;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    public ZDOID GetZDOID() => m_nview.m_zdo.m_uid;
    public IDoodadController GetDoodadController() => m_doodadController;
    public bool IsRiding() => m_doodadController is Sadle;
    public GameObject GetVisual() => m_visual;

    /// <summary>
    /// The message is only stored in m_lastMessage and logged, unlike the game, which shows it on
    /// the HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg)
    {
        m_lastMessage = msg;
        Debug.Log(type + " message: " + msg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_attachPoint) transform.position = m_attachPoint.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_teleportTimer <= 2f) return;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        if (m_teleportTimer > 8f) m_teleporting = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (hold && Time.time - m_lastHoverInteractTime < 0.2f) return;
        m_lastHoverInteractTime = Time.time;
        Debug.Log(name + " interacts with " + go.name);
    }

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset, Transform cameraPos)
    {
        m_attachPoint = attachPoint;
        transform.position = attachPoint.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (jump) Jump();
        if (attack || secondaryAttack) StartAttack(null, secondaryAttack);
    }
}

public class Tameable : MonoBehaviour
{
    public ItemDrop m_saddleItem;
    public Sadle m_saddle;
    public ZNetView m_nview;
    public Character m_character;
    public float m_fedDuration = 600f;
    private bool m_haveSaddle;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        if (!m_saddle) return;
        m_nview.Register("AddSaddle", RPC_AddSaddle);
        m_nview.Register<bool>("SetSaddle", RPC_SetSaddle);
        SetSaddle(HaveSaddle());
    }

    public void RPC_AddSaddle(long sender)
    {
        if (HaveSaddle()) return;
        m_haveSaddle = true;
        m_nview.InvokeRPC("SetSaddle", true);
    }

    public void RPC_SetSaddle(long sender, bool enabled) => SetSaddle(enabled);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSaddle(bool enabled)
    {
        Debug.Log("Setting saddle:" + enabled);
        if (m_saddle) m_saddle.gameObject.SetActive(enabled);
    }

    public bool HaveSaddle() => m_haveSaddle;
    public bool HaveRider() => m_saddle && m_saddle.HaveValidUser();
    /// <summary>
    /// Hunger here depends only on time since startup: past 600 seconds by default the creature is
    /// always hungry. The game instead compares against the last feeding time stored on the
    /// creature's ZDO.
    /// </summary>
    public bool IsHungry() => Time.time > m_fedDuration;
}

public class Sadle : MonoBehaviour, IDoodadController
{
    public enum Speed { Stop, Walk, Run }
    public float m_maxStamina = 100f, m_swimStaminaDrain = 2f, m_staminaRegen = 10f, m_staminaRegenHungry = 5f, m_staminaRegenDelay = 2f;
    public float m_staminaRegenTimer;
    public string m_hoverText = "";
    public Transform m_attachPoint;
    public Speed m_speed = Speed.Walk;
    public ZNetView m_nview;
    public Character m_character;
    public MonsterAI m_monsterAI;
    public Tameable m_tambable;
    private float m_stamina = float.NaN;
    private long m_user;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_nview = m_character.GetComponent<ZNetView>();
        m_tambable = m_character.GetComponent<Tameable>();
        m_monsterAI = m_character.GetComponent<MonsterAI>();
        m_nview.Register<long>("RequestControl", RPC_RequestControl);
    }

    private void RPC_RequestControl(long sender, long playerID)
    {
        Player player = Player.s_players.Find(p => p && p.GetZDOID().UserID == playerID);
        if (HaveValidUser() || !player) return;
        m_user = playerID;
        player.m_doodadController = this;
        player.AttachStart(m_attachPoint, m_character.gameObject, false, false, false, "attach_lox", Vector3.zero, null);
    }

    public long GetUser() => m_user;
    public bool HaveValidUser() => m_user != 0L;
    public Character GetCharacter() => m_character;
    public float GetMaxStamina() => m_maxStamina;
    public float GetStamina() => float.IsNaN(m_stamina) ? m_maxStamina : m_stamina;
    public void SetStamina(float stamina) => m_stamina = stamina;

    // The game's fixed-update step of a saddle.
    public void CustomFixedUpdate(float dt)
    {
        UpdateStamina(dt);
        UpdateDrown(dt);
        if (HaveValidUser()) UpdateRiding(dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStamina(float dt)
    {
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer > 0f || m_character.InAttack() || m_character.IsSwimming()) return;
        float stamina = GetStamina();
        float regen = m_tambable.IsHungry() ? m_staminaRegenHungry : m_staminaRegen;
        if (stamina < m_maxStamina) SetStamina(Math.Min(m_maxStamina, stamina + regen * dt));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateDrown(float dt)
    {
        if (m_character.IsSwimming() && GetStamina() <= 0f) m_character.m_health -= 10f * dt;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRiding(float dt)
    {
        if (m_character.IsSwimming())
        {
            SetStamina(Math.Max(0f, GetStamina() - m_swimStaminaDrain * dt));
            m_staminaRegenTimer = m_staminaRegenDelay;
            if (GetStamina() <= 0f)
            {
                m_speed = Speed.Stop;
                Debug.Log(m_hoverText + " is too tired to swim");
            }
            Rigidbody body = m_character.m_body;
            body.velocity = new Vector3(body.velocity.x * 0.5f, body.velocity.y * 0.5f, body.velocity.z * 0.5f);
        }
        Transform t = m_character.transform;
        t.position += t.rotation * (dt * (int)m_speed * Vector3.forward);
    }
}

public class BaseAI : MonoBehaviour
{
    public Character m_character;

    protected void Awake() => m_character = GetComponent<Character>();

    // The stand-in world's ground is flat at height 0.
    public bool GetSolidHeight(Vector3 p, float offset, float range, out float height)
    {
        height = 0f;
        return p.y + offset - height <= range;
    }
}

public class MonsterAI : BaseAI
{
    public bool m_avoidLand;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new();
    }

    [Serializable]
    public class SharedData
    {
        public string m_name = "";
        public HitData.DamageTypes m_damages;
        public bool m_aiWhenFlying;
    }
}

public class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_blunt, m_slash, m_pierce;
        public float GetTotalDamage() => m_blunt + m_slash + m_pierce;
    }
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new();
}

public class LevelEffects : MonoBehaviour
{
    public GameObject m_baseEnableObject;
    public Character m_character;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        m_character = GetComponentInParent<Character>();
        SetupLevelVisualization(m_character.m_level);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLevelVisualization(int level) => transform.localScale = (1f + 0.1f * (level - 1)) * Vector3.one;
}

public class TeleportWorld : MonoBehaviour
{
    public Vector3 m_targetPos;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        player.m_teleporting = true;
        player.m_teleportTimer = 0f;
        player.m_teleportTargetPos = m_targetPos;
        player.m_teleportTargetRot = Quaternion.identity;
    }
}

public class TeleportWorldTrigger : MonoBehaviour
{
    public TeleportWorld m_teleportWorld;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider colliderIn)
    {
        Player player = colliderIn.GetComponentInParent<Player>();
        if (player && player == Player.m_localPlayer) m_teleportWorld.Teleport(player);
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Localization
{
    public static Localization instance { get; } = new();
    /// <summary>
    /// Only these two tokens are replaced and any other $-token is returned unchanged, unlike the
    /// game, which translates every token from the loaded language table.
    /// </summary>
    public string Localize(string text) => text.Replace("$hud_rename", "Rename").Replace("$hud_pet", "Pet");
}

public class ZInput
{
    public static ZInput instance { get; } = new();
    private static readonly Dictionary<string, KeyCode> s_buttons = new() { ["Jump"] = KeyCode.Space, ["Crouch"] = KeyCode.Z };
    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKey(key);
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
}

public struct ZDOID
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
}

public class ZDO
{
    public ZDOID m_uid;
}

public class ZNetView : MonoBehaviour
{
    private static long s_nextUser;
    public ZDO m_zdo;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new();

    private void Awake()
    {
        // Each view gets its own new UserID (1, 2, 3…), so every Player's GetZDOID().UserID is
        // distinct. In the game, a ZDOID's UserID is the creating peer's session ID, which all
        // objects made by that peer share.
        m_zdo = new ZDO { m_uid = new ZDOID(++s_nextUser, 1) };
        ZNetScene.instance.m_instances[m_zdo] = this;
    }

    public void Register(string name, Action<long> f) => m_functions[name] = (sender, _) => f(sender);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, args) => f(sender, (T)args[0]);

    public void InvokeRPC(string method, params object[] parameters)
    {
        // The handler runs at once on this same object with the view's own UserID as sender, and
        // an unregistered name does nothing. The game instead routes the call through the network
        // to the object's owner.
        if (m_functions.TryGetValue(method, out Action<long, object[]> f)) f(m_zdo.m_uid.UserID, parameters);
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new();
    public ZPackage() { }
    public ZPackage(byte[] data) { m_stream.Write(data); m_stream.Position = 0; }
    public byte[] GetArray() => m_stream.ToArray();

    public void Write(byte[] array)
    {
        BinaryWriter writer = new(m_stream);
        writer.Write(array.Length);
        writer.Write(array);
    }

    public byte[] ReadByteArray()
    {
        BinaryReader reader = new(m_stream);
        return reader.ReadBytes(reader.ReadInt32());
    }
}

// One end of a connection; Invoke hands the package's bytes to the other end's function.
public class ZRpc
{
    internal ZRpc m_other;
    private readonly Dictionary<string, Action<ZRpc, byte[]>> m_functions = new();

    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name] = (rpc, data) => f(rpc, (T)(object)new ZPackage(data));

    public void Invoke(string method, params object[] parameters)
    {
        // Only the first argument is used, and it must be a ZPackage; its bytes go straight to the
        // other end's handler. In the game, ZRpc serializes every argument and sends it over the
        // connection's socket.
        if (m_other.m_functions.TryGetValue(method, out Action<ZRpc, byte[]> f)) f(m_other, ((ZPackage)parameters[0]).GetArray());
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc = new();
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    public readonly List<ZNetPeer> m_peers = new();

    private void Awake() => instance = this;
    public bool IsServer() => m_isServer;

    public List<ZDO> GetAllCharacterZDOS() =>
        ZNetScene.instance.m_instances.Where(i => i.Value && i.Value.GetComponent<Character>()).Select(i => i.Key).ToList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer) => m_peers.Add(peer);

    // The host linking a server and a client in one process: the client's end is ready first.
    public static void Connect(ZNet server, ZNet client)
    {
        ZNetPeer toServer = new(), toClient = new();
        toServer.m_rpc.m_other = toClient.m_rpc;
        toClient.m_rpc.m_other = toServer.m_rpc;
        client.OnNewConnection(toServer);
        server.OnNewConnection(toClient);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new();
    private GameObject m_root;

    // The world starting: the vanilla prefabs (kept under an inactive root, never awake), then Jotunn's event.
    private void Awake()
    {
        instance = this;
        m_root = new GameObject("_Prefabs");
        m_root.SetActive(false);
        Prefab("SaddleLox").AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_saddle_lox";
        GameObject lox = Creature("Lox", "Armature/Root/Spine/Spine1", true);
        GameObject saddle = new("Saddle");
        saddle.transform.parent = lox.transform;
        new GameObject("AttachPoint").transform.parent = saddle.transform;
        Tameable tame = lox.GetComponent<Tameable>();
        tame.m_saddle = saddle.AddComponent<Sadle>();
        tame.m_saddle.m_attachPoint = saddle.transform.GetChild(0);
        tame.m_saddleItem = GetPrefab("SaddleLox").GetComponent<ItemDrop>();
        Creature("Deer", "CG/Pelvis/Spine/Spine1", true);
        Creature("Wolf", "Armature/Hips/Spine/Spine1/Spine2/Neck/Head", true);
        Creature("Hatchling", "Armature/Body/Neck/Head", true).GetComponent<Character>().m_flying = true;
        Creature("Serpent", "Armature/Tail1/Tail2/Head", true).GetComponent<MonsterAI>().m_avoidLand = true;
        Creature("Boar", "Armature/Hips/Spine/Spine1", true);
        Creature("Neck", "Armature/Hips/Spine/Spine1", true);
        Creature("Troll", "Armature/Hips/Spine", false);
        Creature("Player", "Armature/Hips", false);
        Jotunn.Managers.PrefabManager.InvokeOnVanillaPrefabsAvailable();
    }

    private GameObject Prefab(string name)
    {
        GameObject go = new(name);
        go.transform.parent = m_root.transform;
        m_prefabs.Add(go);
        return go;
    }

    private GameObject Creature(string name, string bones, bool tameable)
    {
        GameObject go = Prefab(name);
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<Collider>();
        Humanoid body = name == "Player" ? go.AddComponent<Player>() : go.AddComponent<Humanoid>();
        body.m_name = name;
        if (body is not Player) go.AddComponent<MonsterAI>();
        if (tameable) go.AddComponent<Tameable>();
        Transform bone = new GameObject("Visual").transform;
        bone.parent = go.transform;
        bone.gameObject.AddComponent<Animator>();
        bone.gameObject.AddComponent<LevelEffects>();
        foreach (string part in bones.Split('/'))
        {
            Transform child = new GameObject(part).transform;
            child.parent = bone;
            bone = child;
        }
        return go;
    }

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);
    public GameObject FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) ? view.gameObject : null;

    // Logout: the world's instances are destroyed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        foreach (ZNetView view in m_instances.Values.ToList()) Object.Destroy(view.gameObject);
        m_instances.Clear();
    }
}
