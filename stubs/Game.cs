// Stand-in for the game the plug-in is made for: its own types, in the global namespace as the game
// has them, written for this project so the plug-in can run without the game. Networked objects and
// their data on this one machine, a flat world with water, pieces, items, the player with its input,
// stamina, attachments and falling, and the HUD calls. No network, no terrain, no animation. Only the
// members that src/, the example host and the tests call.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    Component GetControlledComponent();
    Vector3 GetPosition();
    bool IsValid();
}

// ----- Networked objects -----

public readonly struct ZDOID : IEquatable<ZDOID>
{
    private readonly long m_id;

    internal ZDOID(long id)
    {
        m_id = id;
    }

    public static ZDOID None => default;

    public bool IsNone() => m_id == 0;

    public bool Equals(ZDOID other) => m_id == other.m_id;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => m_id.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

// An object's shared data. Every change raises the data revision, which is how readers notice one.
public class ZDO
{
    public enum ObjectType
    {
        Default
    }

    private readonly Dictionary<string, object> m_data = new Dictionary<string, object>();

    public ZDOID m_uid;
    internal bool m_destroyed;

    public uint DataRevision { get; private set; }
    public Vector3 Position { get; private set; }

    public void Set(string name, Vector3 value) => Store(name, value);
    public void Set(string name, float value) => Store(name, value);
    public void Set(string name, bool value) => Store(name, value);

    public Vector3 GetVec3(string name, Vector3 defaultValue) => m_data.TryGetValue(name, out object v) && v is Vector3 value ? value : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => m_data.TryGetValue(name, out object v) && v is float value ? value : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => m_data.TryGetValue(name, out object v) && v is bool value ? value : defaultValue;

    public void SetPosition(Vector3 position)
    {
        Position = position;
        DataRevision++;
    }

    private void Store(string name, object value)
    {
        m_data[name] = value;
        DataRevision++;
    }
}

public class ZDOMan
{
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    private long m_nextId = 1;

    public static ZDOMan instance { get; internal set; }

    internal ZDO CreateNewZDO(Vector3 position)
    {
        var zdo = new ZDO { m_uid = new ZDOID(m_nextId++) };
        zdo.SetPosition(position);
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    // Null once the object is destroyed.
    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    internal void DestroyZDO(ZDO zdo)
    {
        zdo.m_destroyed = true;
        m_objects.Remove(zdo.m_uid);
    }
}

// The network's own object: while it is up, the world is, and it keeps the object data.
public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }

    private void Awake()
    {
        instance = this;
        ZDOMan.instance = new ZDOMan();
    }

    private void OnDestroy()
    {
        instance = null;
        ZDOMan.instance = null;
    }
}

public class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;

    private ZDO m_zdo;

    // A placed object gets its data while the world is up; a prefab never wakes, so it has none.
    private void Awake()
    {
        if (ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position);
        }
    }

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null && !m_zdo.m_destroyed;

    // Everything here is this machine's own.
    public bool IsOwner() => IsValid();

    public void ClaimOwnership()
    {
    }
}

public class ZNetScene : MonoBehaviour
{
    public List<GameObject> m_prefabs = new List<GameObject>();

    public static ZNetScene instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        instance = null;
    }

    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab != null && prefab.name == name);

    // Removes a networked object for everyone: its data goes at once, the object at the end of the frame.
    public void Destroy(GameObject go)
    {
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.IsValid())
        {
            ZDOMan.instance.DestroyZDO(nview.GetZDO());
        }
        UnityEngine.Object.Destroy(go);
    }

    public bool IsAreaReady(Vector3 point) => ZDOMan.instance != null;
}

// ----- The world -----

public class ZoneSystem : MonoBehaviour
{
    public float m_waterLevel = 30f;
    // The height of the flat ground everywhere; the host sets it.
    public float m_groundHeight = 32f;
    // How far up a body steps onto something solid that it stands against.
    private const float StepHeight = 0.3f;

    public static ZoneSystem instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        instance = null;
    }

    // The ground, or the top of something solid standing on it (a piece, a rock) under the point, if
    // that top is not above it.
    public bool GetSolidHeight(Vector3 p, out float height, int terrainMask)
    {
        height = m_groundHeight;
        foreach (Collider collider in FindObjectsOfType<Collider>())
        {
            Bounds box = collider.bounds;
            if (collider.enabled && !collider.isTrigger && collider.GetComponentInParent<Character>() == null &&
                box.max.y > height && box.max.y <= p.y + StepHeight &&
                p.x >= box.min.x && p.x <= box.max.x && p.z >= box.min.z && p.z <= box.max.z)
            {
                height = box.max.y;
            }
        }
        return true;
    }

    public float GetGroundHeight(Vector3 p) => m_groundHeight;
}

public class Heightmap
{
    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        height = ZoneSystem.instance != null ? ZoneSystem.instance.m_groundHeight : 0f;
        return ZoneSystem.instance != null;
    }
}

public class ObjectDB : MonoBehaviour
{
    public List<GameObject> m_items = new List<GameObject>();

    public static ObjectDB instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        instance = null;
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item != null && item.name == name);
}

// A ward: nobody but its owner may build or take things inside its radius.
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();

    public float m_radius = 10f;

    private void Awake()
    {
        s_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in s_allAreas)
        {
            if (Vector3.Distance(area.transform.position, point) <= area.m_radius + radius)
            {
                return false;
            }
        }
        return true;
    }
}

// ----- Pieces and items -----

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class WearNTear : MonoBehaviour
{
    public bool m_supports = true;
    public Action m_onDestroyed;

    // What the game does when the piece is broken or taken down: it says so, then removes the object
    // for everyone.
    public void Remove()
    {
        m_onDestroyed?.Invoke();
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Attack
{
    public GameObject m_attackProjectile;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
        }

        public SharedData m_shared = new SharedData();
    }

    public ItemData m_itemData = new ItemData();
}

public class GrapplingPoint : MonoBehaviour
{
    public GameObject m_pullSound;
}

// The game's sound script: plays its AudioSource at a pitch and volume from its own ranges, times the
// modifiers it is given.
public class ZSFX : MonoBehaviour
{
    public bool m_playOnAwake = true;
    public float m_minPitch = 1f;
    public float m_maxPitch = 1f;
    public float m_minVol = 1f;
    public float m_maxVol = 1f;

    private AudioSource m_audioSource;
    private float m_pitchModifier = 1f;
    private float m_volumeModifier = 1f;

    private void Awake()
    {
        m_audioSource = GetComponent<AudioSource>();
        if (m_playOnAwake)
        {
            Play();
        }
    }

    public void Play()
    {
        Apply();
        m_audioSource.Play();
    }

    public void Stop() => m_audioSource.Stop();

    public void SetPitchModifier(float p)
    {
        m_pitchModifier = p;
        Apply();
    }

    public void SetVolumeModifier(float v)
    {
        m_volumeModifier = v;
        Apply();
    }

    // The middle of each range stands in for the game's random pick, so the sound is the same each time.
    private void Apply()
    {
        m_audioSource.pitch = (m_minPitch + m_maxPitch) * 0.5f * m_pitchModifier;
        m_audioSource.volume = (m_minVol + m_maxVol) * 0.5f * m_volumeModifier;
    }
}

public class Vagon : MonoBehaviour
{
    private static readonly List<Vagon> m_instances = new List<Vagon>();

    // Who pulls the cart; the host hitches a character to it.
    public Character m_attachedTo;

    private void Awake()
    {
        m_instances.Add(this);
    }

    private void OnDestroy()
    {
        m_instances.Remove(this);
    }

    public bool IsAttached(Character character) => m_attachedTo != null && m_attachedTo == character;
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
}

// ----- Input, the HUD and the camera -----

// The buttons the host holds down; a button is down on the first frame it is held.
public static class ZInput
{
    private static readonly Dictionary<string, int> s_heldSince = new Dictionary<string, int>();

    public static void SetButton(string name, bool held)
    {
        if (!held)
        {
            s_heldSince.Remove(name);
        }
        else if (!s_heldSince.ContainsKey(name))
        {
            s_heldSince[name] = Time.frameCount + 1;
        }
    }

    public static bool GetButton(string name) => s_heldSince.ContainsKey(name);

    internal static bool GetButtonDown(string name) => s_heldSince.TryGetValue(name, out int frame) && frame == Time.frameCount;
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }
}

public static class Hud
{
    public static bool InRadial() => false;

    public static bool IsPieceSelectionVisible() => false;
}

public class Localization
{
    public static Localization instance { get; } = new Localization();

    // Texts are shown as they are; the key names stay in them.
    public string Localize(string text) => text;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        instance = null;
    }
}

// ----- Characters -----

public class Character : MonoBehaviour
{
    private const float Gravity = 9.81f;
    private const float MaxStamina = 100f;
    private const float StaminaRegen = 10f;

    protected Rigidbody m_body;
    protected CapsuleCollider m_collider;

    // Carrying more than can be carried; the host sets it.
    public bool m_encumbered;

    private float m_health = 100f;
    private float m_stamina = MaxStamina;
    private float m_staminaRegenWait;

    protected virtual void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
    }

    protected virtual void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        // Stamina comes back after a second without using any.
        m_staminaRegenWait -= dt;
        if (m_staminaRegenWait <= 0f && !IsDead())
        {
            m_stamina = Mathf.Min(MaxStamina, m_stamina + StaminaRegen * dt);
        }
        if (!IsFree())
        {
            return;
        }
        // A free body moves by its velocity and falls until it lands; on the ground it stands still.
        Vector3 position = transform.position;
        float ground = GroundHeight();
        if (position.y > ground + 0.001f || m_body.linearVelocity.y > 0f)
        {
            Vector3 velocity = m_body.linearVelocity + Vector3.down * (Gravity * dt);
            position += velocity * dt;
            if (position.y <= ground)
            {
                position.y = ground;
                velocity = Vector3.zero;
            }
            m_body.linearVelocity = velocity;
        }
        else
        {
            position.y = ground;
            m_body.linearVelocity = Vector3.zero;
        }
        transform.position = position;
    }

    protected virtual bool IsFree() => true;

    private float GroundHeight()
    {
        float height = 0f;
        ZoneSystem.instance?.GetSolidHeight(transform.position, out height, 0);
        return height;
    }

    public bool IsDead() => m_health <= 0f;

    public void SetHealth(float health)
    {
        m_health = health;
    }

    public virtual bool IsOnGround() => transform.position.y <= GroundHeight() + 0.01f;

    public bool IsSwimming() => ZoneSystem.instance != null && transform.position.y < ZoneSystem.instance.m_waterLevel;

    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : Vector3.zero;

    // Shows a message to the player: printed on the console with where the game shows it.
    public void Message(MessageHud.MessageType type, string msg)
    {
        Console.WriteLine("[" + type + "] " + msg);
    }

    public float GetMaxStamina() => MaxStamina;

    public float GetStamina() => m_stamina;

    public bool HaveStamina(float amount = 0f) => m_stamina > amount;

    public void UseStamina(float stamina)
    {
        m_stamina = Mathf.Max(0f, m_stamina - stamina);
        m_staminaRegenWait = 1f;
    }

    public bool IsEncumbered() => m_encumbered;
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    private static readonly List<Player> s_players = new List<Player>();

    public static Player m_localPlayer;

    // What the player looks at; the host points it at a piece.
    public GameObject m_hovering;

    private Transform m_attachPoint;
    private bool m_attached;
    private IDoodadController m_doodadController;
    private bool m_teleporting;
    private float m_teleportTimer;
    private Vector3 m_teleportTarget;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public static List<Player> GetAllPlayers() => s_players;

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        if (m_teleporting && (m_teleportTimer -= Time.fixedDeltaTime) <= 0f)
        {
            m_teleporting = false;
            transform.position = m_teleportTarget;
        }
    }

    protected override bool IsFree() => !m_attached && !m_teleporting;

    // Hands the doodad the player's keys and look, or lets go of it on Jump or Use.
    private void Update()
    {
        if (m_doodadController == null || IsDead())
        {
            return;
        }
        if (!m_doodadController.IsValid())
        {
            m_doodadController = null;
        }
        else if (ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("Use"))
        {
            StopDoodadControl();
        }
        else
        {
            float z = (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f);
            Vector3 look = GameCamera.instance != null ? GameCamera.instance.transform.forward : transform.forward;
            m_doodadController.ApplyControlls(new Vector3(0f, 0f, z), look, false, false, ZInput.GetButton("Block"));
        }
    }

    // An attached player is held at its attach point, after everything has moved this frame.
    private void LateUpdate()
    {
        if (m_attached && m_attachPoint != null)
        {
            transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
        }
    }

    private bool TakeInput() => true;

    public bool InPlaceMode() => false;

    public bool InCutscene() => false;

    public bool IsTeleporting() => m_teleporting;

    public void TeleportTo(Vector3 pos)
    {
        m_teleporting = true;
        m_teleportTimer = 1f;
        m_teleportTarget = pos;
    }

    public GameObject GetHoverObject() => m_hovering;

    public override bool IsOnGround() => !m_attached && base.IsOnGround();

    public bool IsAttached() => m_attached;

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
        m_body.linearVelocity = Vector3.zero;
        transform.position = attachPoint.position;
    }

    public void AttachStop()
    {
        m_attached = false;
        m_attachPoint = null;
    }

    public void StartDoodadControl(IDoodadController shipControl)
    {
        m_doodadController = shipControl;
    }

    public void StopDoodadControl()
    {
        if (m_doodadController != null)
        {
            m_doodadController.OnUseStop(this);
            m_doodadController = null;
        }
    }

    public IDoodadController GetDoodadController() => m_doodadController;
}

public class PlayerProfile
{
    private Vector3 m_logoutPoint;

    // Not inlined, so that a patch placed on it is always reached.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveLogoutPoint()
    {
        if (Player.m_localPlayer != null && !Player.m_localPlayer.IsDead())
        {
            SetLogoutPoint(Player.m_localPlayer.transform.position);
        }
    }

    public void SetLogoutPoint(Vector3 point)
    {
        m_logoutPoint = point;
    }

    public Vector3 GetLogoutPoint() => m_logoutPoint;
}
