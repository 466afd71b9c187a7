/*
 * Holds the pure numbers behind ultimate charge and damage, plus UltimateState, the per-player
 * charge and windup tracker. The helpers pass input through Finite or Clamp so NaN and infinity
 * cannot leak into results. UltimateState gains charge through Add up to 100, spends all of it in
 * Begin to start a windup that Tick counts down, and Receive overwrites it with clamped values.
 */
using System;

namespace PeltaRio;

internal static class UltimateRules {
    internal const float Radius = 18f;
    internal const float Windup = 1f;
    internal const float DealCharge = 10f;
    internal const float ReceiveCharge = 10f;
    internal const float FinalBlowCharge = 5f;
    internal const float DeathCharge = 10f;

    /// <summary>
    /// Each full 0.25 of life steal lowers the rate by one, capped at five: 0.6 floors 2.4 to 2,
    /// giving 8. The epsilon keeps exact multiples from flooring one lower through float error.
    /// </summary>
    internal static float DamageRate(float lifeSteal) { return DealCharge - Math.Min(5, (int)Math.Floor(Math.Max(0f, Finite(lifeSteal)) / .25f + 0.00001f)); }
    internal static float ChargeScale(bool rain, bool upgraded) { return rain ? (upgraded ? 0.8f : 2f) : 1f; }
    internal static float RainDamage(float magazine, bool upgraded) { return magazine * (upgraded ? .25f : 1f / 3f); }
    internal static float[] RainPositions(int count, float left, float right, int seed) {
        // Splits count across 25 equal sections, with extra points going to the sections where
        // floor((s+1)·extra/25) steps up: count 27 gives base 1 and extra 2, with sections 12 and
        // 24 taking two.
        var result = new float[count]; int r = 0, baseCount = count / 25, extra = count % 25;
        for (int section = 0; section < 25; section++) {
            int sectionCount = baseCount + ((section + 1) * extra / 25 - section * extra / 25);
            for (int i = 0; i < sectionCount; i++) {
                // Each point sits at its slot centre within the section, jittered by up to ±0.45
                // slot from Noise, and each point gets its own noise input.
                float offset = (i + .5f + (UMath.Noise(seed + r * 173) - .5f) * .9f) / sectionCount;
                result[r++] = left + (right - left) * (section + offset) / 25f;
            }
        }
        return result;
    }

    internal static float Finite(float value, float fallback = 0f) { return float.IsNaN(value) || float.IsInfinity(value) ? fallback : value; }
    /// <summary>
    /// Non-finite values fall to min, not to zero.
    /// </summary>
    internal static float Clamp(float value, float min, float max) { return Math.Max(min, Math.Min(max, Finite(value, min))); }
    internal static float MagazineDamage(float bulletDamage, int maxAmmo) {
        return Clamp(bulletDamage, 0f, 1000000f) * Math.Max(1, Math.Min(10000, maxAmmo));
    }
    internal static float BlastDamage(float magazineDamage, float distance, float radius) {
        if (float.IsNaN(distance) || float.IsInfinity(distance) || float.IsNaN(radius) || float.IsInfinity(radius) || float.IsNaN(magazineDamage) || float.IsInfinity(magazineDamage)) return 0f;
        if (radius <= 0f || distance > radius || magazineDamage <= 0f) return 0f;
        float weight = Clamp(distance / radius, 0f, 1f);
        // Falls linearly from 2/3 of the magazine at the centre to 0.1 at the edge: distance 9 of
        // radius 18 gives 0.6667 − 0.2833 ≈ 0.383.
        return magazineDamage * (2f / 3f - 0.56666666f * weight);
    }
    internal static float DamageCharge(float actualLoss, float victimMaxHealth, bool receiving, float lifeSteal = 0f) {
        float rate = DamageRate(lifeSteal);
        // Charge is the loss as a fraction of victim max health times the rate, with max health
        // below 1 counting as 1: losing 25 of 100 at rate 10 gives 2.5.
        return Clamp(actualLoss, 0f, 10000000000f) / Math.Max(1f, Finite(victimMaxHealth, 1f)) * rate;
    }

    /// <summary>
    /// Owned cards are never offered; ultimates are offered only when none is owned, and other
    /// cards only when their base matches the owned ultimate.
    /// </summary>
    internal static bool CanOffer(bool candidateIsUltimate, string candidateBase, string ownedUltimate, bool alreadyOwned) {
        if (alreadyOwned) return false;
        if (candidateIsUltimate) return string.IsNullOrEmpty(ownedUltimate);
        return !string.IsNullOrEmpty(candidateBase) && candidateBase == ownedUltimate;
    }
}

internal sealed class UltimateState {
    internal float Charge { get; private set; }
    internal float WindupRemaining { get; private set; }
    internal bool Ready { get { return Charge >= 100f && !Casting; } }
    internal bool Casting { get { return WindupRemaining > 0f; } }
    internal int CastSequence { get; private set; }

    internal bool Add(float amount, float multiplier) {
        if (amount <= 0f) return false;
        float before = Charge;
        // The multiplier is clamped to 0..10000 and the total to 0..100; the return value says
        // whether charge actually moved, so a full bar reports false.
        Charge = UltimateRules.Clamp(Charge + UltimateRules.Finite(amount) * UltimateRules.Clamp(multiplier, 0f, 10000f), 0f, 100f);
        return Charge != before;
    }
    internal bool Begin(float duration = UltimateRules.Windup) {
        if (!Ready) return false;
        Charge = 0f;
        WindupRemaining = duration;
        CastSequence++;
        return true;
    }
    internal bool Tick(float dt) {
        if (!Casting) return false;
        // Negative or non-finite dt counts as zero, so the windup never grows; true is returned on
        // the call that reaches zero, after which Casting is false.
        WindupRemaining = Math.Max(0f, WindupRemaining - Math.Max(0f, UltimateRules.Finite(dt)));
        return WindupRemaining <= 0f;
    }
    internal void Cancel() { WindupRemaining = 0f; }
    internal void Reset() { Charge = 0f; WindupRemaining = 0f; CastSequence = 0; }
    /// <summary>
    /// Remote windup is capped at 2 seconds and the sequence is floored at zero.
    /// </summary>
    internal void Receive(float charge, float remaining, int sequence) { Charge = UltimateRules.Clamp(charge, 0f, 100f); WindupRemaining = UltimateRules.Clamp(remaining, 0f, 2f); CastSequence = Math.Max(0, sequence); }
}
