/*
 * Holds two groups of code. NukeAudio builds warning tones sample by sample on first use and plays
 * them through one persistent 2D AudioSource, while blasts are played through RecordedAudio. The
 * rest follows block actions started inside a PeekBlockScope. Patches on Block wrap its coroutines
 * so later steps still run inside the scope, and keep the first default block in scope from
 * setting the cooldown. Attacks spawned in scope are tagged with the scope's sequence. When a
 * tagged explosion deals damage, the normal CallTakeDamage is replaced by
 * Plugin.RequestProcDamage, credited to the spawner.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PeltaRio
{
    internal static class NukeAudio
    {
        static AudioSource source;
        static AudioClip warning;
        static AudioClip explosion;
        static AudioClip superWarning;
        static AudioClip superExplosion;

        /// <summary>
        /// The shared source and clips are built once; later calls return at the null check.
        /// DontDestroyOnLoad keeps them across scene loads, and spatialBlend 0 plays them at the
        /// same loudness wherever the player stands.
        /// </summary>
        static void Ensure()
        {
            if (source != null)
            {
                return;
            }
            var root = new GameObject("Kestrel's reactor charge and recorded blast audio");
            UnityEngine.Object.DontDestroyOnLoad(root);
            source = root.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            source.volume = 0.55f;
            warning = Make(false);
            explosion = RecordedAudio.Clip("nuke-blast");
            superWarning = MakeSuper(false);
            superExplosion = RecordedAudio.Clip("supernova-blast");
        }

        internal static void Warning(bool supernova = false)
        {
            Ensure();
            // The supernova warning plays at volume scale 0.8 and the normal one at 0.38.
            source.PlayOneShot(supernova ? superWarning : warning, supernova ? 0.8f : 0.38f);
        }

        internal static void Explosion(bool supernova = false)
        {
            RecordedAudio.Play(supernova ? "supernova-blast" : "nuke-blast", supernova ? 0.92f : 0.86f);
        }

        /// <summary>
        /// Fills a mono 44100 Hz clip one sample at a time; the warning variant lasts 2 s, which is
        /// 88200 samples. The fixed seed makes the noise, and so the whole clip, identical every
        /// time it is built.
        /// </summary>
        static AudioClip MakeSuper(bool blast)
        {
            int n = (int)(44100f * (blast ? 3f : 2f));
            var data = new float[n];
            var r = new System.Random(blast ? 517 : 911);
            double low = 0;
            for (int i = 0; i < n; i++)
            {
                double t = i / 44100.0;
                double white = r.NextDouble() * 2.0 - 1.0;
                low += (white - low) * 0.025;
                double value;
                if (!blast)
                {
                    // Phase is the integral of frequency, so the pitch is 120 + 360t + 255t² Hz.
                    // It rises from 120 Hz at t = 0 to 120 + 720 + 1020 = 1860 Hz at t = 2 s.
                    double approach = 120 * t + 180 * t * t + 85 * t * t * t;
                    // A quarter-level partial at 2.01 times the pitch adds slight beating.
                    // Loudness grows from 0.06 to 0.34 across the clip, with a fade-in over the
                    // first 1/35 s.
                    value = (System.Math.Sin(2 * System.Math.PI * approach)
                        + 0.25 * System.Math.Sin(2 * System.Math.PI * approach * 2.01)) * (0.06 + 0.14 * t)
                        * System.Math.Min(1.0, t * 35.0);
                    // Each entry starts a 160 ms click made of noise plus a tone falling from 1650
                    // Hz to about 786 Hz at u = 0.16. It decays by exp(-65u), so about 0.35 of its
                    // strength remains after 16 ms.
                    double[] strikes = { 0.0, 0.30, 0.63, 1.02, 1.32, 1.54, 1.72 };
                    foreach (double center in strikes)
                    {
                        double u = t - center;
                        if (u >= 0 && u < 0.16)
                        {
                            double sharp = 0.30 * System.Math.Sin(2 * System.Math.PI
                                * (1650 * u - 2700 * u * u));
                            value += (0.22 * white + sharp) * System.Math.Exp(-u * 65.0);
                        }
                    }
                    // A low sweep starting at 70 Hz, scaled by (t/2)³: silent at the start, 1/8
                    // strength at 1 s and full at 2 s.
                    value += 0.16 * System.Math.Sin(2 * System.Math.PI * (70 * t + 12 * t * t))
                        * System.Math.Pow(t / 2.0, 3.0);
                    // Ramps linearly to zero between 1.86 s and 1.93 s; after that Max holds it at
                    // zero, so the clip ends in silence without a click.
                    if (t > 1.86) value *= System.Math.Max(0.0, (1.93 - t) / 0.07);
                }
                else
                {
                    double pressure = 1 - System.Math.Exp(-t * 500.0);
                    double sub = 0.5 * System.Math.Sin(2 * System.Math.PI * (37 * t + 24 * (1 - System.Math.Exp(-t * 8)))) * System.Math.Exp(-t * 2.3);
                    double first = low * 2.1 * System.Math.Exp(-t * 1.7);
                    double crack = white * 0.42 * System.Math.Exp(-t * 28.0);
                    double secondary = 0.20 * System.Math.Sin(2 * System.Math.PI * (180 * t + 400 * t * t)) * System.Math.Exp(-t * 9.0);
                    double debris=t>0.18?white * 0.15 * System.Math.Exp(-(t-0.18)*12.0):0.0;
                    value = pressure * (sub + first + crack + secondary + debris);
                }
                // Tanh soft-clips the sum, and the 0.8 factor keeps every sample within ±0.8.
                data[i] = (float)(System.Math.Tanh(value * 1.5) * 0.8);
            }
            var clip = AudioClip.Create(blast ? "Supernova rupture / sub drop" : "Supernova precision charge / stutter / vacuum", n, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// The 22050 Hz counterpart; the warning variant lasts 1 s, which is 22050 samples.
        /// </summary>
        static AudioClip Make(bool blast)
        {
            int n = (int)(22050f * (blast ? 2.7f : 1f));
            var data = new float[n];
            var r = new System.Random(blast ? 1703 : 903);
            float lowpass = 0;
            for (int i = 0; i < n; i++)
            {
                double t = i / 22050.0;
                double white = r.NextDouble() * 2.0 - 1.0;
                lowpass += ((float)white - lowpass) * (blast ? 0.035f : 0.1f);
                double value;
                if (blast)
                {
                    double crack = 1 - System.Math.Exp(-t * 180.0);
                    double tail = System.Math.Exp(-t * 2.7);
                    double oscillation = System.Math.Sin(2 * System.Math.PI * (42 * t + 13 * (1 - System.Math.Exp(-t * 7))));
                    value = crack * (oscillation * 0.44 * tail
                        + lowpass * 2.0 * System.Math.Exp(-t * 1.9)
                        + white * 0.3 * System.Math.Exp(-t * 15));
                }
                else
                {
                    // The pitch rises as 170 + 700t Hz, from 170 to 870 Hz, and amplitude grows
                    // from 0.13 to 0.31. The tone fades in over the first 1/12 s and out over the
                    // last 40 ms.
                    value = (0.13 + t * 0.18) * System.Math.Sin(2 * System.Math.PI * (170 * t + 350 * t * t))
                        * System.Math.Min(1.0, t * 12.0) * System.Math.Min(1.0, (1.0 - t) * 25.0);
                }
                // A hard clamp keeps every sample within ±0.9.
                data[i] = (float)Math.Max(-0.9, Math.Min(0.9, value));
            }
            var clip = AudioClip.Create(blast ? "Ground Zero pressure and rumble" : "Reactor arming", n, 1, 22050, false);
            clip.SetData(data, 0);
            return clip;
        }
    }

    /// <summary>
    /// Marks the current thread as running a peek block. Depth counts nested scopes, and Sequence
    /// holds the innermost scope's id. Dispose restores the outer id, so scopes must end in reverse
    /// order of creation, as using blocks ensure. ThreadStatic keeps the marker separate for each
    /// thread.
    /// </summary>
    internal sealed class PeekBlockScope : IDisposable
    {
        [ThreadStatic] internal static int Depth;
        [ThreadStatic] internal static int Sequence;
        readonly int prior;

        internal PeekBlockScope(int sequence)
        {
            prior = Sequence;
            Sequence = sequence;
            Depth++;
        }

        public void Dispose()
        {
            Depth--;
            Sequence = prior;
        }

        /// <summary>
        /// Unity's scheduler runs coroutine steps later, after the scope that created them has
        /// ended. This wrapper re-enters a scope with the saved sequence around every MoveNext, so
        /// code in each step still sees Depth &gt; 0. The yielded value is handed back outside the
        /// scope.
        /// </summary>
        internal static IEnumerator Wrap(IEnumerator original, int sequence)
        {
            while (true)
            {
                bool hasNext;
                object current;
                using (new PeekBlockScope(sequence))
                {
                    hasNext = original.MoveNext();
                    current = hasNext ? original.Current : null;
                }
                if (!hasNext)
                {
                    yield break;
                }
                yield return current;
            }
        }
    }

    /// <summary>
    /// Runs before every other RPCA_DoBlock prefix. For the first default-trigger block inside a
    /// scope it clears dontSetCD, so the prefixes after it see an ordinary block that sets its
    /// cooldown.
    /// </summary>
    [HarmonyPatch(typeof(Block), "RPCA_DoBlock")]
    internal static class PeekFreeBlockCompatibility
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        static void BeforeLimits(bool firstBlock, BlockTrigger.BlockTriggerType triggerType, ref bool dontSetCD)
        {
            if (PeekBlockScope.Depth>0&&firstBlock&&triggerType==BlockTrigger.BlockTriggerType.Default)
            {
                dontSetCD=false;
            }
        }
    }

    /// <summary>
    /// Runs after the other prefixes and sets dontSetCD back to true for the same case, so the
    /// native method leaves the block cooldown as it was. Dropping either patch changes what the
    /// other prefixes or the native code see.
    /// </summary>
    [HarmonyPatch(typeof(Block), "RPCA_DoBlock")]
    internal static class PeekPreserveCooldown
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        static void BeforeNative(bool firstBlock, BlockTrigger.BlockTriggerType triggerType, ref bool dontSetCD)
        {
            if (PeekBlockScope.Depth > 0 && firstBlock && triggerType == BlockTrigger.BlockTriggerType.Default)
            {
                dontSetCD = true;
            }
        }
    }

    /// <summary>
    /// Wraps the block coroutine only if it was created inside a scope, carrying the current
    /// sequence into its later steps.
    /// </summary>
    [HarmonyPatch(typeof(Block), "IDoBlock")]
    internal static class MarkPeekBlockActions
    {
        static void Postfix(ref IEnumerator __result)
        {
            if (PeekBlockScope.Depth > 0) __result = PeekBlockScope.Wrap(__result, PeekBlockScope.Sequence);
        }
    }

    /// <summary>
    /// Delayed block coroutines get the same wrapping, so echoed blocks keep the sequence.
    /// </summary>
    [HarmonyPatch(typeof(Block), "DelayBlock")]
    internal static class MarkPeekEchoActions
    {
        static void Postfix(ref IEnumerator __result)
        {
            if (PeekBlockScope.Depth > 0) __result = PeekBlockScope.Wrap(__result, PeekBlockScope.Sequence);
        }
    }

    /// <summary>
    /// An attack spawned inside a scope receives an UltimateDamageOrigin holding the sequence,
    /// reusing one already present. Attacks spawned outside a scope are left untagged.
    /// </summary>
    [HarmonyPatch(typeof(SpawnedAttack), "Awake")]
    internal static class MarkPeekSpawnedAttacks
    {
        static void Postfix(SpawnedAttack __instance)
        {
            if (PeekBlockScope.Depth > 0)
            {
                UltimateDamageOrigin origin = __instance.GetComponent<UltimateDamageOrigin>()
                    ?? __instance.gameObject.AddComponent<UltimateDamageOrigin>();
                origin.ProcSequence = PeekBlockScope.Sequence;
            }
        }
    }

    /// <summary>
    /// Attacker and Sequence describe the explosion whose Explode is running. The prefix saves the
    /// previous pair and sets the attacker to the spawner only if the object has both an origin tag
    /// and a SpawnedAttack; otherwise it sets null. So an untagged explosion nested inside a tagged
    /// one is not credited. The finalizer runs even if Explode throws, so the outer values always
    /// come back.
    /// </summary>
    [HarmonyPatch(typeof(Explosion), "Explode")]
    internal static class PeekExplosionAttribution
    {
        [ThreadStatic] internal static Player Attacker;
        [ThreadStatic] internal static int Sequence;

        static void Prefix(Explosion __instance, out Saved __state)
        {
            __state = new Saved { Player = Attacker, Sequence = Sequence };
            var origin = __instance.GetComponent<UltimateDamageOrigin>();
            var spawned = __instance.GetComponent<SpawnedAttack>();
            Attacker = origin != null && spawned != null ? spawned.spawner : null;
            Sequence = origin != null ? origin.ProcSequence : 0;
        }

        static void Finalizer(Saved __state)
        {
            Attacker = __state.Player;
            Sequence = __state.Sequence;
        }

        internal struct Saved { internal Player Player; internal int Sequence; }
    }

    [HarmonyPatch(typeof(HealthHandler), "CallTakeDamage")]
    internal static class RoutePeekBlockDamage
    {
        /// <summary>
        /// While a tagged explosion runs, its damage goes to Plugin.RequestProcDamage with the
        /// vector's magnitude and the sequence, and returning false skips the original. With no
        /// attacker the original runs unchanged.
        /// </summary>
        static bool Prefix(HealthHandler __instance, Vector2 damage)
        {
            Player attacker = PeekExplosionAttribution.Attacker;
            if (attacker == null)
            {
                return true;
            }
            Plugin.RequestProcDamage(__instance.GetComponent<CharacterData>(), attacker, damage.magnitude,
                PeekExplosionAttribution.Sequence);
            return false;
        }
    }

    /// <summary>
    /// The base ability; its id "peek-a-boo" is the string PeekABoom names as its requirement.
    /// </summary>
    public sealed class PeekABoo : UltimateCard
    {
        public override string AbilityId=>"peek-a-boo";
        protected override string GetTitle(){return "Peek-a-boo";}
        protected override string GetDescription(){return "Ultimate ability. Look behind you.";}
        protected override CardInfo.Rarity GetRarity(){return CardInfo.Rarity.Common;}
        protected override CardThemeColor.CardThemeColorType GetTheme(){return CardThemeColor.CardThemeColorType.MagicPink;}
        protected override GameObject GetCardArt(){return UltimateArtTemplate.Peek(false);}
        protected override CardInfoStat[] GetStats(){return new[]{
            new CardInfoStat(){positive=true,amount="Click",stat="Instant teleport"},new CardInfoStat(){positive=true,amount="2",stat="Arrival Shockwaves"},
            new CardInfoStat(){positive=true,amount="Free",stat="Block (cooldown unchanged)"},new CardInfoStat(){positive=true,amount="200%",stat="Charge gain"}};}
    }

    /// <summary>
    /// An upgrade that, unlike the base card, sets allowMultiple to false; adding it calls
    /// UltimateController.Get for the player.
    /// </summary>
    public sealed class PeekABoom : UltimateUpgradeCard
    {
        public override string RequiredAbilityId=>"peek-a-boo";
        protected override string GetTitle(){return "Peek-a-boom";}
        protected override string GetDescription(){return "Ultimate ability upgrade. Surprise has consequences.";}
        protected override CardInfo.Rarity GetRarity(){return CardInfo.Rarity.Uncommon;}
        protected override CardThemeColor.CardThemeColorType GetTheme(){return CardThemeColor.CardThemeColorType.DestructiveRed;}
        protected override GameObject GetCardArt(){return UltimateArtTemplate.Peek(true);}
        public override string GetModName(){return "Kestrel's Ultimate Abilities";}
        protected override CardInfoStat[] GetStats(){return new[]{
            new CardInfoStat(){positive=true,amount="Huge",stat="Enemy knockback"},new CardInfoStat(){positive=true,amount="1/8–1/4",stat="Magazine blast damage"},
            new CardInfoStat(){positive=true,amount="1.5",stat="Player-width blast radius"},
            new CardInfoStat(){positive=true,amount="Up to 3s",stat="Silence (caps apply)"},new CardInfoStat(){positive=true,amount="Free",stat="Block (cooldown unchanged)"},
            new CardInfoStat(){positive=true,amount="150%",stat="Charge gain"}};}
        public override void SetupCard(CardInfo i,Gun g,ApplyCardStats a,CharacterStatModifiers s,Block b){i.allowMultiple=false;}
        public override void OnAddCard(Player p,Gun g,GunAmmo a,CharacterData d,HealthHandler h,Gravity gr,Block b,CharacterStatModifiers s){UltimateController.Get(p);}
    }
}
