/*
 * Holds the arsenal's tuning numbers and formulas and each player's session state. Poll reads the
 * local owner's fire button and aim and sends them through Plugin.RequestArsenalInput, SetInput
 * stores what arrives, and Tick spends cooldown on Fire, which spawns rifle rounds or rockets and
 * broadcasts shot and state. Receive applies state updates in sequence and revision order. Clear
 * and the Harmony prefix keep the native gun from firing until the button is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace PeltaRio;
internal static class ArsenalRules
{
    internal const int RifleRounds = 30, RocketRounds = 3;
    internal const float RifleInterval = .1f, RocketInterval = 1f, TracerLife = .5f;
    internal const float RifleSpeedScale = 5f, RocketSpeed = 27f, RocketRadius = 9f;
    internal const float RifleRecoil = 45f, RocketRecoil = 180f, BlastForce = 1800f;
    internal const float MissileSmokeLife = 1.6f;
    /// <summary>
    /// Speed doubles each second from 27, holding at 110592 from twelve seconds on.
    /// </summary>
    internal static float RocketSpeedAt(float seconds)
    { return RocketSpeed * (float)Math.Pow(2, UltimateRules.Clamp(seconds, 0f, 12f)); }
    /// <summary>
    /// Integral of RocketSpeedAt: from 0 to 1 second, (54 − 27) / ln 2 ≈ 38.95 units.
    /// </summary>
    internal static float RocketTravel(float from, float to)
    { return (RocketSpeedAt(to) - RocketSpeedAt(from)) / (float)Math.Log(2); }
    /// <summary>
    /// Falls from 1800 at the centre to 30% at the edge, zero outside, tripled on the shooter;
    /// distance 4.5 in radius 9 gives 1170.
    /// </summary>
    internal static float Knockback(float distance, float radius, bool self) =>
        distance <= radius ? BlastForce * (1f - .7f * UltimateRules.Clamp(distance / radius, 0f, 1f)) * (self ? 3 : 1) : 0f;
    internal static float RifleDamage(float maxHP) => Math.Max(0f, maxHP) * .075f;
    /// <summary>
    /// From 70% of maximum health at the centre to 20% at the edge; distance 4.5 costs a 100-health
    /// target 45.
    /// </summary>
    internal static float RocketDamage(float maxHP, float distance) =>
        distance <= RocketRadius ? Math.Max(0f, maxHP) * (.7f - .5f * UltimateRules.Clamp(distance / RocketRadius, 0f, 1f)) : 0f;

    internal struct MaterialSpan
    {
        internal float A, B;
        internal MaterialSpan(float a, float b) { A = a; B = b; }
    }
    /// <summary>
    /// Clamps spans to 0..distance, drops empty ones, sorts by start and joins overlaps within
    /// 1e-5; currentEnd -1 means none open. Example: (1,2), (1.5,3), (4,5) with distance 4.5 give
    /// (1,3) and (4,4.5).
    /// </summary>
    internal static List<MaterialSpan> MergeMaterial(IEnumerable<MaterialSpan> spans, float distance)
    {
        float currentEnd = -1f, currentStart = 0f;
        var result = new List<MaterialSpan>();
        foreach (var span in spans.OrderBy(s => s.A))
        {
            float a = Math.Max(0f, span.A), b = Math.Min(distance, span.B);
            if (b <= a) continue;
            if (currentEnd < 0f) { currentStart = a; currentEnd = b; }
            else if (a <= currentEnd + 1e-5f) currentEnd = Math.Max(currentEnd, b);
            else { result.Add(new MaterialSpan(currentStart, currentEnd)); currentStart = a; currentEnd = b; }
        }
        if (currentEnd >= 0f) result.Add(new MaterialSpan(currentStart, currentEnd));
        return result;
    }
    /// <summary>
    /// Spends budget on each merged span in order. Example: budget 1, spans (2,2.6) and (3,4),
    /// distance 5: the first costs .6, the second needs 1 against .4, so travel is 3.4 and the
    /// result false.
    /// </summary>
    internal static bool ConsumeMaterial(IEnumerable<MaterialSpan> spans, float distance, ref float budget, out float travel)
    {
        travel = distance;
        foreach (var span in MergeMaterial(spans, distance))
        {
            float length = span.B - span.A;
            if (length > budget + 1e-5f) { travel = span.A + Math.Max(0f, budget); budget = 0f; return false; }
            budget = Math.Max(0f, budget - length);
        }
        return true;
    }
}
internal sealed class ArsenalState
{
    internal bool Active, Rocket, Held;
    internal int Ammo, Sequence, Revision, LastRevision, LastSequence;
    internal int Shots;
    internal float Cooldown, Flash, BasicSpeed;
    internal Vector2 Aim = Vector2.right;
    /// <summary>
    /// Set to the width of the player's main collider.
    /// </summary>
    internal float WallBudget;
    /// <summary>
    /// holdLife is how long the last SetInput still counts as held.
    /// </summary>
    float inputClock, holdLife;
    bool sentHeld;
    // The final shot keeps the lock until its button is released rather than
    // letting the native gun turn the same press back into a pistol round.
    internal bool AwaitingFireRelease;
    internal bool LocksNativeGun => Active || AwaitingFireRelease;
    /// <summary>
    /// Uses the strongest force of the first projectile prefab's MoveTransform, or 50 when it is
    /// missing or at most 1.
    /// </summary>
    internal static float ReadBasicSpeed(CharacterData d)
    {
        var gun = d.weaponHandler.gun;
        if (gun.projectiles != null && gun.projectiles.Length > 0)
        {
            var prefab = gun.projectiles[0].objectToSpawn;
            var move = prefab != null ? prefab.GetComponent<MoveTransform>() : null;
            if (move != null)
            {
                float speed = Mathf.Max(move.localForce.magnitude, move.worldForce.magnitude, move.velocity.magnitude);
                if (speed > 1f) return speed;
            }
        }
        return 50f;
    }

    internal void Start(UltimateController c, bool rocket)
    {
        Clear(c);
        Active = true; AwaitingFireRelease = false; Rocket = rocket; Ammo = rocket ? ArsenalRules.RocketRounds : ArsenalRules.RifleRounds;
        Sequence = c.State.CastSequence; LastSequence = Sequence; Shots = 0; Cooldown = 0; Revision = 0;
        inputClock = 0; sentHeld = false;
        BasicSpeed = ReadBasicSpeed(c.Data);
        WallBudget = c.Data.mainCol.bounds.size.x;
        Aim = c.Data.aimDirection.sqrMagnitude > .001f ? (Vector2)c.Data.aimDirection.normalized : Vector2.right;
        ArsenalPresentation.Ensure(c);
        StrikeAudio.Target();
    }

    internal void SetInput(bool held, Vector2 aim)
    {
        if (!Active) return;
        // Without fresh input within .4 seconds, Tick stops firing.
        Held = held; holdLife = .4f;
        // NaN, infinite or near-zero aims keep the previous Aim.
        if (aim.sqrMagnitude > .01f && !float.IsNaN(aim.x) && !float.IsNaN(aim.y) &&
            !float.IsInfinity(aim.x) && !float.IsInfinity(aim.y)) Aim = aim.normalized;
    }

    internal void Poll(UltimateController c, float dt)
    {
        if (c.Data.view == null || !c.Data.view.IsMine || c.Data.input.controlledElseWhere) return;
        // After a session ends, the lock lasts until the fire button is up.
        if (!Active) { if (c.Data.playerActions == null || !c.Data.playerActions.Fire.IsPressed) AwaitingFireRelease = false; return; }
        bool held = !WorldFreeze.Frozen(c.Data) && c.AliveInBattle && !c.Data.isStunned && !c.Data.isSilenced &&
            !GameManager.lockInput && c.Data.playerActions != null && c.Data.playerActions.Fire.IsPressed;
        Vector2 aim = c.Data.input.aimDirection;
        // With no device, aim runs from the hand to the mouse cursor in world space.
        if (c.Data.playerActions != null && c.Data.playerActions.Device == null)
        {
            var camera = MainCam.instance != null ? MainCam.instance.cam : Camera.main;
            if (camera != null) aim = (Vector2)camera.ScreenToWorldPoint(new Vector3(Input.mousePosition.x, Input.mousePosition.y,
                -camera.transform.position.z)) - (Vector2)c.Data.hand.position;
        }
        if (aim.sqrMagnitude < .001f) aim = Aim;
        // Sends every .05 seconds and at once when held changes, keeping the receiver's holdLife
        // fresh.
        if ((inputClock -= dt) <= 0f || held != sentHeld)
        { inputClock = .05f; sentHeld = held; Plugin.RequestArsenalInput(c, held, aim); }
        Aim = aim.normalized;
    }

    internal void Tick(UltimateController c, float dt)
    {
        Flash = Math.Max(0f, Flash - dt);
        if (!Active) return;
        if (!c.AliveInBattle || !c.IsArsenal) { Clear(c); return; }
        if (WorldFreeze.Active) return;
        Cooldown -= dt; holdLife -= dt;
        // Idle cooldown stops at zero, so idle time is not banked. While firing it may go
        // negative: with interval .1 and dt .25 it goes -.25, -.15, -.05, .05 over three shots.
        if (!Plugin.Authority || !Held || holdLife <= 0f || c.Data.isStunned || c.Data.isSilenced || GameManager.lockInput)
            Cooldown = Mathf.Max(0f, Cooldown);
        // Several frames may arrive at once, but at most three shots are fired per tick.
        else for (int i = 0; i < 3 && Active && Cooldown <= .0001f; i++) Fire(c);
    }

    internal bool Fire(UltimateController c)
    {
        if (!Plugin.Authority || !Active || Ammo <= 0 || Cooldown > .0001f || WorldFreeze.Active) return false;
        var pose = ArsenalPresentation.Pose(c);
        var muzzle = ArsenalPresentation.SafeMuzzle(c, pose.Muzzle);
        // Sequence 7's third shot gets id 703.
        int id = Sequence * 100 + ++Shots;
        // Adding to the remaining cooldown keeps any overshoot, holding the rate steady over
        // uneven frames.
        Ammo--; Cooldown += Rocket ? ArsenalRules.RocketInterval : ArsenalRules.RifleInterval; Flash = .07f;
        if (Rocket) StrikeWorld.StartLauncher(c, muzzle, Aim, id, c.Data.maxHealth * .5f, 0f);
        else
        {
            ArsenalProjectiles.Spawn(c, id, muzzle, Aim, BasicSpeed * ArsenalRules.RifleSpeedScale, WallBudget, 0f);
        }
        Plugin.BroadcastArsenalShot(c, id, muzzle, Aim, BasicSpeed * ArsenalRules.RifleSpeedScale, WallBudget, c.Data.maxHealth * .5f);
        c.Data.healthHandler.CallTakeForce(-Aim * (Rocket ? ArsenalRules.RocketRecoil : ArsenalRules.RifleRecoil),
            ForceMode2D.Impulse, true, true, 0f);
        if (Ammo == 0) Clear(c);
        Plugin.BroadcastArsenalState(c);
        return true;
    }

    internal void Clear(UltimateController c)
    {
        // A session that ended while the primary input was still down must
        // not finish as a native shot on the transition frame.
        if (Active)
        {
            // Only the local owner waits, since only its Poll clears the flag.
            AwaitingFireRelease = c.Data.view != null && c.Data.view.IsMine;
            c.SuppressPrimaryUntil = Mathf.Max(c.SuppressPrimaryUntil, Time.unscaledTime + .15f);
        }
        Active = false; Ammo = 0; Held = false; holdLife = 0f;
        ArsenalPresentation.Restore(c);
    }

    internal void Receive(UltimateController c, int sequence, int revision, int tier, int ammo)
    {
        // Older sequences, or non-newer revisions within one, are ignored.
        if (sequence < LastSequence || (sequence == LastSequence && revision <= LastRevision)) return;
        bool newRelease = sequence != LastSequence || !Active;
        // Tier 0 ends the session; 1 is rifle, 2 rocket.
        if (tier == 0)
        {
            Clear(c);
            Sequence = sequence; LastSequence = sequence; LastRevision = revision; return;
        }
        if (newRelease) { c.State.Receive(0f, 0f, sequence); Start(c, tier == 2); }
        Sequence = sequence; LastSequence = sequence; LastRevision = revision;
        // Ammo is clamped to the tier's magazine; zero leaves the session inactive.
        Ammo = Mathf.Clamp(ammo, 0, tier == 2 ? ArsenalRules.RocketRounds : ArsenalRules.RifleRounds);
        Rocket = tier == 2;
        Active = Ammo > 0;
    }
}
[HarmonyLib.HarmonyPatch(typeof(Gun), "Attack")]
internal static class ArsenalNativeWeaponLock
{
    /// <summary>
    /// Skips Gun.Attack, reporting no attack, while the owner's arsenal locks the native gun.
    /// </summary>
    static bool Prefix(Gun __instance, ref bool __result)
    {
        var actor = WorldFreeze.Character(__instance);
        var c = actor != null ? actor.GetComponent<UltimateController>() : null;
        if (c == null || !c.Arsenal.LocksNativeGun) return true;
        __result = false; return false;
    }
}
