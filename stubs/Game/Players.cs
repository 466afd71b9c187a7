// Stand-in for the game's players: the player object as the game builds it (PlayerAssigner),
// its input, movement (velocity with gravity, stopped by solid colliders), jumping and the
// player registry with its line-of-sight test.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using InControl;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds a player GameObject with its components and children, registers it with PlayerManager,
/// and then moves it on each physics step through the shared CharacterData. CreatePlayer keeps the
/// object inactive while it adds components. Each Awake, including CharacterData's caching of its
/// siblings and the Hand child, runs only at the final SetActive, once everything exists.
/// GeneralInput clears and refills its flags every frame from keyboard and mouse or one gamepad,
/// but only for a view that is local and not controlled elsewhere. PlayerVelocity applies gravity,
/// horizontal drag and the move, while Gravity, PlayerMovement and PlayerJump change its velocity.
/// PlayerCollision then sweeps a circle from the last position, cuts the move at solid colliders,
/// removes velocity into their normals and sets isGrounded.
/// </summary>
public class Player : MonoBehaviour
{
    public CharacterData data;
    public int playerID;
    public int teamID;

    private void Awake() { data = GetComponent<CharacterData>(); }
}

public class PlayerManager : MonoBehaviour
{
    public static PlayerManager instance;
    public List<Player> players = new List<Player>();

    /// <summary>Layers that block sight and movement: the map.</summary>
    public static int GroundMask = 1 << 0;

    public class CanSeeInfo
    {
        public bool canSee;
    }

    private void Awake() { instance = this; }

    public CanSeeInfo CanSeePlayer(Vector2 from, Player player)
    {
        Vector2 to = player.transform.position;
        Vector2 delta = to - from;
        RaycastHit2D hit = Physics2D.RaycastAll(from, delta, delta.magnitude, GroundMask).FirstOrDefault(h => h.collider != null && !h.collider.isTrigger);
        return new CanSeeInfo { canSee = hit.collider == null };
    }
}

/// <summary>Builds a player object the way the game's prefab is made, and registers it.</summary>
public static class PlayerAssigner
{
    public const int PlayerLayer = 10;

    public static Player CreatePlayer(Vector2 position, int teamID, InputDevice device, int ownerActor = 0)
    {
        GameObject go = new GameObject("Player");
        go.SetActive(false);
        go.layer = PlayerLayer;
        go.transform.position = position;
        go.AddComponent<PhotonView>().OwnerActorNr = ownerActor;
        CircleCollider2D body = go.AddComponent<CircleCollider2D>();
        body.radius = 0.5f;
        go.AddComponent<Animator>();
        go.AddComponent<SpriteRenderer>();
        Player player = go.AddComponent<Player>();
        player.teamID = teamID;
        player.playerID = PlayerManager.instance.players.Count;
        CharacterData data = go.AddComponent<CharacterData>();
        data.playerActions = device == null ? PlayerActions.Keyboard() : PlayerActions.Gamepad(device);
        go.AddComponent<GeneralInput>();
        go.AddComponent<HealthHandler>();
        go.AddComponent<CharacterStatModifiers>();
        go.AddComponent<PlayerVelocity>();
        go.AddComponent<Gravity>();
        go.AddComponent<PlayerMovement>();
        go.AddComponent<PlayerJump>();
        go.AddComponent<PlayerCollision>();
        go.AddComponent<Block>();
        go.AddComponent<WeaponHandler>();
        go.AddComponent<StunHandler>();
        go.AddComponent<SilenceHandler>();
        go.AddComponent<SyncPlayerMovement>();

        GameObject hand = Child(go, "Hand");
        hand.transform.localPosition = new Vector3(0.8f, 0f, 0f);
        GameObject skin = Child(go, "Skin");
        skin.AddComponent<SpriteRenderer>();
        skin.AddComponent<PlayerSkinHandler>();
        foreach (string part in new[] { "Block particle", "Blocked particle", "Reload particle", "Status block particle" })
        {
            GameObject particle = Child(go, part);
            particle.AddComponent<ParticleSystem>();
            particle.AddComponent<ParticleSystemRenderer>();
        }

        GameObject gunObject = Child(go, "Gun");
        gunObject.transform.localPosition = hand.transform.localPosition;
        gunObject.AddComponent<SpriteRenderer>();
        Rigidbody2D rig = gunObject.AddComponent<Rigidbody2D>();
        rig.bodyType = RigidbodyType2D.Kinematic;
        gunObject.AddComponent<Holdable>().rig = rig;
        Gun gun = gunObject.AddComponent<Gun>();
        gun.player = player;
        gun.projectiles = new[] { new ProjectilesToSpawn { objectToSpawn = Bullets.Prefab() } };
        Child(gunObject, "Ammo").AddComponent<GunAmmo>();

        GameObject bar = new GameObject("Health bar", typeof(RectTransform), typeof(Canvas));
        bar.transform.SetParent(go.transform, false);
        bar.transform.localPosition = new Vector3(0f, 1f, 0f);
        bar.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;
        GameObject hp = new GameObject("Health", typeof(RectTransform), typeof(Image));
        hp.transform.SetParent(bar.transform, false);
        bar.AddComponent<HealthBar>().hp = hp.GetComponent<Image>();

        PlayerManager.instance.players.Add(player);
        go.SetActive(true);
        return player;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }
}

public class CharacterData : MonoBehaviour
{
    public Player player;
    public PhotonView view;
    public HealthHandler healthHandler;
    public Block block;
    public WeaponHandler weaponHandler;
    public CharacterStatModifiers stats;
    public PlayerVelocity playerVel;
    public GeneralInput input;
    public PlayerActions playerActions;
    public Collider2D mainCol;
    public Transform hand;
    public List<CardInfo> currentCards = new List<CardInfo>();
    public float health = 100f;
    public float maxHealth = 100f;
    public bool dead;
    public bool isPlaying = true;
    public bool isStunned;
    public bool isSilenced;
    public bool isGrounded;
    public Vector3 aimDirection = Vector3.right;
    public Player lastSourceOfDamage;

    private void Awake()
    {
        player = GetComponent<Player>();
        view = GetComponent<PhotonView>();
        healthHandler = GetComponent<HealthHandler>();
        block = GetComponent<Block>();
        weaponHandler = GetComponent<WeaponHandler>();
        stats = GetComponent<CharacterStatModifiers>();
        playerVel = GetComponent<PlayerVelocity>();
        input = GetComponent<GeneralInput>();
        mainCol = GetComponent<Collider2D>();
        hand = transform.Find("Hand");
    }
}

/// <summary>The game's input actions for one player: keyboard and mouse, or one gamepad.</summary>
public class PlayerActions : PlayerActionSet
{
    public PlayerAction Fire, Block, Jump, Left, Right;

    private PlayerActions()
    {
        Fire = CreatePlayerAction("Fire");
        Block = CreatePlayerAction("Block");
        Jump = CreatePlayerAction("Jump");
        Left = CreatePlayerAction("Left");
        Right = CreatePlayerAction("Right");
    }

    public static PlayerActions Keyboard()
    {
        PlayerActions actions = new PlayerActions();
        actions.Fire.Keys.Add(KeyCode.Mouse0);
        actions.Block.Keys.Add(KeyCode.Mouse1);
        actions.Jump.Keys.Add(KeyCode.Space);
        actions.Left.Keys.Add(KeyCode.A);
        actions.Right.Keys.Add(KeyCode.D);
        return actions;
    }

    public static PlayerActions Gamepad(InputDevice device)
    {
        PlayerActions actions = new PlayerActions { Device = device };
        actions.Fire.Control = InputControlType.RightTrigger;
        actions.Block.Control = InputControlType.LeftTrigger;
        actions.Jump.Control = InputControlType.Action1;
        return actions;
    }
}

public class GeneralInput : MonoBehaviour
{
    public bool controlledElseWhere;
    public Vector3 aimDirection = Vector3.right;
    public Vector3 direction;
    public bool shootIsPressed, jumpWasPressed, blockWasPressed;
    private CharacterData data;

    private void Awake() { data = GetComponent<CharacterData>(); }

    public void ResetInput()
    {
        direction = Vector3.zero;
        shootIsPressed = jumpWasPressed = blockWasPressed = false;
    }

    private void Update()
    {
        ResetInput();
        if (controlledElseWhere || !data.view.IsMine) return;
        PlayerActions actions = data.playerActions;
        InputDevice device = actions.Device;
        if (device == null)
        {
            Camera cam = MainCam.instance != null ? MainCam.instance.cam : Camera.main;
            if (cam != null)
            {
                Vector2 mouse = cam.ScreenToWorldPoint(new Vector3(Input.mousePosition.x, Input.mousePosition.y, -cam.transform.position.z));
                Vector2 aim = mouse - (Vector2)transform.position;
                if (aim.sqrMagnitude > 1e-4f) aimDirection = aim.normalized;
            }
            direction = new Vector3((actions.Right.IsPressed ? 1f : 0f) - (actions.Left.IsPressed ? 1f : 0f), 0f, 0f);
        }
        else
        {
            Vector2 stick = new Vector2(device.GetControl(InputControlType.RightStickX).Value, device.GetControl(InputControlType.RightStickY).Value);
            if (stick.sqrMagnitude > 0.04f) aimDirection = stick.normalized;
            direction = new Vector3(device.GetControl(InputControlType.LeftStickX).Value, 0f, 0f);
        }
        data.aimDirection = aimDirection;
        shootIsPressed = actions.Fire.IsPressed;
        jumpWasPressed = actions.Jump.WasPressed;
        blockWasPressed = actions.Block.WasPressed;
    }
}

public class PlayerVelocity : MonoBehaviour
{
    public bool simulated = true;
    public Vector2 velocity;
    public Vector2 position;
    public float mass = 100f;
    private CharacterData data;

    private void Awake() { data = GetComponent<CharacterData>(); position = transform.position; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddForce(Vector2 force, ForceMode2D forceMode)
    {
        if (forceMode == ForceMode2D.Impulse) velocity += force / mass;
        else velocity += force / mass * TimeHandler.fixedDeltaTime;
    }

    public void AddForce(Vector2 force) { AddForce(force, ForceMode2D.Force); }

    /// <summary>Gravity of 20 units/s², air drag, then the move; PlayerCollision stops it at walls.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (!simulated || data.dead) return;
        position = transform.position;
        velocity += Vector2.down * 20f * TimeHandler.fixedDeltaTime;
        velocity.x *= Mathf.Max(0f, 1f - 2f * TimeHandler.fixedDeltaTime);
        position += velocity * TimeHandler.fixedDeltaTime;
        transform.position = position;
    }
}

public class Gravity : MonoBehaviour
{
    /// <summary>The extra pull on a falling player.</summary>
    public float gravityForce = 10f;
    private CharacterData data;

    private void Awake() { data = GetComponent<CharacterData>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (data.isGrounded || !data.playerVel.simulated || data.dead) return;
        if (data.playerVel.velocity.y < 0f) data.playerVel.velocity += Vector2.down * gravityForce * TimeHandler.fixedDeltaTime;
    }
}

public class PlayerMovement : MonoBehaviour
{
    public float movementSpeed = 10f;
    private CharacterData data;

    private void Awake() { data = GetComponent<CharacterData>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (data.dead || data.isStunned || Mathf.Abs(data.input.direction.x) < 0.01f) return;
        float speed = movementSpeed * (1f - data.stats.GetSlow());
        float target = data.input.direction.x * speed;
        Vector2 v = data.playerVel.velocity;
        v.x = Mathf.MoveTowards(v.x, target, 60f * TimeHandler.fixedDeltaTime);
        data.playerVel.velocity = v;
    }
}

public class PlayerJump : MonoBehaviour
{
    public float upForce = 12f;
    private CharacterData data;

    private void Awake() { data = GetComponent<CharacterData>(); }

    private void Update()
    {
        if (data.input.jumpWasPressed) Jump();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump(bool forceJump = false, float multiplier = 1f)
    {
        if (data.dead || (!data.isGrounded && !forceJump)) return;
        Vector2 v = data.playerVel.velocity;
        v.y = upForce * multiplier;
        data.playerVel.velocity = v;
        data.isGrounded = false;
    }
}

/// <summary>Stops a player's move at the first solid collider in the way (the map or a player, not triggers).</summary>
public class PlayerCollision : MonoBehaviour
{
    public LayerMask mask = PlayerManager.GroundMask | 1 << PlayerAssigner.PlayerLayer;
    private Vector2 lastPos;
    private int ignoreWallFrames;
    private CharacterData data;

    private void Awake() { data = GetComponent<CharacterData>(); lastPos = transform.position; }

    public void IgnoreWallForFrames(int frames) { ignoreWallFrames = frames; }

    private float Radius { get { return 0.5f * Mathf.Abs(transform.lossyScale.x); } }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        Vector2 now = transform.position;
        if (ignoreWallFrames > 0) { ignoreWallFrames--; lastPos = now; return; }
        Vector2 pos = lastPos, remaining = now - lastPos;
        bool stopped = false;
        for (int i = 0; i < 3 && remaining.sqrMagnitude > 1e-10f; i++)
        {
            float length = remaining.magnitude;
            RaycastHit2D[] hits = Physics2D.CircleCastAll(pos, Radius, remaining, length, mask.value);
            RaycastHit2D hit = hits.FirstOrDefault(h => Solid(h) && (h.distance > 0f || Vector2.Dot(remaining, h.normal) < -1e-6f));
            if (hit.collider == null) { pos += remaining; break; }
            stopped = true;
            float travel = Mathf.Max(0f, hit.distance - 0.01f);
            pos += remaining / length * travel;
            remaining = remaining / length * (length - travel);
            remaining -= hit.normal * Vector2.Dot(remaining, hit.normal);
            Vector2 v = data.playerVel.velocity;
            float into = Vector2.Dot(v, hit.normal);
            if (into < 0f) data.playerVel.velocity = v - hit.normal * into;
        }
        if (stopped)
        {
            transform.position = pos;
            data.playerVel.position = pos;
            now = pos;
        }
        RaycastHit2D[] below = Physics2D.CircleCastAll(now, Radius, Vector2.down, 0.05f, mask.value);
        data.isGrounded = below.Any(h => Solid(h) && h.normal.y > 0.5f);
        lastPos = now;
    }

    private bool Solid(RaycastHit2D h)
    {
        return h.collider != null && !h.collider.isTrigger && h.collider.transform.root != transform.root;
    }
}

public class PlayerSkinHandler : MonoBehaviour
{
    public int blinks;

    public void BlinkColor(Color blinkColor) { blinks++; }
}

public class HealthBar : MonoBehaviour
{
    public Image hp;
    private CharacterData data;

    private void Awake() { data = GetComponentInParent<CharacterData>(); }

    private void Update()
    {
        if (data != null && hp != null) hp.fillAmount = Mathf.Clamp01(data.health / Mathf.Max(1f, data.maxHealth));
    }
}

public class StunHandler : MonoBehaviour { }

public class SilenceHandler : MonoBehaviour
{
    private CharacterData data;
    private float remaining;

    private void Awake() { data = GetComponent<CharacterData>(); }

    [PunRPC]
    public void RPCA_AddSilence(float f)
    {
        remaining = Mathf.Max(remaining, f);
        data.isSilenced = remaining > 0f;
    }

    private void Update()
    {
        if (remaining <= 0f) return;
        remaining -= TimeHandler.deltaTime;
        if (remaining <= 0f) { remaining = 0f; data.isSilenced = false; }
    }
}

public class PlayerWobblePosition : MonoBehaviour { }

public class IkLeg : MonoBehaviour { }

public class LegRaycasters : MonoBehaviour { }

public class Holding : MonoBehaviour
{
    public Holdable holdable;
}

public class Holdable : MonoBehaviour
{
    public CharacterData holder;
    public Rigidbody2D rig;

    private void Awake() { holder = GetComponentInParent<CharacterData>(); }
}

public class NetworkPhysicsObject : MonoBehaviour { }

namespace Photon.Pun
{
    public class PlayerSyncPackage
    {
        public Vector2 pos;
        public Vector2 vel;
    }

    public class SyncPlayerMovement : MonoBehaviour
    {
        private List<PlayerSyncPackage> syncPackages = new List<PlayerSyncPackage>();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendBlock(BlockTrigger.BlockTriggerType blockTriggerType, bool firstBlock, bool dontSetCD) { }
    }
}
