/*
 * Plays non-spatial rifle shot sounds from a pool of twelve audio sources, so several shots can
 * overlap. Each call takes the next source in turn, picks one of four clips from the seed, varies
 * the pitch and pans by screen position.
 */
using UnityEngine;

namespace PeltaRio
{
    internal static class ArsenalAudio
    {
        private static AudioSource[] voices;
        private static AudioClip[] shots;
        private static int next;

        internal static void Prepare()
        {
            // The pool is rebuilt if the first source was destroyed, not only on the first call.
            if (voices != null && voices[0] != null) return;
            GameObject host = new GameObject("Kestrel's rifle transients");
            UnityEngine.Object.DontDestroyOnLoad(host);
            voices = new AudioSource[12];
            shots = new AudioClip[4];
            for (int i = 0; i < voices.Length; i++)
            {
                voices[i] = host.AddComponent<AudioSource>();
                voices[i].playOnAwake = false;
                voices[i].spatialBlend = 0f;
            }
            for (int i = 0; i < 4; i++) shots[i] = RecordedAudio.Clip("rifle-" + i);
        }

        internal static void Shot(Vector2 p, int seed)
        {
            Prepare();
            // Round-robin reuse. When more than twelve shots overlap, the oldest one is cut off by
            // Stop.
            AudioSource v = voices[next++ % voices.Length];
            v.Stop();
            // Clearing the sign bit keeps the index non-negative. For example, seed -5 gives
            // 2147483643, and 2147483643 % 4 is 3.
            v.clip = shots[(seed & int.MaxValue) % 4];
            v.volume = 0.62f;
            v.pitch = 0.97f + UMath.Noise(seed) * 0.06f;
            Camera cam = MainCam.instance != null ? MainCam.instance.cam : Camera.main;
            // Viewport x runs from 0 to 1 across the screen. At x = 1 the pan is 0.5 * 1.3 = 0.65,
            // and off-screen points are clamped to ±0.7.
            v.panStereo = cam != null ? Mathf.Clamp((cam.WorldToViewportPoint(p).x - 0.5f) * 1.3f, -0.7f, 0.7f) : 0f;
            v.Play();
        }
    }
}
