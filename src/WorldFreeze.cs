/*
 * Freezes the simulation around one caster. Begin records the caster, zeroes the game clock and
 * builds an ordered list of the caster's FixedUpdate methods, which Tick then steps by hand on
 * unscaled time through a fixed-step accumulator. The Harmony prefixes use Active, Frozen and
 * Caster to skip or allow frames, and they wrap the caster's frames in a Clock that swaps
 * TimeHandler's static values for the captured running ones. Damage and block presses from the
 * other players are collected while the world is frozen. End restores animators, interpolation and
 * the clock, replays the chosen blocks and then applies the held damage in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using InControl;
using Photon.Pun;
using UnityEngine;

namespace PeltaRio;

// While a caster's ultimate runs, the rest of the world stands still: only the
// caster's own components are stepped, damage is held back and applied on thaw,
// and block presses made meanwhile are replayed when the world resumes.
static class WorldFreeze
{
    /// <summary>
    /// Non-null only while a freeze runs, and Active is derived from it, so End clearing it is what
    /// lifts every freeze check.
    /// </summary>
    internal static UltimateController Owner;
    /// <summary>
    /// Game scale and frame and fixed deltas captured from TimeHandler while frozen; the caster's
    /// Clock installs them, and End writes them back.
    /// </summary>
    internal static float RunningScale = 1f;
    internal static float RunningDelta, RunningFixed;
    /// <summary>
    /// accumulator carries leftover unscaled time between Tick calls; lastIntent is the unscaled
    /// time of the last frozen-block request and is shared by all players.
    /// </summary>
    private static float accumulator, lastIntent;
    /// <summary>
    /// The gun's GunAmmo transform, with its offset and rotation captured in gun space at Begin, so
    /// SyncHeldPresentation can keep it fixed relative to the gun.
    /// </summary>
    private static Transform ammoAnchor;
    private static Vector3 ammoOffset;
    private static Quaternion ammoRotation;
    /// <summary>
    /// True only during End's block replay; the finally block there resets it even if a block
    /// throws.
    /// </summary>
    internal static bool ResumingBlocks;

    internal static bool Active => Owner != null;

    // Which simulated character drives a component. Guns and held items count
    // as their holder's.
    internal static CharacterData Character(Component component)
    {
        // Checks run in this order: the component itself, a gun's player, a CharacterData above
        // it, then a Holdable's holder. Null means no character, so Frozen is false for scenery
        // and unowned objects.
        if (component == null) return null;
        if (component is CharacterData own) return own;
        if (component is Gun gun && gun.player != null) return gun.player.data;
        var cd = component.GetComponentInParent<CharacterData>();
        if (cd != null) return cd;
        var holdable = component.GetComponentInParent<Holdable>();
        return holdable != null ? holdable.holder : null;
    }

    /// <summary>
    /// A component with no character is never frozen, so only the other characters and their gear
    /// stop.
    /// </summary>
    internal static bool Frozen(Component c) =>
        Active && Character(c) != null && Character(c) != Owner.Data;

    internal static bool Caster(Component c) =>
        Active && Character(c) == Owner.Data;

    /// <summary>
    /// Outside a freeze this falls back to Plugin.ActiveDelta. Inside one it is 0 when the captured
    /// scale is effectively zero, as when paused, and otherwise the real unscaled frame time.
    /// </summary>
    internal static float Delta =>
        !Active ? Plugin.ActiveDelta
        : RunningScale <= 0.001f ? 0f
        : UnityEngine.Time.unscaledDeltaTime;

    /// <summary>
    /// Maps a player id to the unscaled time of that player's latest block press during the freeze;
    /// End accepts only presses within 0.4 s of thaw.
    /// </summary>
    private static readonly Dictionary<int, float> blockIntent = new();

    internal static void Begin(UltimateController c)
    {
        // Any running freeze, including one by this same controller, is ended first, so its held
        // damage and blocks are released before the state is reset.
        if (Active) End(Owner);
        Owner = c;
        accumulator = 0f;
        lastIntent = 0f;
        blockIntent.Clear();
        resumeBlocks = new int[0];
        damage.Clear();
        // The game's intended scale is read here, before SetFrozenClock zeroes the clock at the
        // end of Begin.
        RunningScale = GameScale();
        RunningDelta = UnityEngine.Time.unscaledDeltaTime * RunningScale;
        RunningFixed = UnityEngine.Time.fixedDeltaTime * RunningScale;
        // The caster's animators switch to unscaled time so they keep animating while
        // Time.timeScale is 0; End restores the saved modes.
        foreach (var animator in c.Data.GetComponentsInChildren<Animator>(true))
        {
            animators[animator] = animator.updateMode;
            animator.updateMode = AnimatorUpdateMode.UnscaledTime;
        }
        fixedActors.Clear();
        // Collects MonoBehaviours from the caster and the gun; Distinct drops components found in
        // both trees.
        foreach (var component in c.Data.GetComponentsInChildren<MonoBehaviour>(true)
            .Concat(c.Data.weaponHandler.gun.GetComponentsInChildren<MonoBehaviour>(true)).Distinct())
        {
            // Only the game assembly's own types are stepped by hand.
            if (component == null || component.GetType().Assembly != typeof(Player).Assembly) continue;
            if (component is Holding || component.GetComponentInParent<ProjectileHit>() != null) continue;
            var method = AccessTools.DeclaredMethod(component.GetType(), "FixedUpdate");
            if (method == null || method.GetParameters().Length != 0) continue;
            // Order fixes the step sequence: character data first, then movement, gravity, legs,
            // velocity and collision, with everything else last at 70.
            int order = component is CharacterData ? 0 : component is PlayerMovement ? 10
                : component is Gravity ? 20 : component is IkLeg ? 30
                : component is LegRaycasters ? 40 : component is PlayerVelocity ? 50
                : component is PlayerCollision ? 60 : 70;
            fixedActors.Add(new FixedActor { Component = component, Method = method, Order = order });
        }
        // List.Sort is not stable, so components with equal Order, such as all the 70s, may run in
        // any order relative to one another.
        fixedActors.Sort((a, b) => a.Order.CompareTo(b.Order));
        // Interpolation is turned off on the gun's bodies so the poses set by SyncHeldPresentation
        // show directly; End restores the saved modes.
        foreach (var body in c.Data.weaponHandler.gun.GetComponentsInChildren<Rigidbody2D>(true))
        {
            heldInterpolation[body] = body.interpolation;
            body.interpolation = RigidbodyInterpolation2D.None;
        }
        var ammo = c.Data.weaponHandler.gun.GetComponentInChildren<GunAmmo>(true);
        ammoAnchor = ammo != null ? ammo.transform : null;
        if (ammoAnchor != null)
        {
            // This is the offset in gun space. For example, ammo 1 unit above an unrotated gun at
            // the origin gives (0,1,0), which TransformPoint later re-applies wherever the gun is.
            ammoOffset = c.Data.weaponHandler.gun.transform.InverseTransformPoint(ammoAnchor.position);
            ammoRotation = Quaternion.Inverse(c.Data.weaponHandler.gun.transform.rotation) * ammoAnchor.rotation;
        }
        // The component is added only once per character object.
        if (c.Data.GetComponent<FrozenCasterPresentation>() == null)
            c.Data.gameObject.AddComponent<FrozenCasterPresentation>();
        SetFrozenClock();
        StrikeAudio.Warning(0f);
    }

    /// <summary>
    /// Refreshes the running values from TimeHandler's settings, then zeroes the clock again so the
    /// world stays frozen for the rest of the frame.
    /// </summary>
    internal static void CaptureClock()
    {
        if (!Active) return;
        RunningScale = GameScale();
        RunningDelta = UnityEngine.Time.unscaledDeltaTime * RunningScale;
        RunningFixed = UnityEngine.Time.fixedDeltaTime * RunningScale;
        SetFrozenClock();
    }

    /// <summary>
    /// Offline with the escape menu open counts as paused and gives 0. Otherwise the result is the
    /// base scale times the start and game-over ramps, each capped at 1: base 1, gameStartTime 0.5
    /// and gameOverTime 2 give 0.5. With no TimeHandler the result is 1.
    /// </summary>
    private static float GameScale()
    {
        var handler = TimeHandler.instance;
        return handler == null ? 1f
            : !PhotonNetwork.OfflineMode || !EscapeMenuHandler.isEscMenu ? handler.baseTimeScale * Mathf.Min(1f, handler.gameStartTime) * Mathf.Min(1f, handler.gameOverTime)
            : 0f;
    }

    /// <summary>
    /// Zeroes both Unity's scale and TimeHandler's static scale and deltas.
    /// </summary>
    private static void SetFrozenClock()
    {
        UnityEngine.Time.timeScale = 0f;
        TimeHandler.fixedDeltaTime = TimeHandler.deltaTime = TimeHandler.timeScale = 0f;
    }

    // The caster's components run on the captured game clock; all others keep
    // the frozen one.
    internal static Clock CasterClock(Component c) => new(Caster(c));

    /// <summary>
    /// For each locally controlled non-caster player, records block presses, throttles frozen-block
    /// requests and clears input. Then, if the caster is local and alive and the game is not
    /// paused, advances the caster in whole fixed steps.
    /// </summary>
    internal static void Tick()
    {
        if (!Active) return;
        foreach (var player in PlayerManager.instance.players)
        {
            if (player == null || player == Owner.Data.player || player.data.view == null ||
                !player.data.view.IsMine) continue;
            bool blockPressed = player.data.playerActions != null &&
                (player.data.playerActions.Block.IsPressed || player.data.playerActions.Block.WasPressed);
            if (blockPressed)
            {
                // Buffered on every pressed frame, so the stored time tracks the latest press.
                Buffer(player.playerID);
                // Because lastIntent is shared, requests go out at most once per 0.08 s across all
                // players.
                if (UnityEngine.Time.unscaledTime - lastIntent > 0.08f)
                {
                    lastIntent = UnityEngine.Time.unscaledTime;
                    Plugin.RequestFrozenBlock(player);
                }
            }
            player.data.input.ResetInput();
        }
        if (RunningScale <= 0.001f || Owner.Data.dead) return;
        if (Owner.Data.view == null || !Owner.Data.view.IsMine) return;
        // Frame time is capped at 0.1 s: with fixedDeltaTime 0.02, a 0.5 s hitch gives 5 steps
        // instead of 25, and any remainder carries over to the next Tick.
        accumulator += Mathf.Min(0.1f, UnityEngine.Time.unscaledDeltaTime);
        while (accumulator >= UnityEngine.Time.fixedDeltaTime)
        {
            accumulator -= UnityEngine.Time.fixedDeltaTime;
            StepCaster();
        }
    }

    /// <summary>
    /// Invokes each collected FixedUpdate directly, in Order, under the caster's Clock so they read
    /// the running deltas; the using restores TimeHandler even if an invoke throws.
    /// </summary>
    internal static void StepCaster()
    {
        if (!Active) return;
        using var clock = CasterClock(Owner.Data);
        foreach (var actor in fixedActors)
        {
            var component = actor.Component;
            if (component != null && component.isActiveAndEnabled)
            {
                // Transforms are synced before each invoke so every actor sees the positions moved
                // by the one before it.
                UnityEngine.Physics2D.SyncTransforms();
                actor.Method.Invoke(component, null);
            }
        }
        // The gun is re-pinned after stepping, then synced again so physics sees its new pose.
        SyncHeldPresentation();
        UnityEngine.Physics2D.SyncTransforms();
    }

    /// <summary>
    /// Called after each caster step and from FrozenCasterPresentation's LateUpdate, so the pinned
    /// pose also holds on frames with no step.
    /// </summary>
    internal static void SyncHeldPresentation()
    {
        if (!Active) return;
        var gun = Owner.Data.weaponHandler.gun;
        // Pins the held gun and its ammo display to the caster's hand.
        var holdable = gun.GetComponent<Holdable>();
        if (holdable != null)
        {
            var hand = Owner.Data.hand;
            var target = hand.position;
            // A rotation about Z whose up axis follows the hand's forward direction; its z Euler
            // angle feeds the 2D body.
            var rotation = Quaternion.LookRotation(Vector3.forward, hand.forward);
            if (holdable.rig != null)
            {
                holdable.rig.position = target;
                holdable.rig.rotation = rotation.eulerAngles.z;
                // Velocities are zeroed so the body keeps no motion from before it was pinned.
                holdable.rig.velocity = Vector2.zero;
                holdable.rig.angularVelocity = 0f;
            }
            holdable.transform.position = target;
            holdable.transform.rotation = rotation;
        }
        if (ammoAnchor != null)
        {
            ammoAnchor.position = gun.transform.TransformPoint(ammoOffset);
            ammoAnchor.rotation = gun.transform.rotation * ammoRotation;
        }
    }

    // Remembers the latest block press of a player.
    internal static void Buffer(int player)
    {
        // Ignored when no freeze runs; a later press overwrites the earlier time.
        if (Active) blockIntent[player] = UnityEngine.Time.unscaledTime;
    }

    /// <summary>
    /// Null is stored as an empty array so End can iterate it without checks.
    /// </summary>
    internal static void SetResumeBlocks(int[] players) => resumeBlocks = players ?? new int[0];

    private static readonly List<FixedActor> fixedActors = new();
    private static readonly Dictionary<Rigidbody2D, RigidbodyInterpolation2D> heldInterpolation = new();
    private static readonly Dictionary<Animator, AnimatorUpdateMode> animators = new();
    private static readonly List<Damage> damage = new();
    /// <summary>
    /// One FixedUpdate to invoke by hand, with its sort key.
    /// </summary>
    private sealed class FixedActor { internal MonoBehaviour Component; internal MethodInfo Method; internal int Order; }
    /// <summary>
    /// A scoped swap of TimeHandler's static scale and deltas. It saves the current values and,
    /// only when apply is true, installs the running ones; Dispose restores them only in that case,
    /// so a default Clock does nothing.
    /// </summary>
    internal struct Clock : IDisposable
    {
        private readonly bool applied;
        private readonly float scale, delta, fixedDelta;

        internal Clock(bool apply)
        {
            applied = apply;
            scale = TimeHandler.timeScale;
            delta = TimeHandler.deltaTime;
            fixedDelta = TimeHandler.fixedDeltaTime;
            if (!apply) return;
            TimeHandler.timeScale = WorldFreeze.RunningScale;
            TimeHandler.deltaTime = WorldFreeze.RunningDelta;
            TimeHandler.fixedDeltaTime = WorldFreeze.RunningFixed;
        }

        public void Dispose()
        {
            if (!applied) return;
            TimeHandler.timeScale = scale;
            TimeHandler.deltaTime = delta;
            TimeHandler.fixedDeltaTime = fixedDelta;
        }
    }
    /// <summary>
    /// Player ids that block when the freeze ends; set by the authority in End or through
    /// SetResumeBlocks, and cleared after use.
    /// </summary>
    private static int[] resumeBlocks = new int[0];

    internal static void End(UltimateController c)
    {
        // Order matters here: Owner is cleared and the clock restored before blocks replay and
        // damage applies, so those calls run unfrozen and are not held again.
        if (Owner != c) return;
        // The authority decides who blocks on thaw and shares that list.
        if (Plugin.Authority)
        {
            // A player qualifies if not the caster, able to block now, and the last block press
            // came within 0.4 s of thaw: a press at 10.0 s with thaw at 10.3 s qualifies, one at
            // 9.5 s does not.
            resumeBlocks = PlayerManager.instance.players.Where(p => p != null && p != c.Data.player && CanBlock(p) && blockIntent.ContainsKey(p.playerID) && UnityEngine.Time.unscaledTime - blockIntent[p.playerID] <= 0.4f).Select(p => p.playerID).ToArray();
            Plugin.BroadcastFrozenBlocks(c, resumeBlocks);
        }
        Owner = null;
        // Unity's scale goes back to 1, while TimeHandler gets the last captured running values.
        UnityEngine.Time.timeScale = 1f;
        TimeHandler.timeScale = RunningScale;
        TimeHandler.deltaTime = RunningDelta;
        TimeHandler.fixedDeltaTime = RunningFixed;
        foreach (var pair in animators) if (pair.Key != null) pair.Key.updateMode = pair.Value;
        animators.Clear();
        foreach (var pair in heldInterpolation) if (pair.Key != null) pair.Key.interpolation = pair.Value;
        heldInterpolation.Clear();
        fixedActors.Clear();
        ammoAnchor = null;
        // While this flag is set, the replayed blocks are not sent as block messages.
        ResumingBlocks = true;
        try
        {
            foreach (int player in resumeBlocks)
            {
                var resumed = PlayerManager.instance.players.Find(x => x != null && x.playerID == player);
                // CanBlock is checked again because the list may have come through SetResumeBlocks
                // rather than this machine's own check.
                if (resumed != null && CanBlock(resumed))
                    resumed.data.block.DoBlockAtPosition(true, false, BlockTrigger.BlockTriggerType.None,
                        resumed.transform.position, false);
            }
        }
        finally
        {
            ResumingBlocks = false;
        }
        // The held hits are copied and the list is cleared, then each is applied in the order it
        // arrived.
        var hits = damage.ToArray();
        damage.Clear();
        blockIntent.Clear();
        resumeBlocks = new int[0];
        foreach (var d in hits) if (d.Target != null)
            d.Target.DoDamage(d.Amount, d.Position, d.Color, d.Weapon, d.Attacker, d.Removal, d.Lethal, false);
        // The release sound plays at the caster's position, or at the origin if the controller or
        // its data is gone.
        StrikeAudio.Release(c != null && c.Data != null ? (Vector2)c.Data.transform.position : Vector2.zero);
    }

    private static bool CanBlock(Player p)
    {
        // A player can block when alive, playing, not stunned or silenced, and the block counter
        // has reached its cooldown.
        return !p.data.dead && p.data.isPlaying && !p.data.isStunned && !p.data.isSilenced && p.data.block.counter >= p.data.block.Cooldown();
    }

    internal static void ClearAll()
    {
        // Held damage and block state are cleared before End, so the freeze ends with no held hits
        // applied and no blocks replayed; on the authority the broadcast list is empty.
        damage.Clear();
        blockIntent.Clear();
        resumeBlocks = new int[0];
        if (Active) End(Owner);
    }

    internal static void HoldDamage(HealthHandler target, Vector2 amount, Vector2 position, Color color,
        GameObject weapon, Player attacker, bool removal, bool lethal)
    {
        // The call's arguments are stored unchanged for End to replay.
        damage.Add(new Damage { Target = target, Amount = amount, Position = position, Color = color,
            Weapon = weapon, Attacker = attacker, Removal = removal, Lethal = lethal });
    }

    /// <summary>
    /// One held DoDamage call, as captured by HoldDamage.
    /// </summary>
    private sealed class Damage
    {
        internal HealthHandler Target;
        internal Vector2 Amount, Position;
        internal Color Color;
        internal GameObject Weapon;
        internal Player Attacker;
        internal bool Removal, Lethal;
    }

    // Every Update, FixedUpdate and LateUpdate declared on MonoBehaviours in the
    // game assembly.
    internal static IEnumerable<MethodBase> ActorFrames() =>
        from type in typeof(Player).Assembly.GetTypes()
        where typeof(MonoBehaviour).IsAssignableFrom(type) && !type.ContainsGenericParameters
        from method in AccessTools.GetDeclaredMethods(type)
        where !method.IsStatic && !method.IsAbstract && !method.ContainsGenericParameters && method.GetParameters().Length == 0 && method.ReturnType == typeof(void)
        where method.Name is "Update" or "FixedUpdate" or "LateUpdate"
        where method.GetMethodBody() != null
        select method;
}
