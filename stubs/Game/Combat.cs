// Stand-in for the game's combat: the damage chain (CallTakeDamage -> TakeDamage -> DoDamage,
// death through RPCA_Die), forces, blocking with its coroutines and cooldown, the gun with its
// burst coroutines and bullets that fly and hit what they meet, and explosions.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// Gun.Fire spawns a bullet and gives it its owner, scaled damage, the card extras as children and
/// an aimed velocity. MoveTransform then moves it under gravity, while RayCastTrail casts each step
/// against ground and players, skipping the shooter's own team for 0.2 s, and passes the nearest
/// hit to ProjectileHit.Hit. After surfaces get a chance to stop it, RPCA_DoHit finds the target by
/// PhotonView ID, damages it and pushes it. HealthHandler ignores hits while blocking, applies the
/// attacker's life steal, and on death either uses a respawn or calls RPCA_Die. Block's 0.3 s
/// window spawns card objects tagged with their spawner, and Explosion spares that spawner.
/// </summary>
public abstract class Damagable : MonoBehaviour
{
    public abstract void CallTakeDamage(Vector2 damage, Vector2 position, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true);
    public abstract void TakeDamage(Vector2 damage, Vector2 position, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true, bool ignoreBlock = false);
    public abstract void TakeDamage(Vector2 damage, Vector2 position, Color dmgColor, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true, bool ignoreBlock = false);
}

public class HealthHandler : Damagable
{
    public bool isRespawning;
    public float respawnTime = 2f;
    private CharacterData data;

    private void Awake() { data = GetComponent<CharacterData>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void CallTakeDamage(Vector2 damage, Vector2 position, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true)
    {
        TakeDamage(damage, position, damagingWeapon, damagingPlayer, lethal);
    }

    public override void TakeDamage(Vector2 damage, Vector2 position, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true, bool ignoreBlock = false)
    {
        TakeDamage(damage, position, Color.white, damagingWeapon, damagingPlayer, lethal, ignoreBlock);
    }

    /// <summary>A blocking player takes no hit unless it ignores blocks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void TakeDamage(Vector2 damage, Vector2 position, Color dmgColor, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true, bool ignoreBlock = false)
    {
        if (!ignoreBlock && data.block.IsBlocking()) return;
        DoDamage(damage, position, dmgColor, damagingWeapon, damagingPlayer, false, lethal, ignoreBlock);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoDamage(Vector2 damage, Vector2 position, Color blinkColor, GameObject damagingWeapon = null, Player damagingPlayer = null, bool healthRemoval = false, bool lethal = true, bool ignoreBlock = false)
    {
        if (data.dead || isRespawning || !data.isPlaying) return;
        float amount = damage.magnitude;
        if (damagingPlayer != null) data.lastSourceOfDamage = damagingPlayer;
        data.health -= amount;
        PlayerSkinHandler skin = GetComponentInChildren<PlayerSkinHandler>();
        if (skin != null) skin.BlinkColor(blinkColor);
        if (damagingPlayer != null && damagingPlayer != data.player && damagingPlayer.data.stats.lifeSteal > 0f)
            damagingPlayer.data.health = Mathf.Min(damagingPlayer.data.maxHealth, damagingPlayer.data.health + amount * damagingPlayer.data.stats.lifeSteal);
        if (data.health > 0f) return;
        if (!lethal) { data.health = 1f; return; }
        Vector2 direction = damage.sqrMagnitude > 0f ? damage.normalized : Vector2.up;
        if (data.stats.remainingRespawns > 0) RPCA_Die_Phoenix(direction);
        else RPCA_Die(direction);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Die(Vector2 deathDirection)
    {
        if (data.dead) return;
        data.dead = true;
        data.health = 0f;
        data.playerVel.velocity = Vector2.zero;
        data.mainCol.enabled = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Die_Phoenix(Vector2 deathDirection)
    {
        if (data.dead || isRespawning) return;
        data.stats.remainingRespawns--;
        isRespawning = true;
        data.health = 0f;
        StartCoroutine(Respawn());
    }

    private IEnumerator Respawn()
    {
        yield return new WaitForSeconds(respawnTime);
        Revive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Revive(bool isFullRevive = true)
    {
        data.dead = false;
        isRespawning = false;
        data.health = data.maxHealth;
        data.playerVel.simulated = true;
        data.mainCol.enabled = true;
        if (isFullRevive) data.stats.remainingRespawns = data.stats.respawns;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CallTakeForce(Vector2 force, ForceMode2D forceMode = ForceMode2D.Force, bool forceIgnoreMass = false, bool ignoreBlock = false, float setFlying = 0f)
    {
        TakeForce(force, forceMode, forceIgnoreMass, ignoreBlock, setFlying);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeForce(Vector2 force, ForceMode2D forceMode = ForceMode2D.Force, bool forceIgnoreMass = false, bool ignoreBlock = false, float setFlying = 0f)
    {
        if (data.dead || (!ignoreBlock && data.block.IsBlocking())) return;
        if (forceIgnoreMass) force *= data.playerVel.mass / 100f;
        data.playerVel.AddForce(force, forceMode);
        if (force.y > 0f) data.isGrounded = false;
    }
}

public class CharacterStatModifiers : MonoBehaviour
{
    public float lifeSteal;
    public float slow;
    public float sizeMultiplier = 1f;
    public int respawns;
    public int remainingRespawns;
    public GameObject AddObjectToPlayer;
    private CharacterData data;

    private void Awake() { data = GetComponent<CharacterData>(); ConfigureMassAndSize(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSlow() { return Mathf.Clamp01(slow); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ConfigureMassAndSize()
    {
        transform.localScale = Vector3.one * sizeMultiplier;
        if (data != null && data.playerVel != null) data.playerVel.mass = 100f * sizeMultiplier;
    }
}

public class BlockTrigger : MonoBehaviour
{
    public enum BlockTriggerType { Default, None, ShieldCharge, Echo, Empower }
}

public class Block : MonoBehaviour
{
    public float cooldown = 4f;
    public float counter = 1000f;
    public float sinceBlock = 1000f;
    public float cdMultiplier = 1f;
    public int additionalBlocks;
    public List<GameObject> objectsToSpawn = new List<GameObject>();
    public ParticleSystem particle, blockedPart, reloadParticle, statusBlockPart;
    public int blocks;
    private CharacterData data;

    private void Awake()
    {
        data = GetComponent<CharacterData>();
        ParticleSystem[] parts = GetComponentsInChildren<ParticleSystem>(true);
        if (parts.Length >= 4) { particle = parts[0]; blockedPart = parts[1]; reloadParticle = parts[2]; statusBlockPart = parts[3]; }
    }

    public bool IsBlocking() { return sinceBlock < 0.3f; }

    public float Cooldown() { return cooldown * cdMultiplier; }

    private void Update()
    {
        counter += TimeHandler.deltaTime;
        sinceBlock += TimeHandler.deltaTime;
        if (data != null && data.input != null && data.input.blockWasPressed) TryBlock();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryBlock()
    {
        if (counter < Cooldown() || data.dead || data.isStunned || data.isSilenced) return;
        RPCA_DoBlock(true, false, BlockTrigger.BlockTriggerType.Default, default(Vector3), false);
    }

    public void ShowStatusEffectBlock()
    {
        if (statusBlockPart != null) statusBlockPart.Play();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoBlockAtPosition(bool firstBlock, bool dontSetCD = false, BlockTrigger.BlockTriggerType triggerType = BlockTrigger.BlockTriggerType.Default, Vector3 blockPos = default(Vector3), bool onlyBlockEffects = false)
    {
        SyncPlayerMovement sync = GetComponent<SyncPlayerMovement>();
        if (sync != null) sync.SendBlock(triggerType, firstBlock, dontSetCD);
        RPCA_DoBlock(firstBlock, dontSetCD, triggerType, blockPos, onlyBlockEffects);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_DoBlock(bool firstBlock, bool dontSetCD = false, BlockTrigger.BlockTriggerType triggerType = BlockTrigger.BlockTriggerType.Default, Vector3 useBlockPos = default(Vector3), bool onlyBlockEffects = false)
    {
        if (!dontSetCD) counter = 0f;
        sinceBlock = 0f;
        blocks++;
        StartCoroutine(IDoBlock(firstBlock, dontSetCD, triggerType, useBlockPos, onlyBlockEffects));
        if (firstBlock && additionalBlocks > 0) StartCoroutine(DelayBlock(0.15f));
    }

    /// <summary>The block's effects: the particle, and the objects the player's cards spawn on block.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator IDoBlock(bool firstBlock, bool dontSetCD, BlockTrigger.BlockTriggerType triggerType, Vector3 blockPos, bool onlyBlockEffects)
    {
        if (particle != null) particle.Play();
        Vector3 at = blockPos == default(Vector3) ? transform.position : blockPos;
        foreach (GameObject prefab in objectsToSpawn.ToArray())
        {
            if (prefab == null) continue;
            GameObject spawned = Instantiate(prefab, at, Quaternion.identity);
            SpawnedAttack attack = spawned.GetComponent<SpawnedAttack>() ?? spawned.AddComponent<SpawnedAttack>();
            attack.spawner = data.player;
        }
        yield return new WaitForSeconds(0.3f);
        if (particle != null) particle.Stop();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator DelayBlock(float t)
    {
        for (int i = 0; i < additionalBlocks; i++)
        {
            yield return new WaitForSeconds(t);
            RPCA_DoBlock(false, true, BlockTrigger.BlockTriggerType.Echo, default(Vector3), false);
        }
    }
}

public class WeaponHandler : MonoBehaviour
{
    public Gun gun;
    private CharacterData data;

    private void Awake() { data = GetComponent<CharacterData>(); gun = GetComponentInChildren<Gun>(true); }

    private void Update()
    {
        if (data.dead || data.isStunned || gun == null) return;
        if (data.input.shootIsPressed) gun.Attack(0f, false, 1f, 1f, true);
    }
}

[System.Serializable]
public class ProjectilesToSpawn
{
    public GameObject objectToSpawn;
}

[System.Serializable]
public class ObjectsToSpawn
{
    public GameObject AddToProjectile;
}

public class Gun : MonoBehaviour
{
    public Player player;
    public ProjectilesToSpawn[] projectiles = new ProjectilesToSpawn[0];
    public ObjectsToSpawn[] objectsToSpawn = new ObjectsToSpawn[0];
    public float damage = 1f;
    public float bulletDamageMultiplier = 1f;
    public float attackSpeed = 0.3f;
    public float projectileSpeed = 1f;
    public int bursts = 1;
    public float timeBetweenBullets = 0.1f;
    public float sinceAttack = 10f;
    public int shots;

    private void Update() { sinceAttack += TimeHandler.deltaTime; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Attack(float charge, bool forceAttack = false, float damageM = 1f, float recoilMultiplier = 1f, bool useAmmo = true)
    {
        if (sinceAttack < attackSpeed && !forceAttack) return false;
        GunAmmo ammo = GetComponentInChildren<GunAmmo>();
        if (useAmmo && ammo != null && !ammo.Use()) return false;
        sinceAttack = 0f;
        StartCoroutine(DoAttacks(charge, forceAttack, damageM));
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator DoAttacks(float charge, bool forceAttack, float damageM)
    {
        yield return StartCoroutine(FireBurst(charge, forceAttack, damageM));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator FireBurst(float charge, bool forceAttack, float damageM)
    {
        for (int i = 0; i < bursts; i++)
        {
            Fire(player.data.aimDirection, damageM);
            if (i + 1 < bursts) yield return new WaitForSeconds(timeBetweenBullets);
        }
    }

    /// <summary>Spawns this gun's bullet at the muzzle, flying along the aim.</summary>
    public GameObject Fire(Vector2 direction, float damageM = 1f)
    {
        if (projectiles.Length == 0 || projectiles[0].objectToSpawn == null) return null;
        Vector2 aim = direction.sqrMagnitude > 1e-6f ? direction.normalized : Vector2.right;
        Vector2 muzzle = (Vector2)player.transform.position + aim * 0.9f;
        GameObject bullet = Instantiate(projectiles[0].objectToSpawn, muzzle, Quaternion.identity);
        bullet.SetActive(true);
        ProjectileHit hit = bullet.GetComponent<ProjectileHit>();
        hit.ownPlayer = player;
        hit.ownWeapon = gameObject;
        hit.damage *= damage * bulletDamageMultiplier * damageM;
        foreach (ObjectsToSpawn extra in objectsToSpawn)
            if (extra.AddToProjectile != null) Instantiate(extra.AddToProjectile, bullet.transform);
        MoveTransform move = bullet.GetComponent<MoveTransform>();
        move.velocity = (Vector3)(aim * move.velocity.magnitude * projectileSpeed);
        RayCastTrail trail = bullet.GetComponent<RayCastTrail>();
        trail.teamID = player.playerID;
        trail.Launch(muzzle);
        shots++;
        return bullet;
    }
}

public class GunAmmo : MonoBehaviour
{
    public int maxAmmo = 3;
    public int currentAmmo = 3;
    public float reloadTime = 2f;
    private float reloadLeft;

    internal bool Use()
    {
        if (currentAmmo <= 0) return false;
        currentAmmo--;
        if (currentAmmo == 0) reloadLeft = reloadTime;
        return true;
    }

    private void Update()
    {
        if (currentAmmo > 0) return;
        reloadLeft -= TimeHandler.deltaTime;
        if (reloadLeft <= 0f) currentAmmo = maxAmmo;
    }
}

/// <summary>The game's bullet prefab: ProjectileHit (55 damage), MoveTransform and RayCastTrail.</summary>
public static class Bullets
{
    public static GameObject Prefab()
    {
        GameObject bullet = new GameObject("Bullet");
        bullet.SetActive(false);
        bullet.AddComponent<PhotonView>();
        bullet.AddComponent<SpriteRenderer>();
        bullet.AddComponent<ProjectileHit>();
        bullet.AddComponent<MoveTransform>().velocity = new Vector3(55f, 0f, 0f);
        bullet.AddComponent<RayCastTrail>();
        return bullet;
    }
}

public class HitInfo
{
    public Collider2D collider;
    public Vector2 point;
    public Vector2 normal;
    public Transform transform;
    public Rigidbody2D rigidbody;
}

public abstract class ProjectileHitSurface : MonoBehaviour
{
    public enum HasToStop { HasToStop, DoesNotHaveToStop }
    public abstract HasToStop HitSurface(HitInfo hit, GameObject projectile);
}

public class ProjectileHit : MonoBehaviour
{
    public PhotonView view;
    public float damage = 55f;
    public float dealDamageMultiplierr = 1f;
    public float force = 500f;
    public GameObject ownWeapon;
    public Player ownPlayer;
    public Color projectileColor = Color.white;
    public System.Action deathEvent;
    public bool hasHit;

    private void Awake() { view = GetComponent<PhotonView>(); }

    /// <summary>A hit: surfaces first, then damage and push for a damagable, then the bullet is gone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hit(HitInfo hit, bool forceCall = false)
    {
        if (hasHit && !forceCall) return;
        foreach (ProjectileHitSurface surface in hit.collider != null ? hit.collider.GetComponents<ProjectileHitSurface>() : new ProjectileHitSurface[0])
            if (surface.HitSurface(hit, gameObject) == ProjectileHitSurface.HasToStop.HasToStop) { hasHit = true; return; }
        hasHit = true;
        HealthHandler target = hit.collider != null ? hit.collider.GetComponentInParent<HealthHandler>() : null;
        Vector2 velocity = GetComponent<MoveTransform>() != null ? (Vector2)GetComponent<MoveTransform>().velocity : Vector2.right;
        if (target != null) RPCA_DoHit(hit.point, hit.normal, velocity, target.GetComponent<PhotonView>().ViewID);
        if (deathEvent != null) deathEvent();
        DestroyMe();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_DoHit(Vector2 hitPoint, Vector2 hitNormal, Vector2 vel, int viewID)
    {
        PhotonView targetView = Resources.FindObjectsOfTypeAll<PhotonView>().FirstOrDefault(v => v.ViewID == viewID);
        if (targetView == null) return;
        HealthHandler target = targetView.GetComponent<HealthHandler>();
        Vector2 direction = vel.sqrMagnitude > 0f ? vel.normalized : Vector2.right;
        target.CallTakeDamage(direction * damage * dealDamageMultiplierr, hitPoint, ownWeapon, ownPlayer, true);
        PlayerVelocity body = target.GetComponent<PlayerVelocity>();
        CharacterData targetData = target.GetComponent<CharacterData>();
        if (body != null && !targetData.dead && !targetData.block.IsBlocking()) body.AddForce(direction * force, ForceMode2D.Impulse);
        if (DynamicParticles.instance != null) DynamicParticles.instance.PlayBulletHit(damage, transform, new HitInfo { point = hitPoint, normal = hitNormal }, projectileColor);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DestroyMe() { Destroy(gameObject); }
}

public class MoveTransform : MonoBehaviour
{
    public Vector3 velocity;
    public Vector3 localForce;
    public Vector3 worldForce;
    public float gravity = 30f;

    private void Update()
    {
        float dt = TimeHandler.deltaTime;
        velocity += (worldForce + Vector3.down * gravity) * dt;
        transform.position += velocity * dt;
    }
}

/// <summary>Casts a bullet's path each frame and reports the first thing it meets.</summary>
public class RayCastTrail : MonoBehaviour
{
    public LayerMask mask = PlayerManager.GroundMask;
    public LayerMask playerMask = 1 << PlayerAssigner.PlayerLayer;
    public float size = 0.1f;
    public int teamID = -1;
    private Vector3 lastPos;
    private float timeAtSpawn;
    private Rigidbody2D ignoredRig;
    private float life;

    internal void Launch(Vector2 from)
    {
        lastPos = from;
        timeAtSpawn = Time.time;
    }

    private void Update()
    {
        life += TimeHandler.deltaTime;
        Vector2 previous = lastPos, delta = (Vector2)transform.position - previous;
        if (life > 10f) { Destroy(gameObject); return; }
        if (delta.sqrMagnitude < 1e-8f) return;
        IEnumerable<RaycastHit2D> hits = Physics2D.RaycastAll(previous, delta, delta.magnitude, mask)
            .Concat(Physics2D.CircleCastAll(previous, size, delta, delta.magnitude, playerMask));
        RaycastHit2D first = hits.Where(h => h.collider != null && h.transform.root != transform.root
                && (ignoredRig == null || h.rigidbody != ignoredRig)
                && (h.transform.root.GetComponent<Player>() == null || h.transform.root.GetComponent<Player>().playerID != teamID || timeAtSpawn + .2f < Time.time))
            .OrderBy(h => h.distance).FirstOrDefault();
        // A surface hit sees this step as cast: from lastPos to where the bullet is now.
        if (first.collider != null)
        {
            GetComponent<ProjectileHit>().Hit(new HitInfo { collider = first.collider, point = first.point, normal = first.normal, transform = first.transform, rigidbody = first.rigidbody });
            transform.position = first.point;
        }
        lastPos = transform.position;
    }
}

public class RayHitPoison : MonoBehaviour
{
    public float time = 3f;
}

public class SpawnedAttack : MonoBehaviour
{
    public Player spawner;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class SpawnObjects : MonoBehaviour
{
    public GameObject[] objectToSpawn = new GameObject[0];
}

/// <summary>Pushes and damages what is in range when it starts; its spawner is spared.</summary>
public class Explosion : MonoBehaviour
{
    public float range = 8f;
    public float force = 400f;
    public float damage = 30f;

    private void Start() { Explode(); Destroy(gameObject, 0.5f); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explode()
    {
        SpawnedAttack spawned = GetComponent<SpawnedAttack>();
        Player spawner = spawned != null ? spawned.spawner : null;
        HashSet<Damagable> done = new HashSet<Damagable>();
        foreach (Collider2D collider in Physics2D.OverlapCircleAll(transform.position, range))
        {
            Damagable target = collider.GetComponentInParent<Damagable>();
            if (target == null || !done.Add(target)) continue;
            CharacterData data = target.GetComponent<CharacterData>();
            if (data != null && (data.player == spawner || data.dead)) continue;
            Vector2 direction = (Vector2)(collider.bounds.center - transform.position);
            if (direction.sqrMagnitude < 1e-4f) direction = Vector2.up;
            float falloff = 1f - Mathf.Clamp01(direction.magnitude / range) * 0.5f;
            if (target is HealthHandler health) health.CallTakeForce(direction.normalized * force * falloff, ForceMode2D.Impulse, false, false, 0f);
            if (damage > 0f) target.CallTakeDamage(direction.normalized * damage * falloff, transform.position, gameObject, spawner, true);
        }
    }
}

public class DynamicParticles : MonoBehaviour
{
    public static DynamicParticles instance;

    private void Awake() { instance = this; }

    public void PlayBulletHit(float damage, Transform spawnerTransform, HitInfo hit, Color projectileColor) { }
}
