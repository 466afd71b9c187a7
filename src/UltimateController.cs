/*
 * Tracks one player's ultimate: which base ability and upgrades its cards grant, whether it may be
 * activated, the input that triggers or aims it, and the timers, passive charge and
 * damage-over-time it carries. Harmony patches on slow, damage and death hooks read these
 * controllers to scale slows and award charge through Plugin.Award, mostly only where
 * Plugin.Authority holds. NukeCombat turns the gun's magazine damage into area damage with falloff
 * and knockback. UltimateDamage sends each hit to other peers and applies it locally under one
 * serial id, so a repeated id is ignored; timed hits become packets that each victim's controller
 * ticks down in TickEffects.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using InControl;
using Photon.Pun;

namespace PeltaRio
{
    /// <summary>
    /// Owns this player's ultimate.
    /// </summary>
    public sealed class UltimateController : MonoBehaviour
    {
        /// <summary>
        /// Registry of live controllers: Awake adds each instance and OnDestroy removes it.
        /// </summary>
        internal static readonly List<UltimateController> All = new List<UltimateController>();
        internal readonly UltimateState State = new UltimateState();
        internal readonly TimedUltimateState Timed = new TimedUltimateState();
        internal readonly ArsenalState Arsenal = new ArsenalState();

        /// <summary>
        /// Every read rebuilds the cached loadout if the card list changed, so the Is* properties
        /// built on it always see the current cards.
        /// </summary>
        internal string BaseAbility
        {
            get
            {
                RefreshLoadout();
                return baseAbility;
            }
        }

        /// <summary>
        /// Two passes over the cards in order. The first takes the base of the first non-upgrade
        /// identity. The second keeps upgrade types that name that same base. Example: cards
        /// [upgrade U of base A, base A, base B] give base A and upgrades {U}; base B and upgrades
        /// of other bases are ignored. The second pass needs the first to have finished, because an
        /// upgrade can come before its base in the list.
        /// </summary>
        private void RefreshLoadout()
        {
            List<CardInfo> cards = Data != null ? Data.currentCards : null;
            // With no data or no card list, everything is cleared and seenCards is dropped, so the
            // next non-null list always triggers a rebuild.
            if (cards == null)
            {
                baseAbility = null;
                upgrades.Clear();
                seenCards = null;
                return;
            }
            int version = CardVersion(cards);
            // The cache key is the list instance plus its modification counter, so adding or
            // removing cards in the same list instance also triggers a rebuild.
            if (ReferenceEquals(cards, seenCards) && version == seenVersion) return;

            seenCards = cards;
            seenVersion = version;
            // Reset before rebuilding so stale results from the previous loadout never survive.
            baseAbility = null;
            upgrades.Clear();
            foreach (CardInfo card in cards)
            {
                UltimateEligibility.Identity identity = UltimateEligibility.Describe(card);
                // Only the first base ability counts; later base cards cannot replace it.
                if (identity != null && !identity.Upgrade && baseAbility == null) baseAbility = identity.Base;
            }

            foreach (CardInfo card in cards)
            {
                UltimateEligibility.Identity identity = UltimateEligibility.Describe(card);
                // Upgrades with a null UpgradeType are skipped even when their base matches.
                if (identity != null && identity.Upgrade && identity.Base == baseAbility && identity.UpgradeType != null)
                    upgrades.Add(identity.UpgradeType);
            }
        }

        /// <summary>
        /// Harmony field reference to List&lt;T&gt;'s private _version counter, which changes
        /// whenever the list is modified.
        /// </summary>
        private static readonly AccessTools.FieldRef<List<CardInfo>, int> CardVersion = AccessTools.FieldRefAccess<List<CardInfo>, int>("_version");
        /// <summary>
        /// Reads PlayerVelocity's private simulated flag; AliveInBattle requires it to be true.
        /// </summary>
        internal static readonly AccessTools.FieldRef<PlayerVelocity, bool> Simulated = AccessTools.FieldRefAccess<PlayerVelocity, bool>("simulated");
        private List<CardInfo> seenCards;
        /// <summary>
        /// The initial -1 has no effect on the first rebuild, because seenCards starts null and the
        /// reference test already fails.
        /// </summary>
        private int seenVersion = -1;
        private readonly HashSet<System.Type> upgrades = new HashSet<System.Type>();
        private string baseAbility;
        internal bool InOrbitalRay
        {
            // True while StrikeWorld.Exposes reports this player's data; DebuffSlow uses it to
            // deepen slows.
            get { return StrikeWorld.Exposes(Data); }
        }
        internal bool IsArsenal
        {
            get { return BaseAbility == "real-fucking-gun"; }
        }
        internal bool IsLauncher
        {
            get { RefreshLoadout(); return upgrades.Contains(typeof(KaboomBitch)); }
        }
        internal bool AbilityBusy
        {
            // True while any phase is still running: a cast, a timed or arsenal mode, or rain or
            // strike time remaining.
            get { return State.Casting || Timed.Active || Arsenal.Active || RainRemaining > 0 || StrikeRemaining > 0; }
        }
        internal bool IsGuard
        {
            get { return BaseAbility == "spiky-defense"; }
        }
        internal bool IsVeil
        {
            get { return BaseAbility == "invisibility"; }
        }
        internal bool IsFortress
        {
            get { RefreshLoadout(); return upgrades.Contains(typeof(DontMissNow)); }
        }
        internal bool IsTimeStop
        {
            get { RefreshLoadout(); return upgrades.Contains(typeof(StopRightThere)); }
        }
        internal bool IsTimed
        {
            get { return IsGuard || IsVeil; }
        }
        internal int TimedVariant
        {
            // Codes: 0 for neither ability, 1 for guard, 2 for guard with its upgrade, 3 for veil,
            // 4 for veil with its upgrade. Guard is tested first.
            get { return IsGuard ? (IsFortress ? 2 : 1) : (IsVeil ? (IsTimeStop ? 4 : 3) : 0); }
        }
        internal bool IsStrike
        {
            get { return BaseAbility == "heat-seeking-missiles"; }
        }
        internal bool IsPeek
        {
            get { return BaseAbility == "peek-a-boo"; }
        }
        internal bool IsPeekBoom
        {
            get { RefreshLoadout(); return upgrades.Contains(typeof(PeekABoom)); }
        }
        internal bool IsTargeted
        {
            get { return IsStrike || IsPeek; }
        }
        internal bool IsOrbital
        {
            get { RefreshLoadout(); return upgrades.Contains(typeof(OrbitalCannon)); }
        }
        internal bool IsGroundZero
        {
            get { return BaseAbility == "ground-zero-nuke"; }
        }
        internal bool IsRain
        {
            get { return BaseAbility == "raining-bullets"; }
        }
        internal bool IsRainingDeath
        {
            get { RefreshLoadout(); return upgrades.Contains(typeof(RainingDeath)); }
        }
        internal float ChargeGain
        {
            // The first matching branch wins, in this order: arsenal, guard, veil, peek, strike
            // without the orbital upgrade, then UltimateRules.ChargeScale. Upgrades can lower the
            // scale: guard goes from 1.25 to 1.2 and peek from 2 to 1.5. A strike that has the
            // orbital upgrade falls through to ChargeScale(false, false).
            get { return IsArsenal ? (IsLauncher ? 1.25f : 1.2f) : IsGuard ? (IsFortress ? 1.2f : 1.25f) : IsVeil ? (IsTimeStop ? 0.75f : 1f) : IsPeek ? (IsPeekBoom ? 1.5f : 2f) : IsStrike && !IsOrbital ? 0.8f : UltimateRules.ChargeScale(IsRain, IsRainingDeath); }
        }
        internal bool IsSupernova
        {
            get { RefreshLoadout(); return upgrades.Contains(typeof(GroundZeroSupernova)); }
        }
        internal float CastDuration
        {
            get
            {
                // Rain casts take 0.5 even when the supernova upgrade is also present. Otherwise
                // the cast takes 2 with supernova and 1 without.
                if (IsRain) return 0.5f;
                return IsSupernova ? 2f : 1f;
            }
        }

        internal float BlastRadius
        {
            // 18 normally, or 18 × 1.3 = 23.4 with the supernova upgrade.
            get { return 18f * (IsSupernova ? 1.3f : 1f); }
        }

        internal bool HasUltimate
        {
            get { return BaseAbility != null; }
        }

        internal bool AliveInBattle
        {
            get
            {
                // False during card picking. Outside Plugin.Battle it is true only while a GM_Test
                // instance is active in the hierarchy.
                if (Data == null || (CardChoice.instance != null && CardChoice.instance.IsPicking)) return false;
                if (!Plugin.Battle && (GM_Test.instance == null || !GM_Test.instance.gameObject.activeInHierarchy)) return false;
                // The player must also be playing, alive, not respawning, and have a simulated
                // velocity component.
                return Data.isPlaying && !Data.dead && !Data.healthHandler.isRespawning
                    && Data.playerVel != null && Simulated(Data.playerVel);
            }
        }

        internal bool CanActivate
        {
            get
            {
                // Refuses activation while any timed, arsenal, freeze, rain or strike phase is
                // running, while input is locked, while stunned or silenced, or when the time
                // scale is at or below 0.001.
                return HasUltimate && !Arsenal.Active && !Timed.Active && !WorldFreeze.Active && RainRemaining <= 0 && StrikeRemaining <= 0 && AliveInBattle
                    && !GameManager.lockInput && !Data.isStunned && !Data.isSilenced
                    && TimeHandler.timeScale > 0.001f;
            }
        }

        /// <summary>
        /// Returns null only for a null player. Otherwise the component is added on first use, and
        /// Awake runs during AddComponent, so the new instance is in All at once.
        /// </summary>
        internal static UltimateController Get(Player player)
        {
            if (player == null) return null;
            UltimateController c = player.GetComponent<UltimateController>();
            return c != null ? c : player.gameObject.AddComponent<UltimateController>();
        }

        private void Awake()
        {
            Data = GetComponent<CharacterData>();
            All.Add(this);
            // Adds a DecayAura only if none is present, so there is at most one per player.
            if (GetComponent<DecayAura>() == null) gameObject.AddComponent<DecayAura>();
        }

        internal void BeginCastMotion()
        {
            // Invalidates PersonalTime and records the cast sequence the motion change was started
            // for.
            PersonalTime.Invalidate();
            slowedSequence = State.CastSequence;
        }

        /// <summary>
        /// The order of steps matters. Damage packets tick first, status is zeroed on death or
        /// respawn, and timers only decay while alive in battle. Passive charge accrues only on the
        /// authority and only when an ultimate is held.
        /// </summary>
        internal void TickEffects(float dt)
        {
            UltimateDamage.Tick(this, dt);
            // The chained assignment zeroes the debuff, the shield amount and the shield timer
            // together.
            if (Data.dead || Data.healthHandler.isRespawning) DebuffRemaining = Overheal = OverhealRemaining = 0;
            if (AliveInBattle)
            {
                DebuffRemaining = Mathf.Max(0, DebuffRemaining - dt);
                OverhealRemaining = Mathf.Max(0, OverhealRemaining - dt);
                // The shield amount lapses once its timer runs out.
                if (OverhealRemaining <= 0) Overheal = 0;
                if (Plugin.Authority && HasUltimate)
                {
                    PassiveSeconds += dt;
                    // A while loop, so a long frame still pays out every whole 10 s. Example: 9.9
                    // s stored plus dt 0.3 gives 10.2, which awards 1 charge and keeps 0.2 s.
                    while (PassiveSeconds >= 10f)
                    {
                        PassiveSeconds -= 10f;
                        Plugin.Award(Data.player, 1f);
                    }
                }
            }

            // The nuke wind-up slows this player's animators while casting.
            bool windup = IsGroundZero && State.Casting && AliveInBattle;
            // Original speeds are captured only when the map is empty. This applies the 0.2 factor
            // once per wind-up instead of compounding it every frame, and includes inactive child
            // animators.
            if (windup && animatorSpeeds.Count == 0)
            {
                foreach (Animator animator in GetComponentsInChildren<Animator>(true)) { animatorSpeeds[animator] = animator.speed; animator.speed *= 0.2f; }
            }
            // Restores speeds as soon as the wind-up stops for any reason: the cast ends, the
            // player dies, or the base ability changes. Animators destroyed in the meantime are
            // skipped.
            if (!windup && animatorSpeeds.Count > 0)
            {
                foreach (KeyValuePair<Animator, float> animator in animatorSpeeds)
                    if (animator.Key != null) animator.Key.speed = animator.Value;
                animatorSpeeds.Clear();
            }
        }

        /// <summary>
        /// The debuff keeps the longer of the current and new duration. Example: 3 s left and a new
        /// 1 s leaves 3 s. Shield amount and time replace the old values rather than stack, and
        /// negatives are clamped to 0.
        /// </summary>
        internal void ApplyStatus(float debuff, float shield, float shieldTime)
        {
            DebuffRemaining = Mathf.Max(DebuffRemaining, debuff);
            Overheal = Mathf.Max(0, shield);
            OverhealRemaining = Mathf.Max(0, shieldTime);
        }

        /// <summary>
        /// Uses unscaled time throughout, so debounce and cursor motion keep working when the
        /// game's time scale is lowered. There are three modes: firing during arsenal, aiming while
        /// Targeting, and otherwise a press that activates the ultimate or enters aiming.
        /// </summary>
        internal void PollInput()
        {
            inputDebounce = Mathf.Max(0, inputDebounce - Time.unscaledDeltaTime);
            // Only the owning, locally controlled view reads input. Any other view has aiming
            // cancelled.
            if (Data.view == null || !Data.view.IsMine || Data.input.controlledElseWhere)
            {
                Targeting = false;
                return;
            }
            if (Arsenal.Active)
            {
                InputDevice arsenalDevice = Data.playerActions != null ? Data.playerActions.Device : null;
                // A connected device fires with Action3; without one, the keyboard key from
                // UltimateSettings is used. Each accepted shot starts a 0.3 s debounce.
                bool fire = arsenalDevice != null ? arsenalDevice.GetControl(InputControlType.Action3).WasPressed : Input.GetKeyDown(UltimateSettings.Key.Value);
                if (fire && inputDebounce <= 0 && !GameManager.lockInput && !WorldFreeze.Frozen(Data)) { inputDebounce = 0.3f; Plugin.Request(this); }
                return;
            }
            InputDevice device = Data.playerActions != null ? Data.playerActions.Device : null;
            if (Targeting)
            {
                // Aiming ends the moment activation is no longer allowed, the ultimate stops being
                // ready, or the ability is no longer a targeted one.
                if (!CanActivate || !State.Ready || !IsTargeted)
                {
                    Targeting = false;
                    return;
                }
                Rect bounds = RainBarrage.ScreenBounds();
                if (device == null)
                {
                    // The mouse is projected to world space at a depth equal to the camera's
                    // negated z, which lands it on the z = 0 plane.
                    Camera targetCamera = MainCam.instance != null ? MainCam.instance.cam : Camera.main;
                    if (targetCamera != null)
                        TargetPoint = targetCamera.ScreenToWorldPoint(
                            new Vector3(Input.mousePosition.x, Input.mousePosition.y, -targetCamera.transform.position.z));
                }
                else
                {
                    // A full stick deflection moves the cursor 0.45 screen-widths per unscaled
                    // second. Example: bounds 40 units wide give 18 units per second.
                    TargetPoint += new Vector2(device.GetControl(InputControlType.LeftStickX).Value,
                        device.GetControl(InputControlType.LeftStickY).Value) * bounds.width * 0.45f * Time.unscaledDeltaTime;
                }
                // The cursor is clamped to the bounds reported by RainBarrage.ScreenBounds for
                // mouse and stick alike.
                TargetPoint = new Vector2(Mathf.Clamp(TargetPoint.x, bounds.xMin, bounds.xMax), Mathf.Clamp(TargetPoint.y, bounds.yMin, bounds.yMax));
                // Cancel inputs are Escape, the right mouse button or Action2. The 0.2 s debounce
                // stops the same frame from immediately retriggering activation.
                if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1) || (device != null && device.GetControl(InputControlType.Action2).WasPressed))
                {
                    Targeting = false;
                    inputDebounce = 0.2f;
                }
                else if (Input.GetMouseButtonDown(0) || (device != null && device.GetControl(InputControlType.Action1).WasPressed))
                {
                    // Marks a 0.2 s window after the confirming click in SuppressPrimaryUntil.
                    // Aiming stays on when Plugin.RequestTarget returns false.
                    SuppressPrimaryUntil = Time.unscaledTime + 0.2f;
                    Targeting = !Plugin.RequestTarget(this, TargetPoint);
                }
                return;
            }
            if (inputDebounce > 0 || !CanActivate || !State.Ready) return;
            bool pressed = device != null ? device.GetControl(InputControlType.Action3).WasPressed : Input.GetKeyDown(UltimateSettings.Key.Value);
            if (!pressed) return;
            inputDebounce = 0.3f;
            if (IsTargeted)
            {
                Targeting = true;
                // The cursor starts 8 units from the player along the aim direction.
                TargetPoint = (Vector2)Data.transform.position + (Vector2)Data.aimDirection.normalized * 8f;
                StrikeTargetCursor.Create(this);
                StrikeAudio.Target();
            }
            else Plugin.Request(this);
        }

        /// <summary>
        /// Returns every counter, timer, queued packet and phase to its initial value and sets
        /// Dirty. UltimateDamage's received-id set is not touched here; it is reset separately by
        /// UltimateDamage.Clear.
        /// </summary>
        internal void ResetForMatch()
        {
            Arsenal.Clear(this);
            Arsenal.LastRevision = Arsenal.LastSequence = 0;
            Arsenal.AwaitingFireRelease = false;
            Timed.Clear(this);
            Timed.LastStarted = 0;
            State.Reset();
            LastRevision = Revision = LastStarted = LastExploded = LastRainEmitted = LastStrikeStarted = 0;
            slowedSequence = 0;
            StatusRevision = LastStatusRevision = 0;
            PassiveSeconds = DebuffRemaining = Overheal = OverhealRemaining = 0;
            RainRemaining = StrikeRemaining = 0;
            Targeting = false; LastDamageWasUltimate = false; DamagePackets.Clear();
            Dirty = true;
            HasWarning = false;
            DamageSnapshot = 0f;
        }

        /// <summary>
        /// Cancels effects that could outlive the player, then leaves the registry.
        /// </summary>
        private void OnDestroy()
        {
            Arsenal.Clear(this);
            Timed.Clear(this);
            NukeWorldEffect.Cancel(this);
            RainCastEffect.Cancel(this);
            All.Remove(this);
        }

        internal CharacterData Data;
        internal bool Dirty;
        internal bool HasWarning;
        internal float SyncClock;
        internal float DamageSnapshot;
        /// <summary>
        /// Filled by UltimateDamage.Receive, drained by UltimateDamage.Tick, and cleared on death,
        /// respawn or ResetForMatch.
        /// </summary>
        internal readonly List<UltimateDamagePacket> DamagePackets = new List<UltimateDamagePacket>();
        internal int Revision, LastRevision;
        internal int LastStarted, LastExploded;
        internal int LastRainEmitted;
        internal int LastStrikeStarted;
        internal float PassiveSeconds;
        internal float DebuffRemaining, Overheal, OverhealRemaining;
        internal bool LastDamageWasUltimate;
        /// <summary>
        /// Child objects created lazily by UltimateDamage.Source. Their UltimateDamageOrigin marks
        /// damage as coming from an ultimate.
        /// </summary>
        internal GameObject UltDamageSource, SuperDamageSource, ReflectedDamageSource;
        internal float DecayFlash;
        internal float RainRemaining, StrikeRemaining;
        internal float SuppressPrimaryUntil;
        internal float AimErrorUntil;
        internal bool Targeting;
        internal Vector2 TargetPoint;
        internal int StatusRevision, LastStatusRevision;
        /// <summary>
        /// Original animator speeds while the wind-up slow is applied; an empty map means no slow
        /// is in effect.
        /// </summary>
        private readonly Dictionary<Animator, float> animatorSpeeds = new Dictionary<Animator, float>();
        /// <summary>
        /// Counts down in unscaled seconds; presses are ignored until it reaches 0.
        /// </summary>
        private float inputDebounce;
        private int slowedSequence;
    }

    [HarmonyPatch(typeof(CharacterStatModifiers), "GetSlow")]
    internal static class DebuffSlow
    {
        /// <summary>
        /// Treats the result as a slow fraction and cuts the remaining speed: by half under a
        /// debuff and to 70% while InOrbitalRay holds. Example: 0 becomes 0.5 with a debuff, then 1
        /// − 0.5 × 0.7 = 0.65 with both.
        /// </summary>
        private static void Postfix(CharacterStatModifiers __instance, ref float __result)
        {
            UltimateController c = __instance.GetComponent<UltimateController>();
            if (c == null || !c.AliveInBattle) return;
            if (c.DebuffRemaining > 0) __result = 1f - (1f - __result) * 0.5f;
            if (c.InOrbitalRay) __result = 1f - (1f - __result) * 0.7f;
        }
    }

    /// <summary>
    /// Awards ultimate charge for damage taken and dealt, and converts supernova
    /// primary hits into a damage-over-time packet.
    /// </summary>
    [HarmonyPatch(typeof(HealthHandler), "DoDamage")]
    internal static class UltimateDamageCharge
    {
        /// <summary>Captures health and overheal before the damage is applied.</summary>
        private static void Prefix(HealthHandler __instance, out Snapshot __state)
        {
            // Records the pre-damage state. Max defaults to 100 when there is no data. The
            // snapshot counts only on the authority for a victim that is playing, alive and not
            // respawning.
            CharacterData data = __instance.GetComponent<CharacterData>();
            __state = new Snapshot
            {
                Data = data,
                Health = data != null ? data.health : 0,
                Max = data != null ? data.maxHealth : 100f,
                Shield = data != null ? UltimateController.Get(data.player).Overheal : 0,
                Valid = Plugin.Authority && data != null && data.isPlaying && !data.dead && !__instance.isRespawning,
            };
        }

        /// <summary>
        /// Harmony passes the Prefix snapshot in as __state, so the loss is measured across this
        /// single DoDamage call.
        /// </summary>
        private static void Postfix(Snapshot __state, Player damagingPlayer, GameObject damagingWeapon)
        {
            if (!__state.Valid || __state.Data == null) return;
            Player victim = __state.Data.player;
            // Damage counts against health and overheal combined.
            float currentOverheal = UltimateController.Get(victim).Overheal;
            // Loss is the drop in health plus the drop in overheal, clamped to what existed
            // before. Example: health 80 and shield 20 falling to 70 and 0 gives 10 + 20 = 30.
            float lost = Mathf.Clamp(__state.Health - __state.Data.health + __state.Shield - currentOverheal,
                0, Mathf.Max(0, __state.Health + __state.Shield));
            // Self-inflicted damage and zero loss award nothing.
            if (lost <= 0 || victim == null || damagingPlayer == victim) return;

            bool cross = damagingPlayer != null && damagingPlayer.teamID != victim.teamID;
            bool ultimateSource = UltimateDamage.IsUltimate(damagingWeapon);
            // Damage dealt by an ultimate earns the attacker no charge.
            if (cross && !ultimateSource)
            {
                // The attacker is charged only for cross-team hits not made by an ultimate source.
                Plugin.Award(damagingPlayer, UltimateRules.DamageCharge(lost, __state.Max, false,
                    damagingPlayer.data.stats.lifeSteal));
            }
            // The victim is charged for enemy damage, including damage from ultimates, and for
            // damage with no attacker, but not for damage from a teammate.
            if (cross || damagingPlayer == null)
            {
                Plugin.Award(victim, UltimateRules.DamageCharge(lost, __state.Max, true,
                    victim.data.stats.lifeSteal));
            }

            // Supernova's primary: 30% of the hit per second, over 8s.
            UltimateDamageOrigin origin = damagingWeapon != null ? damagingWeapon.GetComponent<UltimateDamageOrigin>() : null;
            // Supernova primary hits add glow damage-over-time totalling 2.4 times the loss.
            // Example: a loss of 10 queues 24 damage as 8 glow ticks of 3 over 8 s.
            if (origin != null && origin.SupernovaPrimary && damagingPlayer != null && !__state.Data.dead)
                UltimateDamage.Deliver(__state.Data, damagingPlayer, lost * 0.3f * 8f, 8f, true);
        }

        /// <summary>
        /// Carried from Prefix to Postfix through Harmony's __state parameter.
        /// </summary>
        internal struct Snapshot
        {
            internal CharacterData Data;
            internal float Health;
            internal float Max;
            internal float Shield;
            internal bool Valid;
        }
    }

    [HarmonyPatch(typeof(HealthHandler), "RPCA_Die")]
    internal static class UltimateFinalBlowCharge
    {
        /// <summary>
        /// Records whether the victim was alive beforehand, so only a real transition to dead is
        /// rewarded.
        /// </summary>
        private static void Prefix(HealthHandler __instance, out bool __state)
        {
            CharacterData data = __instance.GetComponent<CharacterData>();
            __state = Plugin.Authority && data != null && data.isPlaying && !data.dead;
        }

        private static void Postfix(HealthHandler __instance, bool __state)
        {
            if (!__state) return;
            CharacterData victim = __instance.GetComponent<CharacterData>();
            if (victim == null || !victim.dead) return;
            UltimateController ult = UltimateController.Get(victim.player);
            ult.State.Cancel();
            NukeWorldEffect.Cancel(ult);
            // The victim gets 10 charge. The last damage source gets 5, unless the last damage
            // came from an ultimate, was self-inflicted or came from a teammate.
            Plugin.Award(victim.player, 10f);
            if (!ult.LastDamageWasUltimate && victim.lastSourceOfDamage != null && victim.lastSourceOfDamage != victim.player
                && victim.lastSourceOfDamage.teamID != victim.player.teamID)
                Plugin.Award(victim.lastSourceOfDamage, 5f);
        }
    }

    [HarmonyPatch(typeof(HealthHandler), "RPCA_Die_Phoenix")]
    internal static class UltimatePhoenixCharge
    {
        /// <summary>
        /// Same pattern for a phoenix revive: only a change from not respawning to respawning
        /// counts. The victim gets 10 charge and no killer is rewarded.
        /// </summary>
        private static void Prefix(HealthHandler __instance, out bool __state)
        {
            __state = Plugin.Authority && !__instance.isRespawning;
        }

        private static void Postfix(HealthHandler __instance, bool __state)
        {
            if (!__state || !__instance.isRespawning) return;
            CharacterData victim = __instance.GetComponent<CharacterData>();
            UltimateController ult = UltimateController.Get(victim.player);
            ult.State.Cancel();
            NukeWorldEffect.Cancel(ult);
            Plugin.Award(victim.player, 10f);
        }
    }

    // ------------------------------------------------------------------ combat data

    internal static class NukeCombat
    {
        internal static float BaseBulletDamage(CharacterData data)
        {
            // Uses 55 when the first projectile has no ProjectileHit, then multiplies by the gun's
            // damage and bullet damage multiplier. Example: 55 × 1 × 1.5 = 82.5.
            Gun gun = data.weaponHandler.gun;
            float bullet = 55f;
            if (gun.projectiles != null && gun.projectiles.Length > 0 && gun.projectiles[0].objectToSpawn != null)
            {
                ProjectileHit projectileHit = gun.projectiles[0].objectToSpawn.GetComponent<ProjectileHit>();
                if (projectileHit != null) bullet = projectileHit.damage;
            }
            return bullet * gun.damage * gun.bulletDamageMultiplier;
        }

        internal static float MagazineDamage(CharacterData data)
        {
            GunAmmo ammo = data.weaponHandler.gun.GetComponentInChildren<GunAmmo>();
            // Falls back to 3 rounds when the gun has no GunAmmo.
            return UltimateRules.MagazineDamage(BaseBulletDamage(data), ammo != null ? ammo.maxAmmo : 3);
        }

        /// <summary>
        /// Area damage scaled by the owner's magazine damage, falling off with distance
        /// from the centre, with knockback on everything it hits.
        /// </summary>
        internal static void Explode(CharacterData owner, Vector2 centre, float radius, float magazineDamage, bool supernova = false)
        {
            // Runs only on the authority; other peers get the player damage through
            // UltimateDamage.Deliver's broadcast.
            if (!Plugin.Authority) return;
            HashSet<int> affected = new HashSet<int>();
            foreach (Collider2D collider in Physics2D.OverlapCircleAll(centre, radius))
            {
                if (collider == null || collider.isTrigger) continue;
                Damagable damagable = collider.GetComponentInParent<Damagable>();
                // A Damagable with several colliders is hit only once.
                if (damagable == null || !affected.Add(damagable.GetInstanceID())) continue;
                CharacterData victim = damagable.GetComponent<CharacterData>();
                // The owner and players that are dead or not playing are skipped.
                if (victim == owner || (victim != null && (victim.dead || !victim.isPlaying))) continue;
                // Players are measured from their transform; other objects from their collider's
                // nearest point to the centre.
                Vector2 target = victim != null
                    ? (Vector2)victim.transform.position : (Vector2)collider.bounds.ClosestPoint(centre);
                float distance = Vector2.Distance(target, centre);
                float multiplied = UltimateRules.BlastDamage(magazineDamage, distance, radius);
                if (multiplied <= 0) continue;
                // Supernova blasts also give each player hit an 8 s debuff through
                // Plugin.GiveStatus.
                if (supernova && victim != null) Plugin.GiveStatus(UltimateController.Get(victim.player), 8f, 0, 0);
                Vector2 direction = (target - centre).normalized;
                // A target exactly at the centre is pushed upward instead of getting a zero
                // direction.
                if (direction == Vector2.zero) direction = Vector2.up;
                // Players take damage through Deliver, which is networked and deduplicated; other
                // damagables take it directly with an ultimate source attached.
                if (victim != null) UltimateDamage.Deliver(victim, owner.player, multiplied, 0f, false, supernova);
                else damagable.CallTakeDamage(direction * multiplied, centre, UltimateDamage.Source(owner.player, false), owner.player, true);
                if (victim != null)
                {
                    // Knockback runs from 1600 at the centre to 350 at the radius. Example: half
                    // the radius gives 975. Mathf.Lerp clamps, so targets beyond the radius get
                    // 350.
                    victim.healthHandler.CallTakeForce(direction * Mathf.Lerp(350f, 1600f, 1f - distance / radius), ForceMode2D.Impulse, true);
                }
                else if (collider.attachedRigidbody != null)
                {
                    collider.attachedRigidbody.AddForce(direction * 500f, ForceMode2D.Impulse);
                }
            }
        }
    }

    /// <summary>
    /// Marker on damage-source objects; its presence is what IsUltimate tests.
    /// </summary>
    public sealed class UltimateDamageOrigin : MonoBehaviour
    {
        internal bool SupernovaPrimary;
        internal bool Reflection;
        internal int ProcSequence;
    }

    /// <summary>
    /// One queued damage-over-time: TickDamage is dealt each Interval until Ticks reaches 0.
    /// </summary>
    internal sealed class UltimateDamagePacket
    {
        internal Player Attacker;
        internal float Remaining, Interval, Next;
        internal float TickDamage;
        internal int Ticks;
        internal bool Glow, Void, Reflection;
    }

    internal static class UltimateDamage
    {
        /// <summary>
        /// Ids already applied on this peer. This stops the local call in Deliver and the broadcast
        /// copy from landing twice.
        /// </summary>
        private static readonly HashSet<int> Received = new HashSet<int>();
        private static int serial;
        internal static bool IsUltimate(GameObject weapon) { return weapon != null && weapon.GetComponent<UltimateDamageOrigin>() != null; }

        /// <summary>
        /// Up to three cached child objects per attacker. Reflection takes precedence over
        /// supernovaPrimary, and each object is created once and then reused.
        /// </summary>
        internal static GameObject Source(Player attacker, bool supernovaPrimary, bool reflection = false)
        {
            UltimateController controller = UltimateController.Get(attacker);
            if (reflection)
            {
                if (controller.ReflectedDamageSource == null)
                {
                    controller.ReflectedDamageSource = new GameObject("Ultimate thorns (no recursion / charge)");
                    controller.ReflectedDamageSource.transform.SetParent(attacker.transform, false);
                    controller.ReflectedDamageSource.AddComponent<UltimateDamageOrigin>().Reflection = true;
                }
                return controller.ReflectedDamageSource;
            }
            if (supernovaPrimary ? controller.SuperDamageSource == null : controller.UltDamageSource == null)
            {
                GameObject source = new GameObject(supernovaPrimary ? "Supernova primary damage" : "Ultimate damage (no charge)");
                source.transform.SetParent(attacker.transform, false);
                source.AddComponent<UltimateDamageOrigin>().SupernovaPrimary = supernovaPrimary;
                if (supernovaPrimary) controller.SuperDamageSource = source;
                else controller.UltDamageSource = source;
            }
            return supernovaPrimary ? controller.SuperDamageSource : controller.UltDamageSource;
        }

        internal static void Deliver(CharacterData victim, Player attacker, float amount, float duration = 0f,
            bool glow = false, bool supernovaPrimary = false, bool voidDamage = false, bool reflection = false, bool allowSelf = false)
        {
            // Rejects non-authority calls, null players, self-damage unless allowed, and
            // non-positive, NaN or infinite amounts.
            if (!Plugin.Authority || victim == null || attacker == null || (victim.player == attacker && !allowSelf) || amount <= 0 || float.IsNaN(amount) || float.IsInfinity(amount)) return;
            int id = ++serial;
            // Bit flags that Receive decodes: 1 glow, 2 supernova primary, 4 void, 8 reflection,
            // 16 allow self.
            int flags = (glow ? 1 : 0) | (supernovaPrimary ? 2 : 0) | (voidDamage ? 4 : 0) | (reflection ? 8 : 0) | (allowSelf ? 16 : 0);
            Plugin.BroadcastDamage(victim.player.playerID, attacker.playerID, amount, duration, flags, id);
            // Applied locally with age 0; the broadcast carries the same id.
            Receive(victim.player, attacker, amount, duration, flags, id, 0f);
        }

        internal static void Receive(Player victim, Player attacker, float amount, float duration, int flags, int id, float age)
        {
            if (victim == null || attacker == null || (victim == attacker && (flags & 16) == 0) || !Received.Add(id)) return;
            CharacterData data = victim.data;
            // Hits on dead, non-playing or respawning players are dropped, but their id stays
            // recorded.
            if (data.dead || !data.isPlaying || data.healthHandler.isRespawning) return;
            if (duration > 0)
            {
                bool immediateGlow = (flags & 1) != 0;
                // Blocking stops non-glow damage-over-time packets.
                if (!immediateGlow && data.block.IsBlocking()) return;
                // Glow packets always split into eight ticks; others tick every 0.25s.
                int ticks = immediateGlow ? 8 : Mathf.Max(1, Mathf.CeilToInt(duration / 0.25f));
                float interval = duration / ticks;
                // Age brings the first tick forward for delayed messages. The 0.001 floor makes a
                // very late packet tick on the next Tick.
                var packet = new UltimateDamagePacket { Attacker = attacker, Interval = interval, Next = Mathf.Max(0.001f, interval - age), Ticks = ticks,
                    TickDamage = amount / ticks, Remaining = duration, Glow = immediateGlow, Void = (flags & 4) != 0, Reflection = (flags & 8) != 0 };
                UltimateController c = UltimateController.Get(victim);
                c.DamagePackets.Add(packet);
                return;
            }
            // Instant supernova primary hits show in purple and use the supernova source object,
            // so that source can trigger the damage-over-time branch in UltimateDamageCharge.
            data.healthHandler.TakeDamage(Vector2.up * amount, data.transform.position,
                (flags & 2) != 0 ? new Color(0.75f, 0.2f, 1f) : Color.white, Source(attacker, (flags & 2) != 0, (flags & 8) != 0), attacker, true);
        }

        internal static void Tick(UltimateController c, float dt)
        {
            // Death or respawn drops every queued packet.
            if (c.Data.dead || c.Data.healthHandler.isRespawning)
            {
                c.DamagePackets.Clear();
                return;
            }
            // Packets freeze rather than tick while the player is not alive in battle.
            if (!c.AliveInBattle) return;
            // Iterates backward so RemoveAt does not skip the next packet.
            for (int i = c.DamagePackets.Count - 1; i >= 0; i--)
            {
                UltimateDamagePacket packet = c.DamagePackets[i];
                packet.Next -= dt;
                packet.Remaining -= dt;
                // A while loop lets a long frame deliver several ticks; it stops mid-packet if the
                // victim dies.
                while (packet.Next <= 0 && packet.Ticks > 0 && !c.Data.dead)
                {
                    packet.Next += packet.Interval;
                    packet.Ticks--;
                    if (packet.Attacker != null)
                    {
                        // Void packets against void-immune players still use up their ticks but
                        // deal nothing.
                        if (!packet.Void || !RainDotProfile.VoidImmune(c.Data))
                            c.Data.healthHandler.DoDamage(Vector2.up * packet.TickDamage,
                                c.Data.transform.position, new Color(0.75f, 0.25f, 1f),
                                Source(packet.Attacker, false, packet.Reflection), packet.Attacker, true, true, true);
                    }
                }
                if (packet.Ticks <= 0) c.DamagePackets.RemoveAt(i);
            }
            // While any glow packet remains, the skin blinks purple every 0.14 s.
            if (c.DamagePackets.Exists(p => p.Glow))
            {
                c.DecayFlash -= dt;
                if (c.DecayFlash <= 0f)
                {
                    c.DecayFlash = 0.14f;
                    PlayerSkinHandler skin = c.Data.GetComponentInChildren<PlayerSkinHandler>();
                    if (skin != null) skin.BlinkColor(new Color(0.7f, 0.2f, 1f));
                }
            }
        }

        /// <summary>
        /// Forgets every received id and restarts serial numbering from 0.
        /// </summary>
        internal static void Clear() { Received.Clear(); serial = 0; }
    }
}
