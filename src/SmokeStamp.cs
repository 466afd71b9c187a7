/*
 * Lays smoke puff records along one moved segment, each with a position, heading, birth time and
 * seed.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Photon.Pun;

namespace PeltaRio
{
    internal sealed class SmokeStamp
    {
        internal Vector2 Position, Direction;
        internal float Born;
        internal int Seed;
        internal static void Emit(List<SmokeStamp> list, Vector2 from, Vector2 to, float start, float end, float spacing, float interval, int seed)
        {
            float length = Vector2.Distance(from, to); if (length < .001f) return;
            // Long moves and long time spans both add stamps: length 3 at spacing 0.5 gives 6, and
            // span 0.2 at interval 0.05 gives 4, so 6, capped at 128.
            int count = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(length / spacing, (end - start) / interval)), 1, 128);
            Vector2 direction = (to - from).normalized;
            // Starting at i = 1 leaves out from, so chained segments do not repeat their shared
            // point.
            for (int i = 1; i <= count; i++) { float t = i / (float)count; list.Add(new SmokeStamp { Position = Vector2.Lerp(from, to, t), Direction = direction, Born = Mathf.Lerp(start, end, t), Seed = seed * 7919 + Mathf.RoundToInt(Mathf.Lerp(start, end, t) * 12000) }); }
        }
    }
}
