/*
 * Sends ultimate damage over the network and applies it locally. Deliver runs only on the
 * authority: it assigns an id, packs options into bit flags, broadcasts them, then calls Receive
 * itself. Receive ignores ids it has already seen, then either applies instant damage or queues a
 * damage-over-time packet on the victim's controller, which Tick spends each frame. Every hit
 * carries a per-attacker marker GameObject from Source so patches can recognize ultimate damage by
 * its UltimateDamageOrigin component. Clear resets the id counter and the seen set.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PeltaRio;

internal static class UltimateDamage {
    private static int serial;
    private static readonly HashSet<int> Received = new HashSet<int>();

    internal static bool IsUltimate(GameObject weapon) { return weapon != null && weapon.GetComponent<UltimateDamageOrigin>() != null; }
    /// <summary>
    /// Lazily creates and caches up to three markers per attacker (reflection, supernova primary,
    /// plain), each parented to the attacker; reflection takes precedence over supernovaPrimary.
    /// </summary>
    internal static GameObject Source(Player attacker, bool supernovaPrimary = false, bool reflection = false) {
        UltimateController source = UltimateController.Get(attacker);
        if (reflection) {
            if (source.ReflectedDamageSource == null) {
                source.ReflectedDamageSource = new GameObject("Ultimate thorns (no recursion / charge)");
                source.ReflectedDamageSource.transform.SetParent(attacker.transform, false);
                source.ReflectedDamageSource.AddComponent<UltimateDamageOrigin>().Reflection = true;
            }
            return source.ReflectedDamageSource;
        }
        if ((supernovaPrimary ? source.SuperDamageSource == null : source.UltDamageSource == null)) {
            GameObject marker = new GameObject(supernovaPrimary ? "Supernova primary damage" : "Ultimate damage (no charge)");
            marker.transform.SetParent(attacker.transform, false);
            marker.AddComponent<UltimateDamageOrigin>().SupernovaPrimary = supernovaPrimary;
            if (supernovaPrimary) source.SuperDamageSource = marker; else source.UltDamageSource = marker;
        }
        return supernovaPrimary ? source.SuperDamageSource : source.UltDamageSource;
    }
    internal static void Deliver(CharacterData victim, Player attacker, float amount, float duration = 0f, bool glow = false, bool supernovaPrimary = false, bool voidDamage = false, bool reflection = false, bool allowSelf = false) {
        // Self-hits are dropped unless allowSelf is set, and so are zero, negative, NaN or
        // infinite amounts.
        if (!Plugin.Authority || victim == null || attacker == null || victim.player == attacker && !allowSelf || amount <= 0f || float.IsNaN(amount) || float.IsInfinity(amount)) return;
        int id = ++serial;
        // Flag bits are 1 glow, 2 supernova primary, 4 void, 8 reflection and 16 allow self;
        // Receive decodes these same bits.
        int flags = (glow ? 1 : 0) | (supernovaPrimary ? 2 : 0) | (voidDamage ? 4 : 0) | (reflection ? 8 : 0) | (allowSelf ? 16 : 0);
        Plugin.BroadcastDamage(victim.player.playerID, attacker.playerID, amount, duration, flags, id);
        Receive(victim.player, attacker, amount, duration, flags, id, 0f);
    }
    internal static void Receive(Player victim, Player attacker, float amount, float duration, int flags, int id, float age) {
        // HashSet.Add returns false for an id already seen, so a repeated or echoed packet applies
        // only once.
        if (victim == null || attacker == null || victim == attacker && (flags & 16) == 0 || !Received.Add(id)) return;
        CharacterData data = victim.data;
        if (data.dead || !data.isPlaying || data.healthHandler.isRespawning) return;
        if (duration > 0f) {
            bool glow = (flags & 1) != 0;
            if (!glow && data.block.IsBlocking()) return;
            // Glow always splits into 8 ticks; otherwise there is one tick per started quarter
            // second, so a duration of 1 gives 4 ticks of amount/4 every 0.25 s, and 0.1 gives a
            // single tick.
            int ticks = glow ? 8 : Mathf.Max(1, Mathf.CeilToInt(duration / 0.25f));
            float interval = duration / ticks;
            // Subtracting age brings the first tick forward by time already elapsed, floored at
            // 0.001 so it stays positive.
            UltimateController.Get(victim).DamagePackets.Add(new UltimateDamagePacket {
                Attacker = attacker, Interval = interval, Next = Mathf.Max(0.001f, interval - age), Ticks = ticks, TickDamage = amount / ticks, Remaining = duration, Glow = glow, Void = (flags & 4) != 0, Reflection = (flags & 8) != 0,
            });
        }
        else data.healthHandler.TakeDamage(Vector2.up * amount, data.transform.position, (flags & 2) != 0 ? new Color(0.75f, 0.2f, 1f) : Color.white, Source(attacker, (flags & 2) != 0, (flags & 8) != 0), attacker, true, false);
    }
    internal static void Tick(UltimateController c, float dt) {
        if (c.Data.dead || c.Data.healthHandler.isRespawning) { c.DamagePackets.Clear(); return; }
        if (!c.AliveInBattle) return;
        // Iterates backwards so RemoveAt does not skip the following packet.
        for (int i = c.DamagePackets.Count - 1; i >= 0; i--) {
        UltimateDamagePacket p = c.DamagePackets[i];
        p.Next -= dt; p.Remaining -= dt;
        // The while loop lets a long frame fire several overdue ticks, and Next += Interval keeps
        // the schedule from drifting.
        while (p.Next <= 0f && p.Ticks > 0 && !c.Data.dead) {
            p.Next += p.Interval; p.Ticks--;
            if (p.Attacker != null && (!p.Void || !RainDotProfile.VoidImmune(c.Data))) c.Data.healthHandler.DoDamage(Vector2.up * p.TickDamage, c.Data.transform.position, new Color(0.75f, 0.25f, 1f), Source(p.Attacker, false, p.Reflection), p.Attacker, true, true, true);
        }
        if (p.Ticks <= 0) c.DamagePackets.RemoveAt(i);
        }
        // While any glow packet remains, the skin blinks purple every 0.14 s.
        if (c.DamagePackets.Exists(p => p.Glow)) {
            c.DecayFlash -= dt;
            if (c.DecayFlash <= 0f) { c.DecayFlash = 0.14f; PlayerSkinHandler skin = c.Data.GetComponentInChildren<PlayerSkinHandler>(); if (skin != null) skin.BlinkColor(new Color(0.7f, 0.2f, 1f)); }
        }
    }
    internal static void Clear() {
        Received.Clear();
        serial = 0;
    }
}
