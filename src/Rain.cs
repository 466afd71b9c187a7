/*
 * Builds the Rain ultimate's falling-bullet paths and its synthesized sounds. RainRules.Plan turns
 * a seed and an arena box into one constant-acceleration path per bullet, each solved so the
 * bullet reaches its target x just as it falls to a shared impact height. RainSoundDesign.Make
 * renders a stereo clip for each sound kind from white noise, sine partials and chained biquad
 * filters, then scales the clip down to a fixed peak.
 */
using System;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PeltaRio
{
    /// <summary>
    /// Position, velocity and acceleration at time zero; XAt and YAt give the position t seconds
    /// later, and XAt(TargetTime) lands on TargetX.
    /// </summary>
    internal struct RainPlan
    {
        internal float X, Y, VX, VY, AX, AY, Spawn, TargetX, TargetTime;
        internal float XAt(float t) => X + VX * t + AX * t * t * 0.5f;
        internal float YAt(float t) => Y + VY * t + AY * t * t * 0.5f;
    }

    internal static class RainRules
    {
        internal const float CastTime = 0.5f;
        internal const float DrillSpeed = 6f;
        internal const float DrillBudget = 7f;
        internal static RainPlan[] Plan(int count, float left, float right, float bottom, float top, int seed)
        {
            float[] x = UltimateRules.RainPositions(count, left, right, seed);
            RainPlan[] result = new RainPlan[count];
            // Impact height sits 40% of the way up the box: bottom 0 and top 20 give 8.
            float impactY = bottom + (top - bottom) * 0.40f;
            for (int i = 0; i < count; i++)
            {
                int d = seed + i * 991;
                float u = (x[i] - left) / (right - left);
                // Scales sideways drift by place across the span: u 0.5 gives 1 and the edges give
                // 0.12, so bullets near the sides curve less.
                float side = 0.12f + 0.88f * (float)Math.Sin(Math.PI * u);
                float y = top + 0.5f + UMath.Noise(d + 7) * 5.5f;
                float vy = -48f - UMath.Noise(d + 13) * 20f, ay = -12f - UMath.Noise(d + 17) * 12f;
                // Positive root of y + vy·t + ay·t²/2 = impactY; vy and ay are both negative, so
                // numerator and divisor are both negative. Example: vy -48, ay -12 and a drop of
                // 10 give (48 - √2544) / -12 ≈ 0.20 s.
                float time = (-vy - (float)Math.Sqrt(vy * vy - 2f * ay * (y - impactY))) / ay;
                float vx = (UMath.Noise(d + 23) - 0.5f) * 36f * side, ax = (UMath.Noise(d + 29) - 0.5f) * 52f * side;
                // X is moved back by the drift covered in time, so the path ends on TargetX;
                // spawns step 0.031 s per index plus jitter and are floored at 0.
                result[i] = new RainPlan { X = x[i] - vx * time - ax * time * time * 0.5f, Y = y, VX = vx, VY = vy, AX = ax, AY = ay, Spawn = Math.Max(0f, i * 0.031f + (UMath.Noise(d + 37) - 0.5f) * 0.26f), TargetX = x[i], TargetTime = time };
            }
            return result;
        }
    }

    internal static class RainSoundDesign
    {
        internal const int Rate = 44100;
        /// <summary>
        /// Returns interleaved stereo at Rate, with left samples at even indices; the Random seed
        /// depends only on kind and variation, so the same arguments give the same clip.
        /// </summary>
        internal static float[] Make(RainSoundKind kind, int variation = 0, bool upgraded = false)
        {
            double length = kind == RainSoundKind.Cast ? .50 : kind == RainSoundKind.Explosion ? .65 : kind == RainSoundKind.Drill ? .40 : .18;
            int n = (int)(Rate * length), state = 17077 + variation * 997 + (int)kind * 3109;
            float[] data = new float[n * 2]; System.Random random = new System.Random(state);
            // Each Filter keeps its own state, so each stream needs its own instance, which is why
            // the two outputs get separate DC filters.
            Filter highPass = new Filter(1100, true), mouth = new Filter(7200), body = new Filter(kind == RainSoundKind.Explosion ? 1800 : 500), boom = new Filter(kind == RainSoundKind.Explosion ? 180 : 120, true), cutter = new Filter(2600, true), chip = new Filter(9500), dcA = new Filter(28, true), dcB = new Filter(28, true);
            double peak = 0, lp = 0; double[] phase = new double[24]; int[] tone = new int[24]; for (int i = 0; i < 24; i++) { phase[i] = random.NextDouble() * 6.2831853; tone[i] = 55 + random.Next(700); }
            for (int k = 0; k < n; k++)
            {
                // Three bands from one noise sample: high spans 1100–7200 Hz, low runs body's
                // low-pass then boom's high-pass, and cut spans 2600–9500 Hz.
                double t = k / (double)Rate, core = random.NextDouble() * 2 - 1, high = mouth.Run(highPass.Run(core)), low = boom.Run(body.Run(core)), cut = chip.Run(cutter.Run(core));
                // l and r both feed both channels; only randomness enters with opposite sign,
                // which gives the stereo width.
                double l = 0, r = 0, randomness = 0;
                if (kind == RainSoundKind.Cast)
                {
                    // swell climbs to 1 at 0.43 s; gate holds 1 until 0.455 s and then falls
                    // linearly to 0 at 0.477 s.
                    double swell = Math.Pow(Math.Min(1, t / .43), 1.8), gate = t < .455 ? 1 : Math.Max(0, (.477 - t) / .022);
                    double smooth = 1 - Math.Exp(-2 * Math.PI * (600 + swell * 4200) / Rate); lp += (core - lp) * smooth;
                    l = (core - lp) * swell * .13 * gate;
                    foreach (double d in new[] {0, .115, .255, .375}) { double q = t - d; if (q >= 0 && q <= .09) l += (high * .28 + Math.Sin(2 * Math.PI * (1250 * q + 2700 * q * q)) * .10) * Math.Exp(-q * 65) * (1 - Math.Exp(-q * 1800)); }
                    r = .12 * Math.Sin(2 * Math.PI * 62 * t) * Math.Exp(-t * 22) + .10 * Math.Sin(2 * Math.PI * 78 * t) * Math.Exp(-Math.Pow((t - .385) / .038, 2));
                    randomness = cut * swell * .035 * gate; if (upgraded) l += low * .14 * swell * gate;
                }
                else if (kind == RainSoundKind.Drill)
                {
                    // Every Drill term completes a whole number of cycles over length, so the last
                    // sample meets the first without a jump; Drill also skips the fade ramp and
                    // the DC filters.
                    double drive = Math.Sin(2 * Math.PI * 48 * t / length) * .05;
                    for (int i = 0; i < 24; i++) l += Math.Sin(2 * Math.PI * tone[i] * t / length + phase[i]) * .008;
                    l = (l + drive) * (.75 + .25 * Math.Cos(2 * Math.PI * 7 * t / length));
                    randomness = l * .07 * Math.Sin(2 * Math.PI * 3 * t / length);
                }
                else if (kind == RainSoundKind.Explosion)
                {
                    l = (1 - Math.Exp(-t * 1700)) * (high * .42 * Math.Exp(-t * 55) + low * 1.45 * Math.Exp(-t * 12));
                    l += Math.Sin(2 * Math.PI * 880 * t) * Math.Exp(-t * 65) * .08;
                    r = .22 * Math.Sin(2 * Math.PI * (46 * t + 1.62 * (1 - Math.Exp(-t / .045)))) * Math.Exp(-t * 13) * (1 - Math.Exp(-t * 400));
                    foreach (double d in new[] {.035, .092, .173, .265}) { double q = t - d; if (q >= 0) l += high * .10 * Math.Exp(-q * 70); }
                    randomness = cut * .17 * Math.Exp(-t * 7) * (1 - Math.Exp(-t * 45));
                }
                else
                {
                    l = (1 - Math.Exp(-t * 1700)) * (high * .38 * Math.Exp(-t * 95) + low * .65 * Math.Exp(-t * 38));
                    l += Math.Sin(2 * Math.PI * 1530 * t) * Math.Exp(-t * 65) * .08;
                }
                // tanh soft-clips only l; ramp fades in over 1.5 ms and out over the last 12 ms.
                l = Math.Tanh(l * 1.7) * .6; double ramp = kind == RainSoundKind.Drill ? 1 : Math.Min(1, t / .0015) * Math.Min(1, (length - t) / .012);
                double outL = (l + r + randomness) * ramp, outR = (l + r - randomness * .8) * ramp;
                if (kind != RainSoundKind.Drill) { outL = dcA.Run(outL); outR = dcB.Run(outR); }
                data[k * 2] = (float)outL; data[k * 2 + 1] = (float)outR;
                peak = Math.Max(peak, Math.Max(Math.Abs(outL), Math.Abs(outR)));
            }
            // Scales down only: a peak of 0.9 gives a factor of 0.8, and a peak at or under 0.72
            // leaves the clip alone.
            double limit = peak > .72 ? .72 / peak : 1;
            for (int i = 0; i < data.Length; i++) data[i] *= (float)limit;
            return data;
        }
        private sealed class Filter
        {
            private readonly double b0, b1, b2, a1, a2; private double z1, z2;
            /// <summary>
            /// Second-order low- or high-pass; q 0.707 gives a flat Butterworth passband.
            /// </summary>
            internal Filter(double hz, bool high = false, double q = .707)
            { double w = 2 * Math.PI * hz / Rate, c = Math.Cos(w), alpha = Math.Sin(w) / (2 * q), div = 1 + alpha; b0 = (high ? 1 + c : 1 - c) * .5 / div; b1 = (high ? -(1 + c) : 1 - c) / div; b2 = b0; a1 = -2 * c / div; a2 = (1 - alpha) / div; }
            internal double Run(double x) { double y = b0 * x + z1; z1 = b1 * x - a1 * y + z2; z2 = b2 * x - a2 * y; return y; }
        }
    }
}
