/*
 * Keeps per-player ultimate state on each player object, reads ultimate input for the locally
 * owned player, and hooks the game's damage and death methods through Harmony to hand out charge.
 * UltimateController is added on demand by Get, joins the static All list in Awake and leaves it
 * in OnDestroy. TickEffects and PollInput are called from outside. The Harmony patches take a
 * snapshot before the game method runs and compare it afterwards, and they award charge only while
 * Plugin.Authority is set. NukeCombat turns gun stats into a magazine damage figure and applies
 * radial blast damage and knockback.
 */
using System.Collections.Generic;
using HarmonyLib;
using InControl;
using UnityEngine;

namespace PeltaRio
{
    /// <summary>Per-player ultimate input, charge and timed-cast state.</summary>
    public sealed class UltimateController : MonoBehaviour
    {
        internal readonly UltimateState State = new UltimateState();
        internal readonly TimedUltimateState Timed = new TimedUltimateState();
        internal readonly ArsenalState Arsenal = new ArsenalState();
        internal CharacterData Data;
        internal bool Dirty;
        internal bool HasWarning;
        internal float SyncClock, DamageSnapshot;
        internal int Revision, LastRevision, LastStarted, LastExploded, LastRainEmitted, LastStrikeStarted;
        internal float PassiveSeconds, DebuffRemaining, Overheal, OverhealRemaining;
        internal bool LastDamageWasUltimate;
        internal GameObject UltDamageSource, SuperDamageSource, ReflectedDamageSource;
        internal float DecayFlash, RainRemaining, StrikeRemaining;
        float inputDebounce;
        internal float SuppressPrimaryUntil, AimErrorUntil;
        internal bool Targeting;
        internal Vector2 TargetPoint;
        int slowedSequence;
        /// <summary>
        /// Pending damage packets are advanced by UltimateDamage.Tick. animatorSpeeds keeps each
        /// animator's original speed while TickEffects has it slowed, so the speed can be restored
        /// exactly.
        /// </summary>
        internal readonly List<UltimateDamagePacket> DamagePackets = new List<UltimateDamagePacket>(); readonly Dictionary<Animator, float> animatorSpeeds = new Dictionary<Animator, float>();
        internal int StatusRevision, LastStatusRevision;
        /// <summary>
        /// Compiled accessor for PlayerVelocity's non-public "simulated" field, built once and read
        /// by AliveInBattle without per-call reflection.
        /// </summary>
        internal static readonly AccessTools.FieldRef<PlayerVelocity, bool> Simulated = AccessTools.FieldRefAccess<PlayerVelocity, bool>("simulated");
        /// <summary>
        /// Ultimate kind checks compare the ID returned by UltimateEligibility.Owned against fixed
        /// identifiers. Variant checks such as IsLauncher instead search currentCards for a marker
        /// component. With no Data, Owned is passed null.
        /// </summary>
        internal bool IsArsenal
        { get { return UltimateEligibility.Owned(Data != null ? Data.player : null) == "real-fucking-gun"; } }
        internal bool IsLauncher
        { get { return Data != null && Data.currentCards.Exists(c => c != null && c.GetComponent<KaboomBitch>() != null); } }
        internal bool AbilityBusy
        { get { return State.Casting || Timed.Active || Arsenal.Active || RainRemaining > 0f || StrikeRemaining > 0f; } }
        internal bool IsGuard
        { get { return UltimateEligibility.Owned(Data != null ? Data.player : null) == "spiky-defense"; } }
        internal bool IsVeil
        { get { return UltimateEligibility.Owned(Data != null ? Data.player : null) == "invisibility"; } }
        internal bool IsFortress
        { get { return Data != null && Data.currentCards.Exists(c => c != null && c.GetComponent<DontMissNow>() != null); } }
        internal bool IsTimeStop
        { get { return Data != null && Data.currentCards.Exists(c => c != null && c.GetComponent<StopRightThere>() != null); } }
        internal bool IsTimed
        { get { return IsGuard || IsVeil; } }
        /// <summary>
        /// Gives 1 for guard, 2 for guard with the fortress card, 3 for veil and 4 for veil with
        /// the time-stop card, otherwise 0. Guard is tested first, so it wins if both somehow hold.
        /// </summary>
        internal int TimedVariant
        { get { return IsGuard ? (IsFortress ? 2 : 1) : IsVeil ? (IsTimeStop ? 4 : 3) : 0; } }
        internal bool IsStrike
        { get { return UltimateEligibility.Owned(Data != null ? Data.player : null) == "heat-seeking-missiles"; } }
        internal bool IsPeek
        { get { return UltimateEligibility.Owned(Data != null ? Data.player : null) == "peek-a-boo"; } }
        internal bool IsPeekBoom
        { get { return Data != null && Data.currentCards.Exists(c => c != null && c.GetComponent<PeekABoom>() != null); } }
        internal bool IsTargeted
        { get { return IsStrike || IsPeek; } }
        internal bool IsOrbital
        { get { return Data != null && Data.currentCards.Exists(c => c != null && c.GetComponent<OrbitalCannon>() != null); } }
        internal bool IsGroundZero
        { get { return UltimateEligibility.Owned(Data != null ? Data.player : null) == "ground-zero-nuke"; } }
        internal bool IsRain
        { get { return UltimateEligibility.Owned(Data != null ? Data.player : null) == "raining-bullets"; } }
        internal bool IsRainingDeath
        { get { return Data != null && Data.currentCards.Exists(c => c != null && c.GetComponent<RainingDeath>() != null); } }
        /// <summary>
        /// The first matching branch wins. For example, a peek owner gets 1.5 with PeekABoom and 2
        /// without it. A strike owner holding OrbitalCannon skips the 0.8 branch and falls through
        /// to UltimateRules.ChargeScale.
        /// </summary>
        internal float ChargeGain { get { return
            IsArsenal ? (IsLauncher ? 1.25f : 1.2f) :
            IsGuard ? (IsFortress ? 1.2f : 1.25f) :
            IsVeil ? (IsTimeStop ? 0.75f : 1f) :
            IsPeek ? (IsPeekBoom ? 1.5f : 2f) :
            IsStrike && !IsOrbital ? 0.8f :
            UltimateRules.ChargeScale(IsRain, IsRainingDeath); } }
        internal bool IsSupernova
        { get { return Data != null && Data.currentCards.Exists(c => c != null && c.GetComponent<GroundZeroSupernova>() != null); } }
        /// <summary>
        /// Rain is checked before supernova, so RainRules.CastTime takes precedence over the
        /// 2-second supernova cast.
        /// </summary>
        internal float CastDuration
        { get { return IsRain ? RainRules.CastTime : IsSupernova ? 2f : UltimateRules.Windup; } }
        /// <summary>
        /// Supernova scales the radius by 1.3; a Radius of 10 would become 13.
        /// </summary>
        internal float BlastRadius
        { get { return UltimateRules.Radius * (IsSupernova ? 1.3f : 1f); } }
        internal bool HasUltimate
        { get { return UltimateEligibility.Owned(Data != null ? Data.player : null) != null; } }

        /// <summary>
        /// False during card picking, and outside battle unless a GM_Test object is active in the
        /// hierarchy. It also requires a live, playing, non-respawning player whose velocity
        /// component is simulated.
        /// </summary>
        internal bool AliveInBattle
        {
            get
            {
                if (Data == null || (CardChoice.instance != null && CardChoice.instance.IsPicking)) return false;
                if (!Plugin.Battle && !(GM_Test.instance != null && GM_Test.instance.gameObject.activeInHierarchy)) return false;
                return Data.isPlaying && !Data.dead && !Data.healthHandler.isRespawning && Data.playerVel != null && Simulated(Data.playerVel);
            }
        }
        /// <summary>
        /// Readiness of charge is not part of this; PollInput checks State.Ready separately.
        /// AliveInBattle is evaluated before Data.isStunned, so the short-circuit keeps Data
        /// non-null there. Near-zero time scale blocks activation.
        /// </summary>
        internal bool CanActivate
        {
            get
            {
                return HasUltimate && !Arsenal.Active && !Timed.Active && !WorldFreeze.Active && RainRemaining <= 0f && StrikeRemaining <= 0f && AliveInBattle &&
                    !GameManager.lockInput && !Data.isStunned && !Data.isSilenced && TimeHandler.timeScale > 0.001f;
            }
        }
        /// <summary>
        /// Adds the component when it is missing, so any non-null player always yields a
        /// controller, even from inside damage hooks.
        /// </summary>
        internal static UltimateController Get(Player player)
        {
            if (player == null) return null;
            UltimateController controller = player.GetComponent<UltimateController>();
            return controller != null ? controller : player.gameObject.AddComponent<UltimateController>();
        }
        /// <summary>
        /// Caches CharacterData for every other member, registers in All, and makes sure a
        /// DecayAura accompanies the controller.
        /// </summary>
        void Awake()
        {
            Data = GetComponent<CharacterData>();
            All.Add(this);
            if (GetComponent<DecayAura>() == null) gameObject.AddComponent<DecayAura>();
        }

        internal static readonly List<UltimateController> All = new List<UltimateController>();
        /// <summary>
        /// slowedSequence is otherwise only zeroed by ResetForMatch.
        /// </summary>
        internal void BeginCastMotion()
        {
            slowedSequence = State.CastSequence;
        }
        /// <summary>
        /// Damage packets tick first. Status is wiped on death or respawn. Timers and passive
        /// charge advance only while AliveInBattle, so they pause during card picks. The loop pays
        /// one charge per full 10 seconds and keeps the remainder: 9.5 plus a dt of 1.2 gives 10.7,
        /// awards 1 and leaves 0.7.
        /// </summary>
        internal void TickEffects(float dt)
        {
            UltimateDamage.Tick(this, dt);
            if (Data.dead || Data.healthHandler.isRespawning) DebuffRemaining = Overheal = OverhealRemaining = 0f;
            if (AliveInBattle)
            {
                DebuffRemaining = Mathf.Max(0f, DebuffRemaining - dt);
                OverhealRemaining = Mathf.Max(0f, OverhealRemaining - dt);
                if (OverhealRemaining <= 0f) Overheal = 0f;
                if (Plugin.Authority && HasUltimate)
                {
                    PassiveSeconds += dt;
                    while (PassiveSeconds >= 10f)
                    {
                        PassiveSeconds -= 10f;
                        Plugin.Award(Data.player, 1f);
                    }
                }
            }
            // While a ground-zero cast is live, every child animator, including inactive ones,
            // runs at 20% speed. The Count check records original speeds only once, so the
            // slowdown never compounds. When the condition ends, the stored speeds are restored,
            // skipping destroyed animators, and the map is cleared.
            bool stopped = IsGroundZero && State.Casting && AliveInBattle;
            if (stopped && animatorSpeeds.Count == 0) foreach (Animator animator in GetComponentsInChildren<Animator>(true)) { animatorSpeeds[animator]=animator.speed; animator.speed *= .2f; }
            if (!stopped && animatorSpeeds.Count > 0) { foreach (KeyValuePair<Animator,float> pair in animatorSpeeds) if (pair.Key != null) pair.Key.speed = pair.Value; animatorSpeeds.Clear(); }
        }
        /// <summary>
        /// The debuff keeps whichever duration is longer. Shield and shield time replace the
        /// current values rather than stacking, and negative inputs clamp to 0.
        /// </summary>
        internal void ApplyStatus(float debuff, float shield, float shieldTime)
        {
            DebuffRemaining = Mathf.Max(DebuffRemaining, debuff);
            Overheal = Mathf.Max(0f, shield); OverhealRemaining = Mathf.Max(0f, shieldTime);
        }


        /// <summary>
        /// Debounce uses unscaled time, so it still counts down when the game's time scale is
        /// altered. Non-owned or remotely controlled players drop targeting and read nothing. A
        /// null device means keyboard and mouse are used.
        /// </summary>
        internal void PollInput()
        {
            inputDebounce = Mathf.Max(0f, inputDebounce - Time.unscaledDeltaTime);
            if (Data.view == null || !Data.view.IsMine || Data.input.controlledElseWhere) { Targeting=false; return; }
            InputDevice device = Data.playerActions == null ? null : Data.playerActions.Device;
            // While Arsenal is active, each press is forwarded again with a 0.3-second debounce.
            // CanActivate is deliberately not consulted here, because it is false whenever
            // Arsenal.Active is true.
            if (Arsenal.Active)
            {
                bool held = device != null ? device.GetControl(InputControlType.Action4).WasPressed : Input.GetKeyDown(UltimateSettings.Key.Value);
                if (held && inputDebounce <= 0f && !GameManager.lockInput && !WorldFreeze.Frozen(Data)) { inputDebounce = 0.3f; Plugin.Request(this); }
                return;
            }
            // Targeting ends as soon as activation becomes impossible or charge is no longer
            // ready. With a mouse, the z value of minus the camera z projects the cursor onto the
            // z=0 plane. A stick at full tilt moves the point 45% of the screen width per second.
            // Either way the point is clamped to RainBarrage.ScreenBounds.
            if (Targeting)
            {
                if (!CanActivate || !State.Ready || !IsTargeted) { Targeting=false; return; }
                Rect b = RainBarrage.ScreenBounds();
                if (device == null) {
                    Camera cam = MainCam.instance != null ? MainCam.instance.cam : Camera.main;
                    if (cam != null) TargetPoint = cam.ScreenToWorldPoint(new Vector3(Input.mousePosition.x, Input.mousePosition.y, -cam.transform.position.z));
                } else TargetPoint += new Vector2(device.GetControl(InputControlType.RightStickX).Value, device.GetControl(InputControlType.RightStickY).Value) * b.width * 0.45f * Time.unscaledDeltaTime;
                TargetPoint = new Vector2(Mathf.Clamp(TargetPoint.x, b.xMin, b.xMax), Mathf.Clamp(TargetPoint.y, b.yMin, b.yMax));
                // A cancel sets a 0.2-second debounce so the same press cannot immediately reopen
                // targeting.
                if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1) || (device != null && device.GetControl(InputControlType.Action2).WasPressed)) { Targeting=false; inputDebounce=0.2f; return; }
                // Primary fire is suppressed for 0.2 seconds so the confirming click does not also
                // shoot. Targeting stays on if RequestTarget returns false.
                if (Input.GetMouseButtonDown(0) || (device != null && device.GetControl(InputControlType.Action1).WasPressed)) { SuppressPrimaryUntil=Time.unscaledTime+0.2f; Targeting=!Plugin.RequestTarget(this, TargetPoint); }
                return;
            }
            // Targeted ultimates open a cursor 8 units along the aim direction from the player.
            // All other ultimates request activation at once.
            if (inputDebounce > 0f || !CanActivate || !State.Ready) return;
            bool pressed = device != null ? device.GetControl(InputControlType.Action4).WasPressed : Input.GetKeyDown(UltimateSettings.Key.Value);
            if (!pressed) return;
            inputDebounce = 0.3f;
            if (IsTargeted) { Targeting=true; TargetPoint=(Vector2)Data.transform.position+(Vector2)Data.aimDirection.normalized*8f; StrikeTargetCursor.Create(this); StrikeAudio.Target(); }
            else Plugin.Request(this);
        }

        /// <summary>
        /// Clears every counter, timer and pending packet, and sets Dirty so the reset state is
        /// flagged for later handling.
        /// </summary>
        internal void ResetForMatch()
        {
            Arsenal.Clear(this); Arsenal.LastRevision = Arsenal.LastSequence = 0; Arsenal.AwaitingFireRelease = false;
            Timed.Clear(this); Timed.LastStarted = 0;
            State.Reset();
            LastRevision = Revision = LastStarted = LastExploded = LastRainEmitted = LastStrikeStarted = 0;
            slowedSequence = 0;
            StatusRevision = LastStatusRevision = 0; PassiveSeconds = DebuffRemaining = Overheal = OverhealRemaining = 0f; RainRemaining = StrikeRemaining = 0f; Targeting = false;
            LastDamageWasUltimate = false; DamagePackets.Clear();
            Dirty = true; HasWarning = false; DamageSnapshot = 0f;
        }
        /// <summary>
        /// Cancels any running arsenal, timed, nuke and rain effects before leaving All, so no
        /// effect keeps referring to a destroyed controller.
        /// </summary>
        void OnDestroy() { Arsenal.Clear(this); Timed.Clear(this); NukeWorldEffect.Cancel(this); RainCastEffect.Cancel(this); All.Remove(this); }

    }

    /// <summary>
    /// Moves the slow result halfway toward 1 while debuffed: 0.2 becomes 1 - 0.8 * 0.5 = 0.6, and
    /// 0 becomes 0.5.
    /// </summary>
    [HarmonyPatch(typeof(CharacterStatModifiers), "GetSlow")]
    static class DebuffSlow
    {
        static void Postfix(CharacterStatModifiers __instance, ref float __result)
        {
            UltimateController c = __instance.GetComponent<UltimateController>();
            if (c != null && c.DebuffRemaining > 0f && c.AliveInBattle) __result = 1f - (1f-__result)*0.5f;
        }
    }

    [HarmonyPatch(typeof(HealthHandler), "DoDamage")]
    static class UltimateDamageCharge
    {
        /// <summary>
        /// Health, max health and overheal are captured before damage. Max falls back to 100 when
        /// there is no CharacterData. Valid restricts charge to the authority and to a playing,
        /// live, non-respawning target.
        /// </summary>
        internal struct Snapshot { internal CharacterData Data; internal float Health, Max, Shield; internal bool Valid; }
        static void Prefix(HealthHandler __instance, out Snapshot __state)
        {
            CharacterData data = __instance.GetComponent<CharacterData>();
            __state = new Snapshot { Data = data, Health = data != null ? data.health : 0f, Max = data != null ? data.maxHealth : 100f,
                Shield = data != null ? UltimateController.Get(data.player).Overheal : 0f, Valid = Plugin.Authority && data != null && data.isPlaying && !data.dead && !__instance.isRespawning };
        }
        /// <summary>
        /// Actual damage is health lost plus overheal consumed, capped at the health and shield
        /// held beforehand. For example, 80 health and 20 shield dropping to 70 and 0 gives 30.
        /// Self-damage awards nothing. The attacker earns charge only from enemy non-ultimate hits.
        /// The victim earns charge from any enemy hit or sourceless damage, but not from teammates.
        /// </summary>
        static void Postfix(Snapshot __state, Player damagingPlayer, GameObject damagingWeapon)
        {
            if (!__state.Valid || __state.Data == null) return;
            Player target = __state.Data.player; UltimateController targetState = UltimateController.Get(target);
            float actualDamage = Mathf.Clamp(__state.Health - __state.Data.health + __state.Shield - targetState.Overheal, 0f, Mathf.Max(0f,__state.Health+__state.Shield));
            if (actualDamage <= 0f || target == null || damagingPlayer == target) return;
            bool fromEnemy = damagingPlayer != null && damagingPlayer.teamID != target.teamID;
            bool fromUltimate = UltimateDamage.IsUltimate(damagingWeapon);
            if (fromEnemy && !fromUltimate) Plugin.Award(damagingPlayer, UltimateRules.DamageCharge(actualDamage, __state.Max, false, damagingPlayer.data.stats.lifeSteal));
            if (fromEnemy || damagingPlayer == null) Plugin.Award(target, UltimateRules.DamageCharge(actualDamage, __state.Max, true, target.data.stats.lifeSteal));
            UltimateDamageOrigin origin = damagingWeapon != null ? damagingWeapon.GetComponent<UltimateDamageOrigin>() : null;
            // A supernova primary hit calls Deliver with actualDamage * 0.3 * 8, so 50 damage
            // passes 120 along with 8f.
            if (origin != null && origin.SupernovaPrimary && damagingPlayer != null && !__state.Data.dead) UltimateDamage.Deliver(__state.Data, damagingPlayer, actualDamage * .3f * 8f, 8f, true, false, false, false, false);
        }
    }
    /// <summary>
    /// The prefix records whether the victim was alive under authority. The postfix acts only if
    /// the player is now dead, so a death call on an already dead player awards nothing. The
    /// killer's final-blow charge is skipped for ultimate kills, self-kills and teammates.
    /// </summary>
    [HarmonyPatch(typeof(HealthHandler), "RPCA_Die")]
    static class UltimateFinalBlowCharge {
        static void Prefix(HealthHandler __instance, out bool __state) { CharacterData d=__instance.GetComponent<CharacterData>(); __state=Plugin.Authority && d!=null && d.isPlaying && !d.dead; }
        static void Postfix(HealthHandler __instance, bool __state) {
            if(!__state) return; CharacterData d=__instance.GetComponent<CharacterData>(); if(d==null || !d.dead) return;
            UltimateController dead=UltimateController.Get(d.player); dead.State.Cancel();
            NukeWorldEffect.Cancel(dead);
            Plugin.Award(d.player,UltimateRules.DeathCharge);
            if(!dead.LastDamageWasUltimate && d.lastSourceOfDamage!=null && d.lastSourceOfDamage!=d.player && d.lastSourceOfDamage.teamID!=d.player.teamID) Plugin.Award(d.lastSourceOfDamage,UltimateRules.FinalBlowCharge);
        }
    }

    /// <summary>
    /// Acts only on the transition into respawning: the victim's cast is cancelled and death charge
    /// is awarded.
    /// </summary>
    [HarmonyPatch(typeof(HealthHandler), "RPCA_Die_Phoenix")]
    static class UltimatePhoenixCharge {
        static void Prefix(HealthHandler __instance, out bool __state) { __state = Plugin.Authority && !__instance.isRespawning; }
        static void Postfix(HealthHandler __instance, bool __state) {
            if (!__state || !__instance.isRespawning) return;
            CharacterData d = __instance.GetComponent<CharacterData>();
            UltimateController victim = UltimateController.Get(d.player);
            victim.State.Cancel(); NukeWorldEffect.Cancel(victim);
            Plugin.Award(d.player, UltimateRules.DeathCharge);
        }
    }

    internal static class NukeCombat
    {
        /// <summary>
        /// Uses the first projectile's damage, or 55 when none is found, then scales by the gun's
        /// damage and bullet multipliers. For example, 55 * 1.5 * 1 = 82.5.
        /// </summary>
        internal static float BaseBulletDamage(CharacterData data)
        {
            Gun gun = data.weaponHandler.gun;
            float baseDamage = 55f;
            if (gun.projectiles != null && gun.projectiles.Length > 0 && gun.projectiles[0].objectToSpawn != null)
            {
                ProjectileHit projectile = gun.projectiles[0].objectToSpawn.GetComponent<ProjectileHit>();
                if (projectile != null) baseDamage = projectile.damage;
            }
            return baseDamage * gun.damage * gun.bulletDamageMultiplier;
        }
        internal static float MagazineDamage(CharacterData data)
        {
            GunAmmo ammo = data.weaponHandler.gun.GetComponentInChildren<GunAmmo>();
            // Assumes 3 rounds when the gun has no GunAmmo child.
            return UltimateRules.MagazineDamage(BaseBulletDamage(data), ammo != null ? ammo.maxAmmo : 3);
        }

        /// <summary>
        /// Runs only on the authority. The HashSet makes each Damagable take damage once even if
        /// several of its colliders overlap. Triggers, the owner and dead or non-playing players
        /// are skipped. Players are measured from their transform, other objects from the closest
        /// point on their bounds.
        /// </summary>
        internal static void Explode(CharacterData owner, Vector2 centre, float radius, float magazineDamage, bool supernova = false)
        {
            if (!Plugin.Authority) return;
            HashSet<int> damaged = new HashSet<int>();
            foreach (Collider2D collider in Physics2D.OverlapCircleAll(centre, radius))
            {
                if (collider == null || collider.isTrigger) continue;
                Damagable victim = collider.GetComponentInParent<Damagable>();
                if (victim == null || !damaged.Add(victim.GetInstanceID())) continue;
                CharacterData data = victim.GetComponent<CharacterData>();
                if (data == owner || (data != null && (data.dead || !data.isPlaying))) continue;
                Vector2 victimPosition = data != null ? data.transform.position : collider.bounds.ClosestPoint(centre);
                float distance = Vector2.Distance(victimPosition, centre);
                float damage = UltimateRules.BlastDamage(magazineDamage, distance, radius);
                if (damage <= 0f) continue;
                // Supernova blasts give each damaged player an 8-second debuff with no shield.
                if (supernova && data != null) Plugin.GiveStatus(UltimateController.Get(data.player), 8f, 0f, 0f);
                Vector2 direction = (victimPosition - centre).normalized;
                // A victim exactly at the centre would have a zero direction, so it is pushed
                // upward instead.
                if (direction == Vector2.zero) direction = Vector2.up;
                if (data != null) UltimateDamage.Deliver(data, owner.player, damage, 0f, false, supernova, false, false, false);
                else victim.CallTakeDamage(direction * damage, centre, UltimateDamage.Source(owner.player, false, false), owner.player, true);
                // Knockback shrinks with distance: 1600 at the centre, 350 at the edge, and 975 at
                // half the radius.
                if (data != null) data.healthHandler.CallTakeForce(direction * Mathf.Lerp(350f, 1600f, 1f - distance / radius), ForceMode2D.Impulse, true);
                else if (collider.attachedRigidbody != null) collider.attachedRigidbody.AddForce(direction * 500f, ForceMode2D.Impulse);
            }
        }
    }

    /// <summary>
    /// Marker placed on damage source objects. The damage postfix reads SupernovaPrimary from the
    /// weapon to trigger the follow-up hit.
    /// </summary>
    public sealed class UltimateDamageOrigin : MonoBehaviour
    {
        internal bool SupernovaPrimary;
        internal bool Reflection;
        internal int ProcSequence;
    }

    /// <summary>
    /// Repeating damage entry held in UltimateController.DamagePackets and handed with its
    /// controller to UltimateDamage.Tick.
    /// </summary>
    internal sealed class UltimateDamagePacket
    {
        internal Player Attacker;
        internal float Remaining, Interval, Next, TickDamage;
        internal int Ticks;
        internal bool Glow, Void, Reflection;
    }
}
