/*
 * Adds ultimate abilities to the game as a BepInEx plugin and keeps them in step across a Photon
 * room. One peer is the authority (out of a room, offline, or the master client); it decides
 * activations, charge, casts and damage, while the other peers forward requests to the master and
 * apply what it broadcasts. Every packet is an object array of protocol tag, kind number, match
 * epoch and payload. The epoch goes up on a new match or a master change, and receivers use it to
 * drop or reset stale state. Game-mode hooks mark the battle phases, and Update ticks each
 * UltimateController every frame, pushing changes out as throttled syncs and a one-second
 * heartbeat.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnityEngine;
using ExitGames.Client.Photon;

namespace PeltaRio
{
    [BepInDependency("com.willis.rounds.unbound", BepInDependency.DependencyFlags.HardDependency)]
    [BepInProcess("Rounds.exe")]
    [BepInPlugin(Id, DisplayName, Version)]
    public sealed class Plugin : BaseUnityPlugin, IOnEventCallback
    {
        public const string Id = "devmodder.peltario";
        public const string DisplayName = "Zip's Ultimate Abilities";
        public const string Version = "0.7.2";
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; the static request and broadcast helpers reach
        /// the sending code through it and do nothing while it is null.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// True only between a BattleStart hook and the next pick, point, round or game end, or a
        /// new match.
        /// </summary>
        internal static bool Battle = true;
        /// <summary>
        /// Match generation carried in every packet. The authority raises it on each new match and
        /// master change; a receiver that sees a higher value resets its local state and adopts it,
        /// and requests carrying any other value are ignored.
        /// </summary>
        internal static int Epoch = 1;
        private const byte EventCode = 173;
        private const string Protocol = "zip.ultimates.v9";
        /// <summary>
        /// Keys are sender actor number in the high 32 bits and the sender's request serial in the
        /// low 32, so a repeated damage request from one client is applied once.
        /// </summary>
        private static readonly HashSet<long> AcceptedRequests = new HashSet<long>();
        /// <summary>
        /// Keys are playerID in the high 32 bits and arsenal shot id in the low 32, so each remote
        /// shot spawns only once.
        /// </summary>
        private static readonly HashSet<long> ReceivedArsenalShots = new HashSet<long>();
        /// <summary>
        /// Increments with every rocket or proc damage request this client sends, giving each
        /// request a distinct serial for the master's duplicate check.
        /// </summary>
        private static int requestSerial;
        /// <summary>
        /// Kept so OnDestroy can remove exactly the hooks this plugin added.
        /// </summary>
        private readonly Dictionary<string, Func<IGameModeHandler, System.Collections.IEnumerator>> hooks = new Dictionary<string, Func<IGameModeHandler, System.Collections.IEnumerator>>();
        /// <summary>
        /// Seconds until the authority's next full state broadcast; set to zero to force one on the
        /// next frame.
        /// </summary>
        private float heartbeat;
        /// <summary>
        /// Actor number of the master seen last frame, 0 outside a room; a change starts a new
        /// epoch.
        /// </summary>
        private int masterActor;
        private Harmony harmony;
        internal static float ActiveDelta
        {
            // Abilities advance in real time, not the game's scaled time, but stop when the
            // relevant time scale is at or below 0.001. During a world freeze the freeze's running
            // scale decides instead of TimeHandler's.
            get
            {
                float scale = WorldFreeze.Active ? WorldFreeze.RunningScale : TimeHandler.timeScale;
                return scale > 0.001f ? Time.unscaledDeltaTime : 0f;
            }
        }

        internal static bool Authority
        {
            // With no room or in offline mode this peer decides everything itself; in a room only
            // the master client does.
            get { return !PhotonNetwork.InRoom || PhotonNetwork.OfflineMode || PhotonNetwork.IsMasterClient; }
        }

        private void Awake()
        {
            Instance = this;
            // Settings are bound in Awake, before any Start, so later code and the first heartbeat
            // read bound values.
            UltimateSettings.Bind(Config);
            harmony = new Harmony(Id);
            harmony.PatchAll(System.Reflection.Assembly.GetExecutingAssembly());
            // Registers for Photon events, which arrive in OnEvent.
            PhotonNetwork.AddCallbackTarget(this);
        }

        private void Start()
        {
            // Cards are built in Start instead of Awake; the first one logs its registration
            // through the callback.
            UltimateSettings.RegisterMenu();
            RainAudio.Prepare();
            StrikeAudio.Prepare();
            RecordedAudio.Prepare();
            ArsenalAudio.Prepare();
            CustomCard.BuildCard<GroundZeroNuke>(card => Logger.LogInfo("Registered Ground Zero: Nuke (one ultimate per player)."));
            CustomCard.BuildCard<GroundZeroSupernova>();
            CustomCard.BuildCard<RainingBullets>();
            CustomCard.BuildCard<RainingDeath>();
            CustomCard.BuildCard<HeatSeekingMissiles>();
            CustomCard.BuildCard<OrbitalCannon>();
            CustomCard.BuildCard<PeekABoo>();
            CustomCard.BuildCard<PeekABoom>();
            CustomCard.BuildCard<SpikyDefense>();
            CustomCard.BuildCard<DontMissNow>();
            CustomCard.BuildCard<Invisibility>();
            CustomCard.BuildCard<StopRightThere>();
            CustomCard.BuildCard<RealFuckingGun>();
            CustomCard.BuildCard<KaboomBitch>();
            Hook("GameStart", NewMatch);
            Hook("BattleStart", BeginBattle);
            // Every phase that ends fighting uses EndBattle, so casts and running abilities never
            // carry into a pick or the end of a round.
            foreach (string key in new[] { "PickStart", "PointEnd", "RoundEnd", "GameEnd" })
            {
                Hook(key, EndBattle);
            }
            UltimateHud.Create();
            Logger.LogInfo("Zip's Ultimate Abilities 0.7.2 loaded: Ground Zero and Raining Bullets, with matching upgrades.");
        }

        private void Hook(string key, Func<IGameModeHandler, System.Collections.IEnumerator> fn)
        {
            // Stores the hook before adding it, so the same delegate can be removed by OnDestroy.
            hooks[key] = fn;
            GameModeManager.AddHook(key, fn);
        }

        private System.Collections.IEnumerator NewMatch(IGameModeHandler unused)
        {
            // A new match starts outside battle and throws away every running effect, request
            // record, shot record and damage record from the last match.
            Battle = false;
            WorldFreeze.ClearAll();
            AcceptedRequests.Clear();
            ReceivedArsenalShots.Clear();
            ArsenalProjectiles.ClearAll();
            foreach (UltimateController controller in UltimateController.All.ToArray())
            {
                if (controller != null) controller.ResetForMatch();
            }

            NukeWorldEffect.ClearAll();
            RainBarrage.ClearAll();
            RainCastEffect.ClearAll();
            StrikeWorld.ClearAll();
            UltimateDamage.Clear();
            // Only the authority raises the epoch; kind 0 carries nothing else, and other peers
            // reset when they see the higher epoch on it or on any later packet.
            if (Authority)
            {
                Epoch++;
                Send(0);
            }
            yield break;
        }

        private System.Collections.IEnumerator BeginBattle(IGameModeHandler unused)
        {
            Battle = true;
            yield break;
        }

        private System.Collections.IEnumerator EndBattle(IGameModeHandler unused)
        {
            Battle = false;
            WorldFreeze.ClearAll();
            ArsenalProjectiles.ClearAll();
            foreach (UltimateController controller in UltimateController.All.ToArray())
            {
                if (controller == null) continue;
                // Arsenal and timed abilities are cleared on every peer, but only the authority
                // broadcasts the cleared state, so clients that missed the end still converge.
                controller.Arsenal.Clear(controller);
                controller.Timed.Clear(controller);
                if (Authority)
                {
                    SendTimed(controller);
                    BroadcastArsenalState(controller);
                }
            }
            RainBarrage.ClearAll();
            StrikeWorld.ClearAll();
            // Casts still winding up are cancelled by the authority after the clears, which sends
            // a cancel packet for each.
            if (Authority)
            {
                foreach (UltimateController controller in UltimateController.All.ToArray())
                {
                    if (controller != null) Cancel(controller);
                }
            }
            yield break;
        }

        private void Update()
        {
            // Runs before the controller tick, so a key rebound this frame takes effect for the
            // input polled below.
            UltimateSettings.PollRebind();
            if (PlayerManager.instance != null)
            {
                foreach (Player player in PlayerManager.instance.players)
                {
                    // Calls UltimateController.Get for every present player before the loop below,
                    // which walks UltimateController.All.
                    if (player != null) UltimateController.Get(player);
                }
            }

            // Zero means not in a room or no master known, so leaving a room also counts as a
            // master change.
            int master = PhotonNetwork.InRoom && PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : 0;
            if (master != masterActor)
            {
                masterActor = master;
                // Only the peer that became the authority acts: it starts a new epoch, cancels
                // every cast, and zeroes the heartbeat so full state goes out on the next frame.
                // For example, if the master leaves and this client takes over at epoch 3, it
                // sends epoch 4 and the remaining clients reset on receipt.
                if (Authority)
                {
                    Epoch++;
                    foreach (UltimateController controller in UltimateController.All.ToArray())
                    {
                        if (controller != null) Cancel(controller);
                    }
                    heartbeat = 0f;
                }
            }

            float delta = Mathf.Max(0f, ActiveDelta);
            WorldFreeze.Tick();
            // Iterates a copy of All, since the ticks below can cause cancels and syncs while the
            // loop runs.
            foreach (UltimateController controller in UltimateController.All.ToArray())
            {
                if (controller == null || controller.Data == null) continue;
                controller.PollInput();
                controller.Arsenal.Poll(controller, delta);
                bool arsenalWasActive = controller.Arsenal.Active;
                controller.Arsenal.Tick(controller, delta);
                // Arsenal and timed endings are detected by comparing Active before and after the
                // tick, and only the authority announces them.
                if (arsenalWasActive && !controller.Arsenal.Active && Authority) BroadcastArsenalState(controller);
                bool timedWasActive = controller.Timed.Active;
                controller.Timed.Tick(controller, delta);
                if (timedWasActive && !controller.Timed.Active && Authority) SendTimed(controller);
                // Effects tick with zero during a world freeze, so their timers don't run out
                // while the world stands still.
                controller.TickEffects(WorldFreeze.Active ? 0f : delta);

                // Clients only advance a cast's wind-up locally so its visuals keep moving;
                // everything after this line decides outcomes and runs on the authority alone.
                if (!Authority) { if (controller.State.Casting && !WorldFreeze.Active) controller.State.Tick(delta); continue; }

                // A controller that has lost its ultimate has any charge or cast removed and
                // broadcast, so clients drop it as well.
                if (!controller.HasUltimate)
                {
                    if (controller.State.Charge > 0f || controller.State.Casting)
                    {
                        Cancel(controller);
                        controller.State.Reset();
                        Sync(controller);
                    }
                    continue;
                }

                if (controller.State.Casting)
                {
                    // A caster who is no longer alive in battle has the cast cancelled; otherwise
                    // the cast detonates on the frame its wind-up tick reports complete, and never
                    // during a freeze.
                    if (!controller.AliveInBattle) Cancel(controller);
                    else if (!WorldFreeze.Active && controller.State.Tick(delta)) Detonate(controller);
                }

                RefillUnlimited(controller);
                // Sync sets SyncClock to 0.1 s, so a controller that keeps changing is broadcast
                // at most about ten times a second.
                controller.SyncClock -= Time.unscaledDeltaTime;
                if (controller.Dirty && controller.SyncClock <= 0f) Sync(controller);
            }

            // Once a second the authority sends the settings and the full state of every
            // controller with an ultimate, so late joiners and clients that missed packets catch
            // up.
            if (Authority && (heartbeat -= Time.unscaledDeltaTime) <= 0f)
            {
                heartbeat = 1f;
                Send(5, UltimateSettings.Multiplier.Value, UltimateSettings.UseMultiplier.Value, UltimateSettings.Unlimited.Value);
                foreach (UltimateController controller in UltimateController.All.ToArray())
                {
                    if (controller != null && controller.HasUltimate)
                    {
                        Sync(controller);
                        if (controller.Timed.Active) SendTimed(controller);
                        if (controller.Arsenal.Active) BroadcastArsenalState(controller);
                    }
                }
            }
        }

        internal static void Request(UltimateController c)
        {
            // On the authority the request is judged at once with the local actor as sender.
            // Otherwise it goes to the master alone as kind 1 with the playerID, and the result
            // comes back through the broadcasts.
            if (Authority) Instance.TryActivate(c, PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0);
            else if (PhotonNetwork.MasterClient != null)
                Instance.SendTo(new RaiseEventOptions { TargetActors = new[] { PhotonNetwork.MasterClient.ActorNumber } }, 1, c.Data.player.playerID);
        }

        /// <summary>
        /// sender is the Photon actor that asked. In an online room it must own the player's view,
        /// so one client can't trigger another player's ultimate.
        /// </summary>
        private void TryActivate(UltimateController c, int sender)
        {
            if (!Authority || c == null) return;
            if (!PhotonNetwork.OfflineMode && PhotonNetwork.InRoom && c.Data.view.OwnerActorNr != sender) return;
            // Asking again while an arsenal is running ends it early, unless the owner is frozen.
            // Unlimited mode may then refill the charge at once.
            if (c.Arsenal.Active)
            {
                if (WorldFreeze.Frozen(c.Data)) return;
                c.Arsenal.Clear(c);
                BroadcastArsenalState(c);
                RefillUnlimited(c);
                Sync(c);
                return;
            }
            // Targeted ultimates are started through TryTarget instead, so a plain request for one
            // is ignored here.
            if (c.IsTargeted || !c.CanActivate || !c.State.Ready) return;
            if (c.IsArsenal)
            {
                if (!c.State.Begin(0f)) return;
                c.Arsenal.Start(c, c.IsLauncher);
                BroadcastArsenalState(c);
                Sync(c);
                return;
            }
            if (c.IsTimed)
            {
                if (!c.State.Begin(0f)) return;
                int variant = c.TimedVariant;
                // Variants 0 to 2 use the guard duration, 3 the veil duration and any higher
                // variant the stop duration; the cast sequence is passed so clients can match
                // later packets to this run.
                c.Timed.Start(c, variant, variant <= 2 ? TimedRules.GuardDuration : variant == 3 ? TimedRules.VeilDuration : TimedRules.StopDuration, c.State.CastSequence);
                SendTimed(c);
                Sync(c);
                return;
            }
            // Begin takes the wind-up length; a false return means the cast can't start, and
            // nothing is sent.
            if (!c.State.Begin(c.CastDuration)) return;

            if (c.IsRain)
            {
                RainCastEffect.Show(c, 0f);
                // Rain sends its own start packet, kind 11, with the server timestamp so receivers
                // can start the cast effect already part way through by the packet's age.
                Send(11, c.Data.player.playerID, c.State.CastSequence, PhotonNetwork.ServerTimestamp);
                Sync(c);
                return;
            }

            // Magazine damage is taken when the cast begins, so changes to the gun during the
            // wind-up don't change the blast.
            c.DamageSnapshot = NukeCombat.MagazineDamage(c.Data);
            c.BeginCastMotion();
            c.Dirty = true;
            NukeWorldEffect.Warning(c, 0f);
            NukeAudio.Warning(c.IsSupernova);
            Send(2, c.Data.player.playerID, c.State.CastSequence, PhotonNetwork.ServerTimestamp);
            Sync(c);
        }

        internal static bool RequestTarget(UltimateController c, Vector2 point)
        {
            // For a client the true result only means the request was sent; a refusal comes back
            // as kind 16 and an accepted strike as kind 13 or 18.
            if (Authority) return Instance.TryTarget(c, point, PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0);
            if (PhotonNetwork.MasterClient == null) return false;
            Instance.SendTo(new RaiseEventOptions { TargetActors = new[] { PhotonNetwork.MasterClient.ActorNumber } }, 12, c.Data.player.playerID, point.x, point.y);
            return true;
        }

        private bool TryTarget(UltimateController c, Vector2 point, int sender)
        {
            // Rejects non-finite coordinates before they reach the clamp below, along with
            // requests that fail the same readiness checks as activation.
            if (!Authority || c == null || !c.IsTargeted || !c.CanActivate || !c.State.Ready || float.IsNaN(point.x) || float.IsInfinity(point.x) || float.IsNaN(point.y) || float.IsInfinity(point.y)) return false;
            if (!PhotonNetwork.OfflineMode && PhotonNetwork.InRoom && c.Data.view.OwnerActorNr != sender) return false;
            Rect bounds = RainBarrage.ScreenBounds();
            // The target is clamped into the screen bounds, so a point off screen is moved to the
            // nearest edge instead of refused.
            point = new Vector2(Mathf.Clamp(point.x, bounds.xMin, bounds.xMax), Mathf.Clamp(point.y, bounds.yMin, bounds.yMax));

            if (c.IsPeek)
            {
                // With no safe landing the owner gets two seconds of aim error, and kind 16 with
                // reason 2 tells its client, which re-enters targeting on receipt.
                if (!PeekCombat.SafeDestination(c.Data, bounds, point, out Vector2 landing)) { c.AimErrorUntil = Time.unscaledTime + 2f; Send(16, c.Data.player.playerID, 2); return false; }
                if (!c.State.Begin(0f)) return false;
                c.Targeting = false;
                Vector2 origin = c.Data.transform.position;
                float burst = NukeCombat.MagazineDamage(c.Data);
                // Origin, landing and burst damage all travel in the packet, so clients replay the
                // same move without working them out again.
                Send(18, c.Data.player.playerID, c.State.CastSequence, origin.x, origin.y, landing.x, landing.y, c.IsPeekBoom, burst);
                PeekCombat.Receive(c, origin, landing, c.IsPeekBoom);
                if (c.IsPeekBoom) PeekCombat.Boom(c, landing, burst);
                Sync(c); return true;
            }

            if (!c.IsOrbital)
            {
                PlayerCollision collision = c.Data.GetComponent<PlayerCollision>();
                // Non-orbital strikes need an entry path to the point, tested with the player's
                // collision mask or a fixed fallback mask when the player has no PlayerCollision;
                // failure is sent as reason 1.
                if (!StrikeNavigation.Entry(bounds, point, collision != null ? collision.mask.value : -5, out Vector2 _, out Vector2 _)) { c.AimErrorUntil = Time.unscaledTime + 2f; Send(16, c.Data.player.playerID, 1); return false; }
            }

            if (!c.State.Begin(0f)) return false;
            c.Targeting = false;
            float damage = NukeCombat.MagazineDamage(c.Data);
            var strike = StrikeWorld.Start(c, bounds, point, damage, c.IsOrbital);
            // Everything a client needs to rebuild the same strike is sent: the bounds, target,
            // damage, rocket health, entry point and direction, and a timestamp for age.
            Send(13, c.Data.player.playerID, c.State.CastSequence, c.IsOrbital,
                bounds.xMin, bounds.xMax, bounds.yMin, bounds.yMax, point.x, point.y, damage,
                strike.MaxRocketHealth, strike.EntryPoint.x, strike.EntryPoint.y, strike.EntryDirection.x, strike.EntryDirection.y, PhotonNetwork.ServerTimestamp);
            Sync(c);
            return true;
        }

        private void Detonate(UltimateController c)
        {
            if (c.IsRain)
            {
                Rect r = RainBarrage.ScreenBounds();
                // The seed depends on epoch, cast sequence and player, so casts differ from each
                // other while every peer gets the same seed from the packet. For epoch 2, sequence
                // 3 and player 1 it is 394 + 23757 + 31 = 24182.
                int seed = Epoch * 197 + c.State.CastSequence * 7919 + c.Data.player.playerID * 31;
                float gunDamage = NukeCombat.MagazineDamage(c.Data);
                float damage = UltimateRules.RainDamage(gunDamage, c.IsRainingDeath);
                float dot = RainDotProfile.Read(c.Data.weaponHandler.gun, c.Data.player);
                RainBarrage.StartRain(c, r, seed, damage, dot, 0f);
                Send(9, c.Data.player.playerID, c.State.CastSequence, r.xMin, r.xMax, r.yMin, r.yMax, seed, damage, dot, c.IsRainingDeath, PhotonNetwork.ServerTimestamp);
                Sync(c); return;
            }

            Vector2 center = c.Data.transform.position;
            // Built from the same three inputs with other multipliers, and sent in kind 3 so every
            // peer uses one seed.
            int blastSeed = c.Data.player.playerID * 31991 + c.State.CastSequence * 7919 + Epoch * 17;
            NukeWorldEffect.Explode(c, center, c.BlastRadius, blastSeed, 0f);
            Send(3, c.Data.player.playerID, c.State.CastSequence, center.x, center.y, c.BlastRadius, blastSeed, PhotonNetwork.ServerTimestamp);
            // Supernova also gives the caster a shield equal to its maximum health for 8 s, and
            // its blast deals 1.5 times the damage saved when the cast began.
            if (c.IsSupernova) GiveStatus(c, 0f, c.Data.maxHealth, 8f);
            NukeCombat.Explode(c.Data, center, c.BlastRadius, c.DamageSnapshot * (c.IsSupernova ? 1.5f : 1f), c.IsSupernova);
            Sync(c);
        }

        internal static void Award(Player player, float amount)
        {
            if (!Authority || player == null) return;
            UltimateController c = UltimateController.Get(player);
            // Charge gain is scaled by the effective multiplier setting and the controller's own
            // gain; only an Add that returns true marks the controller for the next throttled
            // sync.
            if (c.HasUltimate && c.State.Add(amount, UltimateSettings.EffectiveMultiplier * c.ChargeGain)) c.Dirty = true;
        }

        internal static void RefillUnlimited(UltimateController c)
        {
            // In unlimited mode an idle ultimate that isn't full is topped up every frame, so it
            // is always ready again once its ability ends.
            if (Authority && UltimateSettings.UnlimitedEnabled && c.HasUltimate && !c.AbilityBusy && c.State.Charge < 100f) { c.State.Add(100f, 1f); c.Dirty = true; }
        }

        private static void Cancel(UltimateController c)
        {
            // Does nothing unless a cast is winding up. The cast sequence is sent after
            // State.Cancel runs, so receivers compare against the value Cancel left.
            if (!c.State.Casting) return;
            c.State.Cancel(); c.Dirty = true;
            NukeWorldEffect.Cancel(c); RainCastEffect.Cancel(c);
            if (Authority) { Instance.Send(4, c.Data.player.playerID, c.State.CastSequence); Instance.Sync(c); }
        }

        private void Sync(UltimateController c)
        {
            // The new revision is one above both its own last revision and the highest received
            // from a former master, since clients drop kind 6 packets that aren't newer. With
            // Revision 12 and LastRevision 40 this sends 41.
            c.Revision = Math.Max(c.Revision, c.LastRevision) + 1;
            c.Dirty = false; c.SyncClock = 0.1f;
            Send(6, c.Data.player.playerID, c.Revision, c.State.Charge, c.State.WindupRemaining, c.State.CastSequence, PhotonNetwork.ServerTimestamp);
        }

        /// <summary>
        /// A settings change makes the authority send its next heartbeat on the coming frame
        /// instead of waiting out the second.
        /// </summary>
        internal static void SettingsChanged() { if (Instance != null && Authority) Instance.heartbeat = 0f; }

        internal static void GiveStatus(UltimateController c, float debuff, float shield, float shieldTime)
        {
            // A debuff sent without a shield time keeps the current overheal and its remaining
            // time, so applying the debuff doesn't wipe the shield.
            if (debuff > 0f && shieldTime <= 0f) { shield = c.Overheal; shieldTime = c.OverhealRemaining; }
            c.ApplyStatus(debuff, shield, shieldTime);
            // StatusRevision goes up with each send; receivers apply a status only when its
            // revision is higher than the last one they applied.
            if (Authority) Instance.Send(7, c.Data.player.playerID, ++c.StatusRevision, debuff, shield, shieldTime, PhotonNetwork.ServerTimestamp);
        }

        internal static void BroadcastDamage(int victim, int attacker, float amount, float duration, int flags, int serial)
        {
            if (Instance != null) Instance.Send(8, victim, attacker, amount, duration, flags, serial, PhotonNetwork.ServerTimestamp);
        }

        internal static void BroadcastRainContact(RainBarrage rain, int index, RainBarrage.Shot shot, Vector2 point, int phase, int number)
        {
            if (Instance != null)
                Instance.Send(10, rain.Owner.Data.player.playerID, rain.Sequence, index, point.x, point.y, shot.Velocity.x, shot.Velocity.y, shot.Drill, phase, number, PhotonNetwork.ServerTimestamp);
        }

        internal static void BroadcastStrikeSnapshot(StrikeWorld effect)
        {
            if (Instance != null) Instance.Send(14, effect.Owner.Data.player.playerID, effect.Sequence, ++effect.Revision, effect.Elapsed, effect.Snapshot(), PhotonNetwork.ServerTimestamp);
        }
        internal static void BroadcastStrikeBlast(StrikeWorld effect, int index, Vector2 point, int seed, bool intercepted = false)
        {
            if (Instance != null) Instance.Send(15, effect.Owner.Data.player.playerID, effect.Sequence, index, point.x, point.y, seed, intercepted, PhotonNetwork.ServerTimestamp);
        }
        internal static void RequestRocketDamage(StrikeWorld effect, int index, float amount, Player shooter)
        {
            if (Authority) { effect.DamageRocket(index, amount); return; }
            // A client only forwards rocket damage for a shooter whose view it owns, with a fresh
            // serial the master uses to drop repeats.
            if (shooter == null || !shooter.data.view.IsMine || PhotonNetwork.MasterClient == null) return;
            Instance.SendTo(new RaiseEventOptions { TargetActors = new[] { PhotonNetwork.MasterClient.ActorNumber } }, 17, effect.Owner.Data.player.playerID, effect.Sequence, index, amount, shooter.playerID, ++requestSerial);
        }

        private void SendTimed(UltimateController c)
        {
            Send(20, c.Data.player.playerID, c.State.CastSequence, c.Timed.Variant, c.Timed.Remaining, PhotonNetwork.ServerTimestamp);
        }

        internal static void RequestFrozenBlock(Player player)
        {
            // While frozen, the authority records this player's block itself; a client asks the
            // master with kind 21.
            if (Authority) WorldFreeze.Buffer(player.playerID);
            else if (PhotonNetwork.MasterClient != null) Instance.SendTo(new RaiseEventOptions
                { TargetActors = new[] { PhotonNetwork.MasterClient.ActorNumber } }, 21, player.playerID);
        }

        internal static void BroadcastFrozenBlocks(UltimateController owner, int[] players)
        {
            if (Instance != null) Instance.Send(22, owner.Data.player.playerID, owner.State.CastSequence, players);
        }

        internal static void RequestArsenalInput(UltimateController c, bool held, Vector2 aim)
        {
            if (Authority)
            {
                // The authority applies the input and sends kind 27 with the resulting aim, so the
                // others see where the arsenal points.
                c.Arsenal.SetInput(held, aim);
                Instance.Send(27, c.Data.player.playerID, c.Arsenal.Sequence, c.Arsenal.Aim.x, c.Arsenal.Aim.y);
            }
            else if (PhotonNetwork.MasterClient != null)
                Instance.SendTo(new RaiseEventOptions { TargetActors = new[] { PhotonNetwork.MasterClient.ActorNumber } },
                    23, c.Data.player.playerID, c.Arsenal.Sequence, held, aim.x, aim.y);
        }

        internal static void BroadcastArsenalState(UltimateController c)
        {
            // State code is 0 when inactive, 1 when active without a rocket and 2 with a rocket.
            // The revision increments on each send.
            if (Instance != null) Instance.Send(24, c.Data.player.playerID,
                c.Arsenal.Sequence, c.Arsenal.Active ? (c.Arsenal.Rocket ? 2 : 1) : 0, c.Arsenal.Ammo, ++c.Arsenal.Revision);
        }

        internal static void BroadcastArsenalShot(UltimateController c, int shot, Vector2 from, Vector2 aim, float speed, float budget, float hp)
        {
            if (Instance != null) Instance.Send(25, c.Data.player.playerID,
                c.Arsenal.Sequence, shot, c.Arsenal.Rocket, from.x, from.y, aim.x, aim.y, speed, budget, hp, PhotonNetwork.ServerTimestamp);
        }

        internal static void BroadcastArsenalContact(ArsenalProjectiles.Shot s)
        {
            if (Instance != null) Instance.Send(26, s.Source.Data.player.playerID,
                s.Id, ++s.Revision, s.Position.x, s.Position.y, s.Direction.x, s.Direction.y, s.Owner.playerID, s.Alive, s.Budget);
        }

        internal static void BroadcastRifleSurface(ArsenalProjectiles.Shot s, int serial, Vector2 p, Vector2 direction, bool exit)
        {
            if (Instance != null) Instance.Send(28, s.Source.Data.player.playerID,
                s.Id, serial, p.x, p.y, direction.x, direction.y, exit, PhotonNetwork.ServerTimestamp);
        }

        internal static void RequestProcDamage(CharacterData victim, Player attacker, float amount, int sequence)
        {
            if (Authority) { UltimateDamage.Deliver(victim, attacker, amount, 0f, false, false, false, false, false); return; }
            // Same rule as rocket damage: only the client that owns the attacker forwards, and the
            // master keeps a serial for each request.
            if (attacker == null || !attacker.data.view.IsMine || PhotonNetwork.MasterClient == null) return;
            Instance.SendTo(new RaiseEventOptions { TargetActors = new[] { PhotonNetwork.MasterClient.ActorNumber } },
                19, victim.player.playerID, attacker.playerID, amount, sequence, ++requestSerial);
        }

        private void Send(int kind, params object[] values)
        {
            // Out of a room or offline nothing is sent, because the authority has already applied
            // every change locally.
            if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode) return;
            // Others excludes the sender, so the authority never receives its own broadcasts.
            SendTo(new RaiseEventOptions { Receivers = ReceiverGroup.Others }, kind, values);
        }

        private void SendTo(RaiseEventOptions options, int kind, params object[] values)
        {
            // Every packet starts with protocol tag, kind and epoch at indexes 0 to 2, and the
            // caller's values start at index 3; the length checks in OnEvent count all of them.
            object[] payload = new object[values.Length + 3];
            payload[0] = Protocol;
            payload[1] = kind;
            payload[2] = Epoch;
            Array.Copy(values, 0, payload, 3, values.Length);
            PhotonNetwork.RaiseEvent(EventCode, payload, options, SendOptions.SendReliable);
        }

        public void OnEvent(EventData e)
        {
            // Anything that isn't an object array at least three long tagged with this protocol is
            // ignored, so other plugins' events on the same code pass through untouched.
            if (e.Code != EventCode || !(e.CustomData is object[] data) || data.Length < 3 || !(data[0] is string text) || text != Protocol) return;
            try
            {
                int kind = Convert.ToInt32(data[1]);
                int epoch = Convert.ToInt32(data[2]);
                // Kinds 23, 21, 1, 12, 17 and 19 are requests to the authority. Each is accepted
                // only in the current epoch and only when the sending actor owns the player it
                // names.
                if (kind == 23)
                {
                    if (Authority && epoch == Epoch && data.Length == 8)
                    {
                        UltimateController owner = Find(Convert.ToInt32(data[3]));
                        if (owner != null && owner.Data.view.OwnerActorNr == e.Sender && owner.Arsenal.Active && owner.Arsenal.Sequence == Convert.ToInt32(data[4]))
                            RequestArsenalInput(owner, Convert.ToBoolean(data[5]), new Vector2(Convert.ToSingle(data[6]), Convert.ToSingle(data[7])));
                    }
                    return;
                }
                if (kind == 21)
                {
                    if (Authority && WorldFreeze.Active && epoch == Epoch && data.Length == 4)
                    {
                        UltimateController sender = Find(Convert.ToInt32(data[3]));
                        // A blocked request from the freeze owner itself is not buffered.
                        if (sender != null && sender.Data.view.OwnerActorNr == e.Sender && sender != WorldFreeze.Owner)
                            WorldFreeze.Buffer(sender.Data.player.playerID);
                    }
                    return;
                }
                if (kind == 1) { if (Authority && epoch == Epoch && data.Length == 4) TryActivate(Find(Convert.ToInt32(data[3])), e.Sender); return; }
                if (kind == 12) { if (Authority && epoch == Epoch && data.Length == 6) TryTarget(Find(Convert.ToInt32(data[3])), new Vector2(Convert.ToSingle(data[4]), Convert.ToSingle(data[5])), e.Sender); return; }
                if (kind == 17 && Authority && epoch == Epoch && data.Length == 9)
                {
                    var controller = Find(Convert.ToInt32(data[3]));
                    var sender = Find(Convert.ToInt32(data[7]));
                    if (controller == null || sender == null || sender.Data.view.OwnerActorNr != e.Sender) return;
                    // The key combines the sender's actor number with its own request serial,
                    // since serials from two clients can be equal.
                    long requestKey = ((long)e.Sender << 32) | (uint)Convert.ToInt32(data[8]);
                    if (!AcceptedRequests.Add(requestKey)) return;
                    var effect = StrikeWorld.Find(controller, Convert.ToInt32(data[4]));
                    if (effect != null) effect.DamageRocket(Convert.ToInt32(data[5]), Convert.ToSingle(data[6]));
                    return;
                }
                if (kind == 19 && Authority && epoch == Epoch && data.Length == 8)
                {
                    var controller = Find(Convert.ToInt32(data[3]));
                    var sender = Find(Convert.ToInt32(data[4]));
                    int current = Convert.ToInt32(data[6]);
                    // Proc damage is accepted only from a Peek owner whose current cast sequence
                    // matches the one in the request, so requests from an earlier cast are
                    // dropped.
                    if (controller == null || sender == null || sender.Data.view.OwnerActorNr != e.Sender || !sender.IsPeek || current != sender.State.CastSequence) return;
                    long requestKey = ((long)e.Sender << 32) | (uint)Convert.ToInt32(data[7]);
                    if (!AcceptedRequests.Add(requestKey)) return;
                    UltimateDamage.Deliver(controller.Data, sender.Data.player, Convert.ToSingle(data[5]), 0f, false, false, false, false, false);
                    return;
                }
                // From here on only the current master's packets count, only on clients, and only
                // for the current or a later epoch.
                if (PhotonNetwork.MasterClient == null || e.Sender != PhotonNetwork.MasterClient.ActorNumber || Authority || epoch < Epoch) return;
                // A later epoch means a new match or master, so the client clears everything as in
                // NewMatch before it applies the packet.
                if (epoch > Epoch) { WorldFreeze.ClearAll(); Epoch = epoch; ReceivedArsenalShots.Clear(); ArsenalProjectiles.ClearAll(); AcceptedRequests.Clear();
                    foreach (UltimateController controller in UltimateController.All.ToArray()) if (controller != null) controller.ResetForMatch();
                    NukeWorldEffect.ClearAll(); RainBarrage.ClearAll(); RainCastEffect.ClearAll(); StrikeWorld.ClearAll(); UltimateDamage.Clear(); }
                // Kind 0 only announces the epoch, which was handled above.
                if (kind == 0) return;
                if (kind == 5 && data.Length == 6) { UltimateSettings.Receive(Convert.ToSingle(data[3]), Convert.ToBoolean(data[4]), Convert.ToBoolean(data[5])); return; }
                // Every remaining kind carries a playerID at index 3 and at index 4 a stamp,
                // meaning a cast sequence, revision or owner id depending on the kind.
                if (data.Length < 5) return;
                var c = Find(Convert.ToInt32(data[3])); if (c == null) return;
                int stamp = Convert.ToInt32(data[4]);
                if (kind == 24 && data.Length == 8) { c.Arsenal.Receive(c, stamp, Convert.ToInt32(data[7]), Convert.ToInt32(data[5]), Convert.ToInt32(data[6])); return; }
                if (kind == 27 && data.Length == 7 && c.Arsenal.Sequence == stamp && !c.Data.view.IsMine) { c.Arsenal.Aim = new Vector2(Convert.ToSingle(data[5]), Convert.ToSingle(data[6])).normalized; return; }
                if (kind == 25 && data.Length == 15)
                {
                    // Arsenal shots are ignored during a card pick and outside battle, unless a
                    // GM_Test instance is active in the hierarchy.
                    if (CardChoice.instance != null && CardChoice.instance.IsPicking || (!Battle && (GM_Test.instance == null || !GM_Test.instance.gameObject.activeInHierarchy))) return;
                    int id = Convert.ToInt32(data[5]);
                    long key = ((long)c.Data.player.playerID << 32) | (uint)id;
                    if (!ReceivedArsenalShots.Add(key))
                    {
                        return;
                    }
                    Vector2 from = new Vector2(Convert.ToSingle(data[7]), Convert.ToSingle(data[8]));
                    Vector2 aim = new Vector2(Convert.ToSingle(data[9]), Convert.ToSingle(data[10]));
                    // Age is how old the packet is, so the projectile starts as far along as it
                    // would be on the master.
                    float age = Age(Convert.ToInt32(data[14]));
                    if (Convert.ToBoolean(data[6]))
                    {
                        StrikeWorld.StartLauncher(c, from, aim, id, Convert.ToSingle(data[13]), age);
                        ArsenalPresentation.Flash(c, true, id);
                    }
                    else ArsenalProjectiles.Spawn(c, id, from, aim, Convert.ToSingle(data[11]), Convert.ToSingle(data[12]), age);
                    return;
                }
                if (kind == 26 && data.Length == 13) { ArsenalProjectiles.ReceiveContact(c, stamp, Convert.ToInt32(data[5]), new Vector2(Convert.ToSingle(data[6]), Convert.ToSingle(data[7])), new Vector2(Convert.ToSingle(data[8]), Convert.ToSingle(data[9])), Convert.ToInt32(data[10]), Convert.ToBoolean(data[11]), Convert.ToSingle(data[12])); return; }
                if (kind == 28 && data.Length == 12)
                {
                    if (CardChoice.instance != null && CardChoice.instance.IsPicking || (!Battle && (GM_Test.instance == null || !GM_Test.instance.gameObject.activeInHierarchy))) return;
                    Vector2 p = new Vector2(Convert.ToSingle(data[6]), Convert.ToSingle(data[7]));
                    Vector2 direction = new Vector2(Convert.ToSingle(data[8]), Convert.ToSingle(data[9]));
                    if (!float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsInfinity(p.x) && !float.IsInfinity(p.y) && !float.IsNaN(direction.x) && !float.IsNaN(direction.y) && !float.IsInfinity(direction.x) && !float.IsInfinity(direction.y))
                        ArsenalProjectiles.ReceiveImpact(c, stamp, Convert.ToInt32(data[5]), p, direction.normalized,
                            Convert.ToBoolean(data[10]), Age(Convert.ToInt32(data[11])));
                    return;
                }
                if (kind == 22 && data.Length == 6 && WorldFreeze.Owner == c && stamp == c.State.CastSequence)
                {
                    WorldFreeze.SetResumeBlocks(data[5] as int[]);
                    return;
                }
                // Timed state is applied only if its sequence isn't older than the last one
                // started here.
                if (kind == 20 && data.Length == 8 && stamp >= c.Timed.LastStarted)
                {
                    int variant = Convert.ToInt32(data[5]);
                    // Remaining time has the packet's age taken off. Variant 4 is held at 0.001 or
                    // more so it is never cleared this way, while variant 0 or a time that has run
                    // out clears the ability.
                    float remaining = Mathf.Max(0f, Convert.ToSingle(data[6]) - Age(Convert.ToInt32(data[7])));
                    if (variant == 4) remaining = Mathf.Max(0.001f, remaining);
                    if (variant == 0 || remaining <= 0f) { c.Timed.Clear(c); c.Timed.LastStarted = stamp; }
                    else if (c.Timed.Active && c.Timed.LastStarted == stamp && c.Timed.Variant == variant) c.Timed.Remaining = remaining;
                    else { c.State.Receive(0f, 0f, stamp); c.Timed.Start(c, variant, remaining, stamp); }
                    return;
                }
                if (kind == 16 && data.Length == 5)
                {
                    c.AimErrorUntil = Time.unscaledTime + 2f;
                    // After a refusal the owning client goes straight back into targeting with a
                    // new cursor, if the ultimate is still ready.
                    if (c.Data.view.IsMine && c.IsTargeted && c.State.Ready) { c.Targeting = true; StrikeTargetCursor.Create(c); }
                    return;
                }
                // Peek and strike starts share LastStrikeStarted, so each cast sequence starts at
                // most one of them here.
                if (kind == 18 && data.Length == 11 && stamp > c.LastStrikeStarted)
                {
                    c.LastStrikeStarted = stamp; c.Targeting = false; c.State.Receive(0f, 0f, stamp);
                    PeekCombat.Receive(c, new Vector2(Convert.ToSingle(data[5]), Convert.ToSingle(data[6])), new Vector2(Convert.ToSingle(data[7]), Convert.ToSingle(data[8])), Convert.ToBoolean(data[9]));
                    return;
                }
                if (kind == 13 && data.Length == 19 && stamp > c.LastStrikeStarted)
                {
                    c.LastStrikeStarted = stamp; c.Targeting = false; c.State.Receive(0f, 0f, stamp);
                    // The bounds are sent as xMin, xMax, yMin, yMax, so MinMaxRect takes them in
                    // the order 6, 8, 7, 9.
                    Rect area = Rect.MinMaxRect(Convert.ToSingle(data[6]), Convert.ToSingle(data[8]), Convert.ToSingle(data[7]), Convert.ToSingle(data[9]));
                    StrikeWorld.Start(c, area, new Vector2(Convert.ToSingle(data[10]), Convert.ToSingle(data[11])), Convert.ToSingle(data[12]), Convert.ToBoolean(data[5]), Age(Convert.ToInt32(data[18])), Convert.ToSingle(data[13]), new Vector2(Convert.ToSingle(data[14]), Convert.ToSingle(data[15])), new Vector2(Convert.ToSingle(data[16]), Convert.ToSingle(data[17])));
                    return;
                }
                if (kind == 14 && data.Length == 9)
                {
                    var effect = StrikeWorld.Find(c, stamp);
                    if (effect != null) effect.ReceiveSnapshot(Convert.ToInt32(data[5]), Convert.ToSingle(data[6]), data[7] as float[], Age(Convert.ToInt32(data[8])));
                    return;
                }
                if (kind == 15 && data.Length == 11)
                {
                    var effect = StrikeWorld.Find(c, stamp);
                    if (effect != null) effect.ReceiveBlast(Convert.ToInt32(data[5]), new Vector2(Convert.ToSingle(data[6]), Convert.ToSingle(data[7])), Convert.ToInt32(data[8]), Age(Convert.ToInt32(data[10])), Convert.ToBoolean(data[9]));
                    return;
                }
                if (kind == 8 && data.Length == 10)
                {
                    // For kind 8 the index 3 player is the victim and the stamp is the attacker's
                    // playerID; damage is applied only if both players are found.
                    var owner = Find(stamp);
                    if (owner != null) UltimateDamage.Receive(c.Data.player, owner.Data.player,
                        Convert.ToSingle(data[5]), Convert.ToSingle(data[6]), Convert.ToInt32(data[7]), Convert.ToInt32(data[8]), Age(Convert.ToInt32(data[9])));
                    return;
                }
                if (kind == 11 && data.Length == 6 && stamp > c.LastStarted)
                {
                    c.LastStarted = stamp;
                    float age = Age(Convert.ToInt32(data[5]));
                    // The local wind-up is shortened by the packet's age but never goes below
                    // zero.
                    c.State.Receive(0f, Mathf.Max(0f, RainRules.CastTime - age), stamp);
                    RainCastEffect.Show(c, age);
                    return;
                }
                if (kind == 9 && data.Length == 14 && stamp > c.LastRainEmitted)
                {
                    c.LastRainEmitted = stamp;
                    // The cast ends at rain start, but the charge is kept as it is.
                    c.State.Receive(c.State.Charge, 0f, stamp);
                    Rect r = Rect.MinMaxRect(Convert.ToSingle(data[5]), Convert.ToSingle(data[7]), Convert.ToSingle(data[6]), Convert.ToSingle(data[8]));
                    RainBarrage.StartRain(c, r, Convert.ToInt32(data[9]), Convert.ToSingle(data[10]), Convert.ToSingle(data[11]), Age(Convert.ToInt32(data[13])), Convert.ToBoolean(data[12]));
                    return;
                }
                if (kind == 10 && data.Length == 14)
                {
                    RainBarrage.ReceiveContact(c, stamp, Convert.ToInt32(data[5]),
                        new Vector2(Convert.ToSingle(data[6]), Convert.ToSingle(data[7])), new Vector2(Convert.ToSingle(data[8]), Convert.ToSingle(data[9])),
                        Convert.ToSingle(data[10]), Convert.ToInt32(data[11]), Convert.ToInt32(data[12]), Age(Convert.ToInt32(data[13])));
                    return;
                }
                if (kind == 7 && data.Length == 9)
                {
                    if (stamp <= c.LastStatusRevision) return;
                    c.LastStatusRevision = stamp;
                    float age = Age(Convert.ToInt32(data[8]));
                    // The debuff and shield times are reduced by the packet's age, while the
                    // shield amount is applied as sent.
                    c.ApplyStatus(Mathf.Max(0f, Convert.ToSingle(data[5]) - age), Convert.ToSingle(data[6]), Mathf.Max(0f, Convert.ToSingle(data[7]) - age));
                    return;
                }
                if (kind == 6 && data.Length == 9)
                {
                    if (stamp <= c.LastRevision) return; c.LastRevision = stamp;
                    // The remaining wind-up is shortened by the packet's age. If a cast effect
                    // isn't showing yet, it starts that far in: with CastDuration 3 s and 1.2 s
                    // left, it starts 1.8 s into the effect.
                    float warning = Mathf.Max(0f, Convert.ToSingle(data[6]) - Age(Convert.ToInt32(data[8])));
                    c.State.Receive(Convert.ToSingle(data[5]), warning, Convert.ToInt32(data[7]));
                    if (warning > 0f && !c.IsRain) c.BeginCastMotion();
                    if (warning > 0f && !c.HasWarning) { if (c.IsRain) RainCastEffect.Show(c, c.CastDuration - warning); else NukeWorldEffect.Warning(c, c.CastDuration - warning); }
                }
                else if (kind == 2 && data.Length == 6 && stamp > c.LastStarted)
                {
                    c.LastStarted = stamp; float age = Age(Convert.ToInt32(data[5]));
                    // The cast's motion starts only if the age left the cast still winding up.
                    c.State.Receive(0f, Mathf.Max(0f, c.CastDuration - age), stamp); if (c.State.Casting) c.BeginCastMotion();
                    NukeWorldEffect.Warning(c, age); NukeAudio.Warning(c.IsSupernova);
                }
                else if (kind == 3 && data.Length == 10 && stamp > c.LastExploded)
                {
                    c.LastExploded = stamp; c.State.Receive(c.State.Charge, 0f, stamp);
                    NukeWorldEffect.Explode(c, new Vector2(Convert.ToSingle(data[5]), Convert.ToSingle(data[6])), Convert.ToSingle(data[7]), Convert.ToInt32(data[8]), Age(Convert.ToInt32(data[9])));
                }
                else if (kind == 4 && data.Length == 5 && stamp >= c.State.CastSequence) { c.State.Cancel(); NukeWorldEffect.Cancel(c); RainCastEffect.Cancel(c); }
            }
            catch (Exception ex) { Logger.LogWarning("Ignored invalid ultimate packet: " + ex.GetType().Name); }
        }

        private static UltimateController Find(int playerId)
        {
            // Returns null when PlayerManager isn't ready or no player has that playerID, and
            // every caller checks for null.
            Player player = PlayerManager.instance != null ? PlayerManager.instance.players.Find(p => p != null && p.playerID == playerId) : null;
            return player == null ? null : UltimateController.Get(player);
        }

        // Convert the sender's timestamp to local age without trusting its clock to remain sane.
        private static float Age(int stamp)
        {
            // Converts the millisecond difference to seconds and clamps it to 0 to 10: a stamp 250
            // ms old gives 0.25, and a stamp from a clock ahead of ours gives 0.
            return Mathf.Clamp((PhotonNetwork.ServerTimestamp - stamp) * 0.001f, 0f, 10f);
        }

        private void OnDestroy()
        {
            // Projectiles, arsenal and freeze are cleared before the Photon callback and hooks are
            // removed, so nothing left running refers back to this plugin.
            ArsenalProjectiles.ClearAll();
            foreach (UltimateController c in UltimateController.All.ToArray()) if (c != null) c.Arsenal.Clear(c);
            WorldFreeze.ClearAll();
            foreach (UltimateController c in UltimateController.All.ToArray()) if (c != null) c.Timed.Clear(c);
            PhotonNetwork.RemoveCallbackTarget(this);
            foreach (KeyValuePair<string, Func<IGameModeHandler, System.Collections.IEnumerator>> hook in hooks) GameModeManager.RemoveHook(hook.Key, hook.Value);
            // Removes only the patches made under this plugin's Harmony id.
            if (harmony != null) harmony.UnpatchAll(harmony.Id);
            // Instance is cleared only if it still points at this object.
            NukeWorldEffect.ClearAll(); RainBarrage.ClearAll(); RainCastEffect.ClearAll(); StrikeWorld.ClearAll(); if (Instance == this) Instance = null;
        }
    }
}
