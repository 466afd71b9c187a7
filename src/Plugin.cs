/*
 * Runs a networked ultimate-ability system: it registers the cards and game-mode hooks at startup,
 * drives every player's UltimateController each frame, and carries all shared state over one
 * Photon event. The master client is the authority, as is any client that is offline or outside a
 * room. The authority checks activation, targeting and damage requests, advances charge and casts,
 * starts effects, and broadcasts each change as a numbered kind. Other clients forward requests to
 * the master and replay what it sends, subtracting each message's age. Every payload carries a
 * protocol string, a kind and an Epoch. A newer epoch from the master wipes all local effect
 * state, and the match hooks, master changes and teardown clear the same shared registries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using BepInEx;
using HarmonyLib;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;

namespace PeltaRio
{
    [BepInDependency("com.willis.rounds.unbound")]
    [BepInPlugin(Id, DisplayName, Version)]
    [BepInProcess("Rounds.exe")]
    public sealed class Plugin : BaseUnityPlugin, IOnEventCallback
    {
        public const string Id = "modder.peltario";
        public const string DisplayName = "Vantor's Ultimate Abilities";
        public const string Version = "0.8.1";
        /// <summary>
        /// Assigned in Awake and cleared in OnDestroy only while it still points here; most static
        /// broadcast helpers use ?. on it, so calls made after teardown send nothing.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// True from the BattleStart hook until any of the pick, point, round or game end hooks;
        /// non-authority clients drop incoming arsenal shots and rifle impacts while it is false,
        /// unless the GM_Test object is active.
        /// </summary>
        internal static bool Battle = true;
        /// <summary>
        /// Match generation counter that every payload carries. The authority raises it on a new
        /// match and on a master change; receivers drop lower epochs and adopt a higher one after
        /// resetting all effect state.
        /// </summary>
        internal static int Epoch = 1;
        /// <summary>
        /// The single Photon event code; OnEvent ignores every other code.
        /// </summary>
        private const byte EventCode = 173;
        /// <summary>
        /// First element of every payload; packets whose first element is a different string are
        /// ignored, so clients on another protocol string never interpret each other's messages.
        /// </summary>
        private const string Protocol = "vantor.ultimates.v10";
        /// <summary>
        /// Per-frame copy of UltimateController.All that Update iterates, so the loop does not
        /// depend on All staying unchanged while controllers run; slots past the current count are
        /// nulled.
        /// </summary>
        private UltimateController[] frameControllers = new UltimateController[4];
        /// <summary>
        /// Keys of (sender actor shifted into the high 32 bits | request serial) for kinds 17 and
        /// 19, so a repeated damage request is applied at most once; cleared on a new match or
        /// epoch.
        /// </summary>
        private static readonly HashSet<long> AcceptedRequests = new HashSet<long>();
        /// <summary>
        /// Keys of (player ID high | shot id low) so each broadcast arsenal shot spawns once on a
        /// receiving client.
        /// </summary>
        private static readonly HashSet<long> ReceivedArsenalShots = new HashSet<long>();
        /// <summary>
        /// Shared, ever-increasing serial for outgoing rocket and proc damage requests; the master
        /// uses it with the sender actor to reject repeats.
        /// </summary>
        private static int requestSerial;
        /// <summary>
        /// Remembers each registered hook so OnDestroy can remove exactly those delegates; a
        /// repeated key keeps only the last delegate.
        /// </summary>
        private readonly Dictionary<string, Func<IGameModeHandler, System.Collections.IEnumerator>> hooks = new Dictionary<string, Func<IGameModeHandler, System.Collections.IEnumerator>>();
        /// <summary>
        /// Seconds until the authority's next full resend of settings and per-player state; setting
        /// it to zero forces a resend on the next frame.
        /// </summary>
        private float heartbeat;
        /// <summary>
        /// Actor number of the master seen last frame, or 0 outside a room; a difference triggers
        /// the master-change handling in Update.
        /// </summary>
        private int masterActor;
        private Harmony harmony;

        /// <summary>
        /// Effective time scale is the freeze's running scale while WorldFreeze is active,
        /// otherwise TimeHandler.timeScale. Above 0.001 it returns the unscaled frame time, so
        /// timers run at real speed under slow motion; at or below it returns 0, so charge and cast
        /// timers stop while time is stopped.
        /// </summary>
        internal static float ActiveDelta => (WorldFreeze.Active ? WorldFreeze.RunningScale : TimeHandler.timeScale) > 0.001f ? Time.unscaledDeltaTime : 0f;
        /// <summary>
        /// Offline, outside a room, or as master this client decides outcomes; otherwise it only
        /// requests and replays.
        /// </summary>
        internal static bool Authority => !PhotonNetwork.InRoom || PhotonNetwork.OfflineMode || PhotonNetwork.IsMasterClient;

        private void Awake()
        {
            Instance = this;
            UltimateSettings.Bind(Config);
            // Applies every Harmony patch in this assembly under the plugin Id; the instance is
            // kept so OnDestroy can remove exactly these patches.
            harmony = Harmony.CreateAndPatchAll(Assembly.GetExecutingAssembly(), Id);
            // Registers for Photon events, which arrive in OnEvent.
            PhotonNetwork.AddCallbackTarget(this);
        }

        private void Start()
        {
            // Settings were bound in Awake; the menu, audio, cards and HUD are set up here, after
            // all plugins have loaded.
            UltimateSettings.RegisterMenu();
            RainAudio.Prepare();
            StrikeAudio.Prepare();
            RecordedAudio.Prepare();
            ArsenalAudio.Prepare();
            // Only the first card gets a logging callback; every card, with or without one, is
            // registered with UltimateEligibility through BuildCard.
            BuildCard<GroundZeroNuke>(card => Logger.LogInfo("Registered Ground Zero: Nuke (one ultimate per player)."));
            BuildCard<GroundZeroSupernova>();
            BuildCard<RainingBullets>();
            BuildCard<RainingDeath>();
            BuildCard<HeatSeekingMissiles>();
            BuildCard<OrbitalCannon>();
            BuildCard<PeekABoo>();
            BuildCard<PeekABoom>();
            BuildCard<SpikyDefense>();
            BuildCard<DontMissNow>();
            BuildCard<Invisibility>();
            BuildCard<StopRightThere>();
            BuildCard<RealFuckingGun>();
            BuildCard<KaboomBitch>();
            Hook("GameStart", NewMatch);
            Hook("BattleStart", BeginBattle);
            // Pick, point, round and game end all share EndBattle, so any of them stops the battle
            // and tears down running abilities.
            foreach (string key in new[] { "PickStart", "PointEnd", "RoundEnd", "GameEnd" }) Hook(key, EndBattle);
            UltimateHud.Create();
            Logger.LogInfo("Vantor's Ultimate Abilities 0.8.1 loaded: Ground Zero and Raining Bullets, with matching upgrades.");
        }

        /// <summary>
        /// Wraps the card build so each built card is registered with UltimateEligibility before
        /// the optional callback runs.
        /// </summary>
        private static void BuildCard<T>(Action<CardInfo> done = null) where T : CustomCard
        {
            CustomCard.BuildCard<T>(card => { UltimateEligibility.Register(card); done?.Invoke(card); });
        }

        private void Hook(string key, Func<IGameModeHandler, System.Collections.IEnumerator> fn)
        {
            // Stored before being added so OnDestroy can remove the same delegate instance.
            hooks[key] = fn;
            GameModeManager.AddHook(key, fn);
        }

        private System.Collections.IEnumerator NewMatch(IGameModeHandler unused)
        {
            // Battle stays false until the BattleStart hook fires.
            Battle = false;
            WorldFreeze.ClearAll();
            AcceptedRequests.Clear(); ReceivedArsenalShots.Clear(); ArsenalProjectiles.ClearAll();
            // Iterates a copy of All so the loop does not depend on the collection staying
            // unchanged while ResetForMatch runs.
            foreach (UltimateController player in UltimateController.All.ToArray()) if (player != null) player.ResetForMatch();
            NukeWorldEffect.ClearAll(); RainBarrage.ClearAll(); RainCastEffect.ClearAll(); StrikeWorld.ClearAll(); UltimateDamage.Clear();
            // Only the authority raises Epoch, then sends kind 0 with no values; receivers see the
            // higher epoch, reset everything, and stop processing at the kind 0 check.
            if (Authority) { Epoch++; Send(0); }
            yield break;
        }

        private System.Collections.IEnumerator BeginBattle(IGameModeHandler unused)
        {
            Battle = true;
            yield break;
        }

        private System.Collections.IEnumerator EndBattle(IGameModeHandler unused)
        {
            // Ends arsenal and timed abilities for every player; the authority then broadcasts the
            // cleared timed and arsenal state so remote clients end theirs too.
            Battle = false;
            WorldFreeze.ClearAll();
            ArsenalProjectiles.ClearAll();
            foreach (UltimateController player in UltimateController.All.ToArray())
            {
                if (player == null) continue;
                player.Arsenal.Clear(player);
                player.Timed.Clear(player);
                if (Authority) { SendTimed(player); BroadcastArsenalState(player); }
            }
            RainBarrage.ClearAll();
            StrikeWorld.ClearAll();
            // A second pass, after rain and strike effects are cleared, cancels any windup still
            // running; Cancel does nothing for players who are not casting.
            if (Authority)
                foreach (UltimateController player in UltimateController.All.ToArray()) if (player != null) Cancel(player);
            yield break;
        }

        private void Update()
        {
            // Runs once per frame in a fixed order: key rebinding, controller snapshot,
            // master-change check, freeze tick, the per-player loop, then the heartbeat.
            UltimateSettings.PollRebind();
            int count = UltimateController.All.Count;
            // Grows to at least double the size. Example: 4 slots and 5 controllers become Max(5,
            // 8) = 8 slots.
            if (frameControllers.Length < count) Array.Resize(ref frameControllers, Math.Max(count, frameControllers.Length * 2));
            UltimateController.All.CopyTo(frameControllers);
            // Clears slots beyond the current count so controllers removed since the last frame
            // are not ticked again.
            for (int i = count; i < frameControllers.Length; i++) frameControllers[i] = null;
            if (PlayerManager.instance != null)
                foreach (Player player in PlayerManager.instance.players) if (player != null) UltimateController.Get(player);

            int currentMaster = PhotonNetwork.InRoom && PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : 0;
            // Also fires on the first frame in a room, because masterActor starts at 0.
            if (currentMaster != masterActor)
            {
                masterActor = currentMaster;
                if (Authority)
                {
                    // A client that has just become authority starts a new epoch, cancels all
                    // windups and zeroes heartbeat. The full resend then carries the new epoch, so
                    // the others adopt it and reset.
                    Epoch++;
                    foreach (UltimateController player in frameControllers) if (player != null) Cancel(player);
                    heartbeat = 0f;
                }
            }

            float delta = Mathf.Max(0f, ActiveDelta);
            // Advances the freeze once per frame, before any controller reads WorldFreeze.Active.
            WorldFreeze.Tick();
            foreach (UltimateController c in frameControllers)
            {
                if (c == null || c.Data == null) continue;
                // Per-player order: input, then arsenal poll and tick, then timed tick, then
                // effects, then cast logic.
                c.PollInput();
                c.Arsenal.Poll(c, delta);
                // Reads the flag before the tick so an arsenal that ends during this tick is
                // broadcast exactly once, and only by the authority.
                bool wasArsenal = c.Arsenal.Active;
                c.Arsenal.Tick(c, delta);
                if (wasArsenal && !c.Arsenal.Active && Authority) BroadcastArsenalState(c);
                bool wasTimed = c.Timed.Active;
                c.Timed.Tick(c, delta);
                if (wasTimed && !c.Timed.Active && Authority) SendTimed(c);
                // Effects get zero time while the world is frozen.
                c.TickEffects(WorldFreeze.Active ? 0f : delta);
                // Non-authority clients only advance the windup for display and never detonate;
                // detonation arrives as kind 3 or 9.
                if (!Authority)
                {
                    if (c.State.Casting && !WorldFreeze.Active) c.State.Tick(delta);
                    continue;
                }
                // The authority clears leftover charge or a windup for a player who no longer
                // holds an ultimate, and syncs the cleared state.
                if (!c.HasUltimate)
                {
                    if (c.State.Charge > 0f || c.State.Casting) { Cancel(c); c.State.Reset(); Sync(c); }
                    continue;
                }
                if (c.State.Casting)
                {
                    // A caster who is no longer alive in battle has the cast cancelled. Otherwise
                    // the windup pauses during a freeze, and Detonate runs when the tick reports
                    // completion.
                    if (!c.AliveInBattle) Cancel(c);
                    else if (!WorldFreeze.Active && c.State.Tick(delta)) Detonate(c);
                }
                RefillUnlimited(c);
                // Sync resets SyncClock to 0.1, so a dirty player is sent at most about ten times
                // per second and changes within that window are combined.
                c.SyncClock -= Time.unscaledDeltaTime;
                if (c.Dirty && c.SyncClock <= 0f) Sync(c);
            }
            // Once per second the authority resends the settings as kind 5, then state, timed and
            // arsenal data for every holder, so late or lossy clients converge.
            if (Authority && (heartbeat -= Time.unscaledDeltaTime) <= 0f)
            {
                heartbeat = 1f;
                Send(5, UltimateSettings.Multiplier.Value, UltimateSettings.UseMultiplier.Value, UltimateSettings.Unlimited.Value);
                foreach (UltimateController c in frameControllers) if (c != null && c.HasUltimate) { Sync(c); if (c.Timed.Active) SendTimed(c); if (c.Arsenal.Active) BroadcastArsenalState(c); }
            }
        }

        internal static void Request(UltimateController c)
        {
            // The local authority activates directly, using actor 0 when there is no LocalPlayer.
            // Otherwise kind 1 goes only to the master, which checks that the sending actor owns
            // the player.
            if (Authority) Instance.TryActivate(c, PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0);
            else if (PhotonNetwork.MasterClient != null) Instance.SendTo(new RaiseEventOptions { TargetActors = new[] { PhotonNetwork.MasterClient.ActorNumber } }, 1, c.Data.player.playerID);
        }

        private void TryActivate(UltimateController c, int sender)
        {
            // Guards in order: authority, ownership, arsenal toggle, readiness. Then it picks by
            // type, with arsenal, timed, rain and nuke each taking their own path.
            if (!Authority || c == null) return;
            // In an online room the requesting actor must own the player's view; offline or
            // outside a room any sender is accepted.
            if (!PhotonNetwork.OfflineMode && PhotonNetwork.InRoom && c.Data.view.OwnerActorNr != sender) return;
            // A second activation while the arsenal runs ends it early, unless the caster is
            // frozen. It refills charge when unlimited mode is on, and both the state and the
            // charge are broadcast.
            if (c.Arsenal.Active)
            {
                if (WorldFreeze.Frozen(c.Data)) return;
                c.Arsenal.Clear(c); BroadcastArsenalState(c); RefillUnlimited(c); Sync(c); return;
            }
            // Targeted ultimates go through TryTarget instead.
            if (c.IsTargeted || !c.CanActivate || !c.State.Ready) return;
            if (c.IsArsenal)
            {
                // Arsenal and timed abilities begin with no windup; Begin returning false aborts
                // without any broadcast.
                if (!c.State.Begin(0f)) return;
                c.Arsenal.Start(c, c.IsLauncher); BroadcastArsenalState(c); Sync(c);
                return;
            }
            if (c.IsTimed)
            {
                if (!c.State.Begin(0f)) return;
                int variant = c.TimedVariant;
                // Duration by variant: variants up to 2 last 8 s, variant 3 lasts 5 s, and any
                // other lasts 7 s.
                c.Timed.Start(c, variant, variant <= 2 ? 8f : variant == 3 ? 5f : 7f, c.State.CastSequence);
                SendTimed(c); Sync(c);
                return;
            }
            // Rain and nuke wind up for CastDuration; the Update loop calls Detonate when the
            // windup finishes.
            if (!c.State.Begin(c.CastDuration)) return;
            if (c.IsRain)
            {
                // Only the cast visuals start now; the barrage itself starts in Detonate, and kind
                // 11 lets receivers show the same visuals offset by the message age.
                RainCastEffect.Show(c, 0f);
                Send(11, c.Data.player.playerID, c.State.CastSequence, PhotonNetwork.ServerTimestamp); Sync(c);
                return;
            }
            // Magazine damage is captured at cast start, and Detonate scales this snapshot, so
            // weapon changes during the windup do not affect the blast.
            c.DamageSnapshot = NukeCombat.MagazineDamage(c.Data);
            c.BeginCastMotion();
            c.Dirty = true;
            NukeWorldEffect.Warning(c);
            NukeAudio.Warning(c.IsSupernova);
            // Kind 2 carries the server timestamp so receivers start the warning already advanced
            // by the delivery delay.
            Send(2, c.Data.player.playerID, c.State.CastSequence, PhotonNetwork.ServerTimestamp);
            Sync(c);
        }

        internal static bool RequestTarget(UltimateController c, Vector2 point)
        {
            // A true return from a remote client only means the request was sent; a rejection
            // comes back later as kind 16.
            if (Authority) return Instance.TryTarget(c, point, PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0);
            if (PhotonNetwork.MasterClient == null) return false;
            Instance.SendTo(new RaiseEventOptions { TargetActors = new[] { PhotonNetwork.MasterClient.ActorNumber } }, 12, c.Data.player.playerID, point.x, point.y);
            return true;
        }

        private bool TryTarget(UltimateController c, Vector2 point, int sender)
        {
            // Rejects NaN or infinite coordinates before they reach clamping or effect setup.
            if (!Authority || c == null || !c.IsTargeted || !c.CanActivate || !c.State.Ready ||
                float.IsNaN(point.x) || float.IsInfinity(point.x) || float.IsNaN(point.y) || float.IsInfinity(point.y)) return false;
            if (!PhotonNetwork.OfflineMode && PhotonNetwork.InRoom && c.Data.view.OwnerActorNr != sender) return false;
            Rect bounds = RainBarrage.ScreenBounds();
            // Clamps the aim point into the rain screen bounds. Example: bounds x from -20 to 20
            // and an aim x of 35 give 20.
            point = new Vector2(Mathf.Clamp(point.x, bounds.xMin, bounds.xMax), Mathf.Clamp(point.y, bounds.yMin, bounds.yMax));
            if (c.IsPeek)
            {
                // A Peek target needs a destination the check accepts. On failure the aim error
                // shows for 2 s and kind 16 with reason 2 tells others to reopen targeting.
                if (!PeekCombat.SafeDestination(c.Data, bounds, point, out Vector2 destination))
                {
                    c.AimErrorUntil = Time.unscaledTime + 2f;
                    Send(16, c.Data.player.playerID, 2);
                    return false;
                }
                if (!c.State.Begin(0f)) return false;
                c.Targeting = false;
                Vector2 from = c.Data.transform.position;
                float peekDamage = NukeCombat.MagazineDamage(c.Data);
                // Broadcasts origin, destination, the boom flag and magazine damage before
                // applying the move locally, so all clients replay the same jump.
                Send(18, c.Data.player.playerID, (int)c.State.CastSequence, from.x, from.y, destination.x, destination.y, c.IsPeekBoom, peekDamage);
                PeekCombat.Receive(c, from, destination, c.IsPeekBoom);
                if (c.IsPeekBoom) PeekCombat.Boom(c, destination, peekDamage);
                Sync(c);
                return true;
            }
            // Only non-orbital strikes need an entry path; it is tested with the player's
            // collision mask, or a fixed fallback mask when no PlayerCollision exists. A miss
            // raises aim error reason 1.
            if (!c.IsOrbital)
            {
                PlayerCollision collision = ((Component)c.Data).GetComponent<PlayerCollision>();
                if (!StrikeNavigation.Entry(bounds, point, collision != null ? collision.mask.value : -5, out _, out _))
                { c.AimErrorUntil = Time.unscaledTime + 2f; Send(16, c.Data.player.playerID, 1); return false; }
            }
            if (!c.State.Begin(0f)) return false;
            c.Targeting = false;
            float damage = NukeCombat.MagazineDamage(c.Data);
            // The local effect computes rocket health and the entry point and direction, which
            // kind 13 sends so receivers build an identical strike.
            StrikeWorld effect = StrikeWorld.Start(c, bounds, point, damage, c.IsOrbital, 0f);
            Send(13, c.Data.player.playerID, (int)c.State.CastSequence, c.IsOrbital, bounds.xMin, bounds.xMax, bounds.yMin, bounds.yMax,
                point.x, point.y, damage, effect.MaxRocketHealth, effect.EntryPoint.x, effect.EntryPoint.y, effect.EntryDirection.x,
                effect.EntryDirection.y, PhotonNetwork.ServerTimestamp);
            Sync(c);
            return true;
        }
        private void Detonate(UltimateController c)
        {
            // Rain and nuke ultimates end here; the other kinds never wind up.
            if (c.IsRain)
            {
                Rect bounds = RainBarrage.ScreenBounds();
                // Deterministic seed shared with receivers through kind 9. Example: Epoch 2,
                // sequence 3 and player 1 give 2*197 + 3*7919 + 1*31 = 24182.
                int seed = Epoch * 197 + (int)c.State.CastSequence * 7919 + c.Data.player.playerID * 31;
                float damage = UltimateRules.RainDamage(NukeCombat.MagazineDamage(c.Data), c.IsRainingDeath);
                // Damage and the DoT scale are read at detonation, not at cast start as the nuke's
                // damage is.
                float dotScale = RainDotProfile.Read(c.Data.weaponHandler.gun, c.Data.player);
                RainBarrage.StartRain(c, bounds, seed, damage, dotScale, 0f);
                Send(9, c.Data.player.playerID, (int)c.State.CastSequence, bounds.xMin, bounds.xMax, bounds.yMin, bounds.yMax,
                    seed, damage, dotScale, c.IsRainingDeath, PhotonNetwork.ServerTimestamp);
                Sync(c);
                return;
            }
            Vector2 origin = c.Data.transform.position;
            // Example: player 0, sequence 1 and Epoch 1 give 0 + 7919 + 17 = 7936, sent in kind 3
            // so every client draws the same explosion.
            int effectSeed = c.Data.player.playerID * 31991 + (int)c.State.CastSequence * 7919 + Epoch * 17;
            NukeWorldEffect.Explode(c, origin, c.BlastRadius, effectSeed, 0f);
            Send(3, c.Data.player.playerID, (int)c.State.CastSequence, origin.x, origin.y, c.BlastRadius, effectSeed, PhotonNetwork.ServerTimestamp);
            // A Supernova caster gets a shield equal to max health for 8 s, and its blast deals
            // 1.5 times the snapshot damage.
            if (c.IsSupernova) GiveStatus(c, 0f, c.Data.maxHealth, 8f);
            NukeCombat.Explode(c.Data, origin, c.BlastRadius, c.DamageSnapshot * (c.IsSupernova ? 1.5f : 1f), c.IsSupernova);
            Sync(c);
        }

        internal static void Award(Player player, float amount)
        {
            // Charge is only granted by the authority; remote clients learn of it through Sync.
            if (!Authority || player == null) return;
            UltimateController c = UltimateController.Get(player);
            // The gain is scaled by the global multiplier and the player's ChargeGain; the player
            // is marked dirty only when Add reports a change.
            if (c.HasUltimate && c.State.Add(amount, UltimateSettings.EffectiveMultiplier * c.ChargeGain)) c.Dirty = true;
        }
        internal static void RefillUnlimited(UltimateController c)
        {
            // Tops charge up to 100 whenever unlimited mode is on and no ability is busy; the
            // Update loop calls it every frame for the authority.
            if (!Authority || !UltimateSettings.UnlimitedEnabled || !c.HasUltimate || c.AbilityBusy || c.State.Charge >= 100f) return;
            c.State.Add(100f, 1f); c.Dirty = true;
        }
        private static void Cancel(UltimateController c)
        {
            // A no-op when nothing is winding up, so callers may cancel every player
            // unconditionally.
            if (!c.State.Casting) return;
            c.State.Cancel(); c.Dirty = true;
            NukeWorldEffect.Cancel(c); RainCastEffect.Cancel(c);
            // Kind 4 makes receivers cancel any cast whose sequence is at or before this one.
            if (Authority) { Instance.Send(4, c.Data.player.playerID, (int)c.State.CastSequence); Instance.Sync(c); }
        }
        private void Sync(UltimateController c)
        {
            // Taking the larger of our revision and the last one received means a new master's
            // revisions still exceed what clients have accepted. Example: Revision 3 and
            // LastRevision 7 give 8.
            c.Revision = Math.Max(c.Revision, c.LastRevision) + 1;
            c.Dirty = false; c.SyncClock = 0.1f;
            Send(6, c.Data.player.playerID, c.Revision, c.State.Charge, c.State.WindupRemaining, (int)c.State.CastSequence, PhotonNetwork.ServerTimestamp);
        }
        /// <summary>
        /// Forces the next frame's heartbeat so changed settings reach clients at once.
        /// </summary>
        internal static void SettingsChanged() { if (Instance != null && Authority) Instance.heartbeat = 0f; }
        internal static void GiveStatus(UltimateController c, float debuff, float shield, float shieldTime)
        {
            // A debuff sent without a shield time keeps the current overheal and its remaining
            // time, so applying a debuff does not wipe an existing shield.
            if (debuff > 0f && shieldTime <= 0f) { shield = c.Overheal; shieldTime = c.OverhealRemaining; }
            c.ApplyStatus(debuff, shield, shieldTime);
            // Applied locally on any client, but only the authority broadcasts; StatusRevision
            // rises each time so receivers drop older status messages.
            if (Authority) Instance.Send(7, c.Data.player.playerID, ++c.StatusRevision, debuff, shield, shieldTime, PhotonNetwork.ServerTimestamp);
        }
        internal static void BroadcastDamage(int victim, int attacker, float amount, float duration, int flags, int serial)
        {
            // The victim fills the player slot and the attacker the sequence slot; the kind 8
            // branch of OnEvent reads them back that way.
            if (Instance != null) Instance.Send(8, victim, attacker, amount, duration, flags, serial, PhotonNetwork.ServerTimestamp);
        }
        internal static void BroadcastRainContact(RainBarrage rain, int index, RainBarrage.Shot shot, Vector2 point, int phase, int number)
        {
            if (Instance != null) Instance.Send(10, rain.Owner.Data.player.playerID, rain.Sequence, index, point.x, point.y,
                shot.Velocity.x, shot.Velocity.y, shot.Drill, phase, number, PhotonNetwork.ServerTimestamp);
        }
        /// <summary>
        /// Kind 14 is always sent unreliable; each snapshot carries an increasing revision.
        /// </summary>
        internal static void BroadcastStrikeSnapshot(StrikeWorld effect) => Instance?.Send(14, effect.Owner.Data.player.playerID,
            (int)effect.Sequence, ++effect.Revision, effect.Elapsed, effect.Snapshot(), PhotonNetwork.ServerTimestamp);
        internal static void BroadcastStrikeBlast(StrikeWorld effect, int index, Vector2 point, int seed, bool intercepted = false) => Instance?.Send(15,
            effect.Owner.Data.player.playerID, (int)effect.Sequence, index, point.x, point.y, seed, intercepted, PhotonNetwork.ServerTimestamp);
        internal static void RequestRocketDamage(StrikeWorld effect, int index, float amount, Player shooter)
        {
            // The authority damages the rocket directly. Other clients forward only hits from a
            // shooter whose view they own, tagged with a fresh request serial.
            if (Authority) { effect.DamageRocket(index, amount); return; }
            if (shooter == null || !shooter.data.view.IsMine || PhotonNetwork.MasterClient == null) return;
            Instance.SendTo(new RaiseEventOptions { TargetActors = new[] { PhotonNetwork.MasterClient.ActorNumber } },
                17, effect.Owner.Data.player.playerID, (int)effect.Sequence, index, amount, shooter.playerID, ++requestSerial);
        }
        /// <summary>
        /// Receivers subtract the message age from Remaining; a Remaining of zero or less clears
        /// the ability on their side.
        /// </summary>
        private void SendTimed(UltimateController c) => Send(20, c.Data.player.playerID, c.State.CastSequence, c.Timed.Variant, c.Timed.Remaining, PhotonNetwork.ServerTimestamp);
        internal static void RequestFrozenBlock(Player player)
        {
            // While frozen, the authority buffers the block for this player, and remote clients
            // send kind 21 to the master.
            if (Authority) WorldFreeze.Buffer(player.playerID);
            else if (PhotonNetwork.MasterClient != null) Instance.SendTo(new RaiseEventOptions { TargetActors = new[] { PhotonNetwork.MasterClient.ActorNumber } }, 21, player.playerID);
        }
        internal static void BroadcastFrozenBlocks(UltimateController owner, int[] players) => Instance?.Send(22, owner.Data.player.playerID, (int)owner.State.CastSequence, players);

        internal static void RequestArsenalInput(UltimateController c, bool held, Vector2 aim)
        {
            // The authority applies the input and broadcasts the resulting aim as kind 27 with a
            // rising AimRevision. Remote clients send raw input as kind 23 with a rising
            // InputSerial that the master checks.
            if (Authority) { c.Arsenal.SetInput(held, aim); Instance.Send(27, c.Data.player.playerID, (int)c.Arsenal.Sequence, c.Arsenal.Aim.x, c.Arsenal.Aim.y, ++c.Arsenal.AimRevision); return; }
            if (PhotonNetwork.MasterClient != null)
                Instance.SendTo(new RaiseEventOptions { TargetActors = new[] { PhotonNetwork.MasterClient.ActorNumber } }, 23,
                    c.Data.player.playerID, (int)c.Arsenal.Sequence, held, aim.x, aim.y, ++c.Arsenal.InputSerial);
        }
        /// <summary>
        /// State code: 0 inactive, 1 active, 2 active in rocket mode.
        /// </summary>
        internal static void BroadcastArsenalState(UltimateController c) => Instance?.Send(24, c.Data.player.playerID, (int)c.Arsenal.Sequence,
            c.Arsenal.Active ? (c.Arsenal.Rocket ? 2 : 1) : 0, c.Arsenal.Ammo, ++c.Arsenal.Revision);
        internal static void BroadcastArsenalShot(UltimateController c, int shot, Vector2 from, Vector2 aim, float speed, float budget, float hp) => Instance?.Send(25,
            c.Data.player.playerID, (int)c.Arsenal.Sequence, shot, c.Arsenal.Rocket, from.x, from.y, aim.x, aim.y,
            speed, budget, hp, PhotonNetwork.ServerTimestamp);
        /// <summary>
        /// The contact revision rises per call so receivers can order updates for the same shot.
        /// </summary>
        internal static void BroadcastArsenalContact(ArsenalProjectiles.Shot s) => Instance?.Send(26, s.Source.Data.player.playerID, s.Id, ++s.Revision,
            s.Position.x, s.Position.y, s.Direction.x, s.Direction.y, s.Owner.playerID, s.Alive, s.Budget);
        internal static void BroadcastRifleSurface(ArsenalProjectiles.Shot s, int serial, Vector2 p, Vector2 direction, bool exit) => Instance?.Send(28,
            s.Source.Data.player.playerID, s.Id, serial, p.x, p.y, direction.x, direction.y, exit, PhotonNetwork.ServerTimestamp);
        internal static void RequestProcDamage(CharacterData victim, Player attacker, float amount, int sequence)
        {
            // Proc damage is delivered at once by the authority; otherwise the attacker's owner
            // sends kind 19, which the master checks against the Peek cast sequence.
            if (Authority) { UltimateDamage.Deliver(victim, attacker, amount); return; }
            if (attacker == null || !attacker.data.view.IsMine || PhotonNetwork.MasterClient == null) return;
            Instance.SendTo(new RaiseEventOptions { TargetActors = new[] { PhotonNetwork.MasterClient.ActorNumber } },
                19, victim.player.playerID, attacker.playerID, amount, sequence, ++requestSerial);
        }
        private void Send(int kind, params object[] values)
        {
            // Nothing is sent offline or outside a room. Others excludes this client, so every
            // caller applies its own effect locally.
            if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode) return;
            SendTo(new RaiseEventOptions { Receivers = ReceiverGroup.Others }, kind, values);
        }
        private void SendTo(RaiseEventOptions options, int kind, params object[] values)
        {
            // Layout: Protocol, kind, Epoch, then the values. Example: Send(4, 2, 5) gives
            // [Protocol, 4, Epoch, 2, 5], so d[3] holds the player ID in per-player messages.
            object[] data = new object[values.Length + 3];
            data[0] = Protocol; data[1] = kind; data[2] = Epoch;
            Array.Copy(values, 0, data, 3, values.Length);
            // Unreliable delivery is used only for kinds Transient accepts; all others are
            // reliable.
            bool transient = Transient(kind, values);
            PhotonNetwork.RaiseEvent(EventCode, data, options, transient ? SendOptions.SendUnreliable : SendOptions.SendReliable);
        }

        /// <summary>
        /// Snapshots and aim broadcasts are always unreliable. Arsenal input is unreliable except
        /// on an input edge, so press and release changes are delivered reliably.
        /// </summary>
        internal static bool Transient(int kind, object[] values) =>
            kind == 14 || kind == 27 || (kind == 23 && values.Length != 0 && !InputEdge(values));

        private static bool InputEdge(object[] values)
        {
            // values[0] is the player ID the caller passed first.
            Player player = PlayerManager.instance != null ? PlayerManager.instance.players.Find(p => p != null && p.playerID == Convert.ToInt32(values[0])) : null;
            UltimateController controller = player != null ? ((Component)player).GetComponent<UltimateController>() : null;
            // A missing player or controller counts as an edge, so those packets go reliably.
            return controller == null || controller.Arsenal.InputEdge;
        }

        public void OnEvent(ExitGames.Client.Photon.EventData e)
        {
            // Drops packets with another event code, a non-array payload, fewer than three items
            // or a foreign protocol string before any parsing.
            if (e.Code != EventCode || !(e.CustomData is object[] d) || d.Length < 3 || !(d[0] is string name) || name != Protocol) return;
            // Any conversion or cast failure inside is logged by exception type and drops only
            // this packet.
            try
            {
                int kind = Convert.ToInt32(d[1]);
                int epoch = Convert.ToInt32(d[2]);
                // Kinds 23, 21, 1, 12, 17 and 19 are requests for the master; non-authority
                // clients ignore them, and all of them need the current epoch and an exact length.
                if (kind == 23)
                {
                    if (Authority && epoch == Epoch && d.Length == 9)
                    {
                        UltimateController controller = Find(Convert.ToInt32(d[3]));
                        int inputSerial = Convert.ToInt32(d[8]);
                        // Accepts input only from the controller's owner, for the active arsenal's
                        // sequence, and with a serial above the last accepted one, so reordered or
                        // repeated input is ignored.
                        if (controller != null && controller.Data.view.OwnerActorNr == e.Sender && controller.Arsenal.Active &&
                            controller.Arsenal.Sequence == Convert.ToInt32(d[4]) && inputSerial > controller.Arsenal.LastInputSerial)
                        {
                            controller.Arsenal.LastInputSerial = inputSerial;
                            // Re-entering RequestArsenalInput as authority applies the input and
                            // rebroadcasts the aim as kind 27.
                            RequestArsenalInput(controller, Convert.ToBoolean(d[5]), new Vector2(Convert.ToSingle(d[6]), Convert.ToSingle(d[7])));
                        }
                    }
                    return;
                }
                if (kind == 21)
                {
                    if (Authority && WorldFreeze.Active && epoch == Epoch && d.Length == 4)
                    {
                        UltimateController freezeSource = Find(Convert.ToInt32(d[3]));
                        // The freeze owner cannot buffer a block for itself.
                        if (freezeSource != null && freezeSource.Data.view.OwnerActorNr == e.Sender && freezeSource != WorldFreeze.Owner)
                            WorldFreeze.Buffer(freezeSource.Data.player.playerID);
                    }
                    return;
                }
                if (kind == 1)
                { if (Authority && epoch == Epoch && d.Length == 4) TryActivate(Find(Convert.ToInt32(d[3])), e.Sender); return; }
                if (kind == 12)
                { if (Authority && epoch == Epoch && d.Length == 6) TryTarget(Find(Convert.ToInt32(d[3])), new Vector2(Convert.ToSingle(d[4]), Convert.ToSingle(d[5])), e.Sender); return; }
                if (kind == 17 && Authority && epoch == Epoch && d.Length == 9)
                {
                    UltimateController victim = Find(Convert.ToInt32(d[3]));
                    UltimateController shooter = Find(Convert.ToInt32(d[7]));
                    // d[3] is the strike owner, d[4] its sequence, d[5] the rocket index and d[7]
                    // the shooter, who must belong to the sending actor.
                    if (victim == null || shooter == null || shooter.Data.view.OwnerActorNr != e.Sender) return;
                    float rocketDamage = Convert.ToSingle(d[6]);
                    if (!ValidAmount(rocketDamage)) return;
                    // Example: sender 3 and serial 10 give (3 << 32) | 10. The uint cast stops a
                    // negative serial from sign-extending into the sender bits.
                    long requestKey = ((long)e.Sender << 32) | (uint)Convert.ToInt32(d[8]);
                    if (!AcceptedRequests.Add(requestKey)) return;
                    StrikeWorld effect = StrikeWorld.Find(victim, Convert.ToInt32(d[4]));
                    if (effect != null) effect.DamageRocket(Convert.ToInt32(d[5]), rocketDamage);
                    return;
                }
                if (kind == 19 && Authority && epoch == Epoch && d.Length == 8)
                {
                    UltimateController target = Find(Convert.ToInt32(d[3]));
                    UltimateController peek = Find(Convert.ToInt32(d[4]));
                    int castSequence = Convert.ToInt32(d[6]);
                    // The proc must come from a Peek player owned by the sender and match its
                    // current cast sequence.
                    if (target == null || peek == null || peek.Data.view.OwnerActorNr != e.Sender || !peek.IsPeek || castSequence != peek.State.CastSequence) return;
                    float procDamage = Convert.ToSingle(d[5]);
                    if (!ValidAmount(procDamage)) return;
                    long requestKey = ((long)e.Sender << 32) | (uint)Convert.ToInt32(d[7]);
                    if (!AcceptedRequests.Add(requestKey)) return;
                    UltimateDamage.Deliver(target.Data, peek.Data.player, procDamage);
                    return;
                }
                // All remaining kinds are broadcasts, accepted only from the current master and
                // only while this client is not the authority.
                if (PhotonNetwork.MasterClient == null || e.Sender != PhotonNetwork.MasterClient.ActorNumber || Authority) return;
                if (epoch < Epoch) return;
                // A higher epoch wipes freeze, shots, requests, per-player state and every effect
                // registry before the message itself is applied.
                if (epoch > Epoch)
                {
                    WorldFreeze.ClearAll();
                    Epoch = epoch; ReceivedArsenalShots.Clear(); ArsenalProjectiles.ClearAll(); AcceptedRequests.Clear();
                    foreach (UltimateController reset in UltimateController.All.ToArray()) if (reset != null) reset.ResetForMatch();
                    NukeWorldEffect.ClearAll(); RainBarrage.ClearAll(); RainCastEffect.ClearAll(); StrikeWorld.ClearAll(); UltimateDamage.Clear();
                }
                if (kind == 0) return;
                if (kind == 5 && d.Length == 6) { UltimateSettings.Receive(Convert.ToSingle(d[3]), Convert.ToBoolean(d[4]), Convert.ToBoolean(d[5])); return; }
                // Every kind below carries a player ID at d[3] and a sequence or revision at d[4].
                if (d.Length < 5) return;
                UltimateController c = Find(Convert.ToInt32(d[3]));
                if (c == null) return;
                // Later branches follow the same pattern. Kind 16 reopens targeting for the owner,
                // 14 and 15 update the strike found by sequence, and 8 reads the attacker from the
                // sequence slot. Kind 11 shows rain windup as 0.5 s minus age. Kinds 10, 2 and 3
                // replay contacts, cast warnings and explosions, and 4 cancels when its sequence
                // is at least the current one.
                int sequence = Convert.ToInt32(d[4]);
                // Arguments are reordered into revision d[7], state code d[5] and ammo d[6].
                if (kind == 24 && d.Length == 8) { c.Arsenal.Receive(c, sequence, Convert.ToInt32(d[7]), Convert.ToInt32(d[5]), Convert.ToInt32(d[6])); return; }
                // Aim broadcasts are applied only to players this client does not own.
                if (kind == 27 && d.Length == 8 && c.Arsenal.Sequence == sequence && !c.Data.view.IsMine)
                {
                    int aimRevision = Convert.ToInt32(d[7]);
                    if (aimRevision > c.Arsenal.LastAimRevision) { c.Arsenal.LastAimRevision = aimRevision; c.Arsenal.Aim = new Vector2(Convert.ToSingle(d[5]), Convert.ToSingle(d[6])).normalized; }
                    return;
                }
                if (kind == 25 && d.Length == 15)
                {
                    // Shots are ignored during card picking, and outside a battle unless the
                    // GM_Test object is active.
                    if ((CardChoice.instance != null && CardChoice.instance.IsPicking) || (!Battle && (GM_Test.instance == null || !GM_Test.instance.gameObject.activeInHierarchy))) return;
                    int shot = Convert.ToInt32(d[5]);
                    long shotKey = ((long)c.Data.player.playerID << 32) | (uint)shot;
                    if (!ReceivedArsenalShots.Add(shotKey)) return;
                    Vector2 from = new Vector2(Convert.ToSingle(d[7]), Convert.ToSingle(d[8])), aim = new Vector2(Convert.ToSingle(d[9]), Convert.ToSingle(d[10]));
                    float age = Age(Convert.ToInt32(d[14]));
                    // Rocket shots start a launcher strike using hp from d[13]. Bullets spawn with
                    // speed d[11] and budget d[12], each advanced by the message age.
                    if (Convert.ToBoolean(d[6])) { StrikeWorld.StartLauncher(c, from, aim, shot, Convert.ToSingle(d[13]), age); ArsenalPresentation.Flash(c, true, shot); }
                    else { ArsenalProjectiles.Spawn(c, shot, from, aim, Convert.ToSingle(d[11]), Convert.ToSingle(d[12]), age); }
                    return;
                }
                if (kind == 26 && d.Length == 13)
                { ArsenalProjectiles.ReceiveContact(c, sequence, Convert.ToInt32(d[5]), new Vector2(Convert.ToSingle(d[6]), Convert.ToSingle(d[7])), new Vector2(Convert.ToSingle(d[8]), Convert.ToSingle(d[9])), Convert.ToInt32(d[10]), Convert.ToBoolean(d[11]), Convert.ToSingle(d[12])); return; }
                if (kind == 28 && d.Length == 12)
                {
                    if ((CardChoice.instance != null && CardChoice.instance.IsPicking) || (!Battle && (GM_Test.instance == null || !GM_Test.instance.gameObject.activeInHierarchy))) return;
                    Vector2 s = new Vector2(Convert.ToSingle(d[6]), Convert.ToSingle(d[7])), direction = new Vector2(Convert.ToSingle(d[8]), Convert.ToSingle(d[9]));
                    // The impact is applied only when both the point and the direction are finite.
                    if (!float.IsNaN(s.x) && !float.IsNaN(s.y) && !float.IsInfinity(s.x) && !float.IsInfinity(s.y) && !float.IsNaN(direction.x) && !float.IsNaN(direction.y) && !float.IsInfinity(direction.x) && !float.IsInfinity(direction.y))
                        ArsenalProjectiles.ReceiveImpact(c, sequence, Convert.ToInt32(d[5]), s, direction.normalized, Convert.ToBoolean(d[10]), Age(Convert.ToInt32(d[11])));
                    return;
                }
                // Only the current freeze owner's matching cast may set resume blocks; a payload
                // that is not an int array is passed as null.
                if (kind == 22 && d.Length == 6 && WorldFreeze.Owner == c && sequence == c.State.CastSequence) { WorldFreeze.SetResumeBlocks(d[5] as int[]); return; }
                if (kind == 20 && d.Length == 8 && sequence >= c.Timed.LastStarted)
                {
                    // Example: Remaining 7 s sent 0.3 s ago gives 6.7 s.
                    int variant = Convert.ToInt32(d[5]); float remaining = Mathf.Max(0, Convert.ToSingle(d[6]) - Age(Convert.ToInt32(d[7])));
                    // Variant 4 never expires here from age alone; it is held at 0.001 s so the
                    // clearing below does not fire.
                    if (variant == 4) remaining = Mathf.Max(.001f, remaining);
                    // Variant 0 or an expired timer clears the ability. A matching active one only
                    // corrects Remaining, and anything else restarts it locally with the received
                    // sequence.
                    if (variant == 0 || remaining <= 0) { c.Timed.Clear(c); c.Timed.LastStarted = sequence; }
                    else if (c.Timed.Active && c.Timed.LastStarted == sequence && c.Timed.Variant == variant) c.Timed.Remaining = remaining;
                    else { c.State.Receive(0, 0, sequence); c.Timed.Start(c, variant, remaining, sequence); }
                }
                else if (kind == 16 && d.Length == 5)
                { c.AimErrorUntil = Time.unscaledTime + 2f; if (c.Data.view.IsMine && c.IsTargeted && c.State.Ready) { c.Targeting = true; StrikeTargetCursor.Create(c); } }
                else if (kind == 18 && d.Length == 11 && sequence > c.LastStrikeStarted)
                {
                    // Only a sequence above LastStrikeStarted is applied, so a repeated kind 18 or
                    // 13 does nothing.
                    c.LastStrikeStarted = sequence; c.Targeting = false; c.State.Receive(0f, 0, sequence);
                    PeekCombat.Receive(c, new Vector2(Convert.ToSingle(d[5]), Convert.ToSingle(d[6])), new Vector2(Convert.ToSingle(d[7]), Convert.ToSingle(d[8])), Convert.ToBoolean(d[9]));
                }
                else if (kind == 13 && d.Length == 19 && sequence > c.LastStrikeStarted)
                {
                    c.LastStrikeStarted = sequence; c.Targeting = false; c.State.Receive(0f, 0, sequence);
                    // The message sends xMin, xMax, yMin, yMax, while MinMaxRect takes xMin, yMin,
                    // xMax, yMax, hence indices 6, 8, 7, 9.
                    Rect bounds = Rect.MinMaxRect(Convert.ToSingle(d[6]), Convert.ToSingle(d[8]), Convert.ToSingle(d[7]), Convert.ToSingle(d[9]));
                    StrikeWorld.Start(c, bounds, new Vector2(Convert.ToSingle(d[10]), Convert.ToSingle(d[11])), Convert.ToSingle(d[12]), Convert.ToBoolean(d[5]), Age(Convert.ToInt32(d[18])),
                        Convert.ToSingle(d[13]), new Vector2(Convert.ToSingle(d[14]), Convert.ToSingle(d[15])), new Vector2(Convert.ToSingle(d[16]), Convert.ToSingle(d[17])), false);
                }
                else if (kind == 14 && d.Length == 9) { StrikeWorld effect = StrikeWorld.Find(c, sequence); if (effect != null) effect.ReceiveSnapshot(Convert.ToInt32(d[5]), Convert.ToSingle(d[6]), d[7] as float[], Age(Convert.ToInt32(d[8]))); return; }
                else if (kind == 15 && d.Length == 11) { StrikeWorld effect = StrikeWorld.Find(c, sequence); if (effect != null) effect.ReceiveBlast(Convert.ToInt32(d[5]), new Vector2(Convert.ToSingle(d[6]), Convert.ToSingle(d[7])), Convert.ToInt32(d[8]), Age(Convert.ToInt32(d[10])), Convert.ToBoolean(d[9])); return; }
                else if (kind == 8 && d.Length == 10)
                { UltimateController attacker = Find(sequence); if (attacker != null) UltimateDamage.Receive(c.Data.player, attacker.Data.player, Convert.ToSingle(d[5]), Convert.ToSingle(d[6]), Convert.ToInt32(d[7]), Convert.ToInt32(d[8]), Age(Convert.ToInt32(d[9]))); return; }
                else if (kind == 11 && d.Length == 6 && sequence > c.LastStarted) { c.LastStarted = sequence; float a = Age(Convert.ToInt32(d[5])); c.State.Receive(0f, Mathf.Max(0, 0.5f - a), sequence); RainCastEffect.Show(c, a); }
                else if (kind == 9 && d.Length == 14 && sequence > c.LastRainEmitted)
                {
                    // Charge is kept while the windup is zeroed.
                    c.LastRainEmitted = sequence; c.State.Receive(c.State.Charge, 0f, sequence);
                    // Same reordering of bounds as for kind 13.
                    Rect bounds = Rect.MinMaxRect(Convert.ToSingle(d[5]), Convert.ToSingle(d[7]), Convert.ToSingle(d[6]), Convert.ToSingle(d[8]));
                    RainBarrage.StartRain(c, bounds, Convert.ToInt32(d[9]), Convert.ToSingle(d[10]), Convert.ToSingle(d[11]), Age(Convert.ToInt32(d[13])), Convert.ToBoolean(d[12]));
                }
                else if (kind == 10 && d.Length == 14)
                { RainBarrage.ReceiveContact(c, sequence, Convert.ToInt32(d[5]), new Vector2(Convert.ToSingle(d[6]), Convert.ToSingle(d[7])), new Vector2(Convert.ToSingle(d[8]), Convert.ToSingle(d[9])), Convert.ToSingle(d[10]), Convert.ToInt32(d[11]), Convert.ToInt32(d[12]), Age(Convert.ToInt32(d[13]))); return; }
                else if (kind == 7 && d.Length == 9)
                {
                    // Drops status updates that are not newer than the last one applied.
                    if (sequence <= c.LastStatusRevision) return;
                    c.LastStatusRevision = sequence; float age = Age(Convert.ToInt32(d[8]));
                    // The debuff and shield durations are shortened by the message age; the shield
                    // amount is not.
                    c.ApplyStatus(Mathf.Max(0, Convert.ToSingle(d[5]) - age), Convert.ToSingle(d[6]), Mathf.Max(0, Convert.ToSingle(d[7]) - age));
                    return;
                }
                else if (kind == 6 && d.Length == 9)
                {
                    // Revisions come from Sync; older or repeated state messages are dropped.
                    if (sequence <= c.LastRevision) return;
                    c.LastRevision = sequence; float windup = Mathf.Max(0, Convert.ToSingle(d[6]) - Age(Convert.ToInt32(d[8])));
                    c.State.Receive(Convert.ToSingle(d[5]), windup, Convert.ToInt32(d[7]));
                    if (windup > 0 && !c.IsRain) c.BeginCastMotion();
                    // A late joiner or a lost kind 2 or 11 still gets its warning, advanced by the
                    // windup time already elapsed.
                    if (windup > 0 && !c.HasWarning)
                    {
                        if (c.IsRain) RainCastEffect.Show(c, c.CastDuration - windup);
                        else NukeWorldEffect.Warning(c, c.CastDuration - windup);
                    }
                }
                else if (kind == 2 && d.Length == 6 && sequence > c.LastStarted)
                { c.LastStarted = sequence; float age = Age(Convert.ToInt32(d[5])); c.State.Receive(0, Mathf.Max(0, c.CastDuration - age), sequence); if (c.State.Casting) c.BeginCastMotion(); NukeWorldEffect.Warning(c, age); NukeAudio.Warning(c.IsSupernova); }
                else if (kind == 3 && d.Length == 10 && sequence > c.LastExploded)
                { c.LastExploded = sequence; c.State.Receive(c.State.Charge, 0, sequence); NukeWorldEffect.Explode(c, new Vector2(Convert.ToSingle(d[5]), Convert.ToSingle(d[6])), Convert.ToSingle(d[7]), Convert.ToInt32(d[8]), Age(Convert.ToInt32(d[9]))); }
                else if (kind == 4 && d.Length == 5 && sequence >= c.State.CastSequence) { c.State.Cancel(); NukeWorldEffect.Cancel(c); RainCastEffect.Cancel(c); }
            }
            catch (Exception error) { Logger.LogWarning("Ignored invalid ultimate packet: " + error.GetType().Name); }
        }
        private static UltimateController Find(int playerId)
        {
            // Returns null when there is no PlayerManager or no player with that ID; callers treat
            // null as a packet to drop.
            Player player = PlayerManager.instance != null ? PlayerManager.instance.players.Find(p => p != null && p.playerID == playerId) : null;
            return player != null ? UltimateController.Get(player) : null;
        }
        /// <summary>
        /// Example: a stamp 500 ms behind ServerTimestamp gives 0.5 s. Results are held between 0
        /// and 10 s.
        /// </summary>
        private static float Age(int stamp) => Mathf.Clamp((PhotonNetwork.ServerTimestamp - stamp) * .001f, 0, 10);
        /// <summary>
        /// Rejects NaN, infinite and negative amounts in forwarded damage requests.
        /// </summary>
        private static bool ValidAmount(float amount) => !float.IsNaN(amount) && !float.IsInfinity(amount) && amount >= 0f;
        private void OnDestroy()
        {
            // Tears down arsenal, freeze and timed state, then network and hooks, then Harmony
            // patches and world effects, and releases Instance only if it still points here.
            ArsenalProjectiles.ClearAll();
            foreach (UltimateController controller in UltimateController.All.ToArray()) if (controller != null) controller.Arsenal.Clear(controller);
            WorldFreeze.ClearAll(); foreach (UltimateController controller in UltimateController.All.ToArray()) if (controller != null) controller.Timed.Clear(controller);
            PhotonNetwork.RemoveCallbackTarget(this);
            foreach (var hook in hooks) GameModeManager.RemoveHook(hook.Key, hook.Value);
            if (harmony != null) harmony.UnpatchSelf();
            NukeWorldEffect.ClearAll(); RainBarrage.ClearAll(); RainCastEffect.ClearAll(); StrikeWorld.ClearAll();
            if (Instance == this) Instance = null;
        }
    }
}
