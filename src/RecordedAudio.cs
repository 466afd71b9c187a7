/*
 * Loads 16-bit PCM WAV files embedded in the assembly into cached AudioClips and plays them
 * through a pool of twelve non-spatial AudioSources. Clip parses a file on first use and caches it
 * by name. Prepare preloads a fixed list and builds the pool once on an object kept across scene
 * loads. Play calls Prepare, then takes the next voice round-robin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace PeltaRio
{
    internal static class RecordedAudio
    {
        private static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        private static AudioSource[] voices;
        private static int next;
        internal static AudioClip Clip(string name)
        {
            if (clips.TryGetValue(name, out AudioClip clip)) return clip;
            using (Stream s = typeof(RecordedAudio).Assembly.GetManifestResourceStream("PeltaRio.Audio." + name + ".wav"))
            {
                if (s == null) throw new InvalidDataException("Missing bundled audio: " + name);
                using (BinaryReader r = new BinaryReader(s))
                {
                    if (new string(r.ReadChars(4)) != "RIFF") throw new InvalidDataException(name);
                    r.ReadInt32(); if (new string(r.ReadChars(4)) != "WAVE") throw new InvalidDataException(name);
                    int channels = 0, rate = 0, bits = 0; byte[] raw = null;
                    // Walks the RIFF chunks by their sizes and skips unknown ones; a negative size
                    // or a chunk running past the stream throws.
                    while (s.Position + 8 <= s.Length)
                    {
                        string id = new string(r.ReadChars(4)); int size = r.ReadInt32(); long end = s.Position + size;
                        if (end > s.Length || size < 0) throw new InvalidDataException(name);
                        // Any format code other than 1 throws; byte rate and block align are read
                        // and discarded.
                        if (id == "fmt ") { if (r.ReadInt16() != 1) throw new InvalidDataException("PCM required"); channels = r.ReadInt16(); rate = r.ReadInt32(); r.ReadInt32(); r.ReadInt16(); bits = r.ReadInt16(); }
                        else if (id == "data") raw = r.ReadBytes(size);
                        // RIFF pads odd-sized chunks to an even length.
                        s.Position = end + (size & 1);
                    }
                    if (channels < 1 || rate < 8000 || bits != 16 || raw == null) throw new InvalidDataException(name);
                    float[] data = new float[raw.Length / 2];
                    // Little-endian signed 16-bit to float: bytes 00 80 give -1, and FF 7F give
                    // about 0.99997.
                    for (int i = 0; i < data.Length; i++) data[i] = (short)(raw[i * 2] | raw[i * 2 + 1] << 8) / 32768f;
                    // Clip length counts frames per channel, since the samples interleave
                    // channels.
                    clip = AudioClip.Create("Recorded / " + name, data.Length / channels, channels, rate, false); clip.SetData(data, 0); clips[name] = clip; return clip;
                }
            }
        }
        internal static void Prepare()
        {
            foreach (string name in new[] {"rifle-0", "rifle-1", "rifle-2", "rifle-3", "missile-blast", "nuke-blast", "supernova-blast", "rain-blast", "time-stop-on", "time-stop-off"}) Clip(name);
            // voices[0] compares null once the holder is destroyed, so the pool is then rebuilt.
            if (voices != null && voices[0] != null) return;
            GameObject holder = new GameObject("Quill's recorded cinematic transients"); UnityEngine.Object.DontDestroyOnLoad(holder);
            voices = new AudioSource[12]; for (int i = 0; i < voices.Length; i++) { voices[i] = holder.AddComponent<AudioSource>(); voices[i].playOnAwake = false; voices[i].spatialBlend = 0; voices[i].dopplerLevel = 0; }
        }
        internal static void Play(string name, float volume, Vector2? point = null, float pitch = 1)
        {
            // Round-robin: the thirteenth call stops the first call's voice and reuses it.
            Prepare(); AudioSource s = voices[next++ % voices.Length]; s.Stop(); s.clip = Clip(name); s.volume = volume; s.pitch = pitch; s.panStereo = 0;
            Camera cam = MainCam.instance != null ? MainCam.instance.cam : Camera.main;
            // Pans by screen x: viewport 0.5 gives 0 and 0.9 gives 0.44, clamped to ±0.6.
            if (point.HasValue && cam != null) s.panStereo = Mathf.Clamp((cam.WorldToViewportPoint(point.Value).x - .5f) * 1.1f, -.6f, .6f);
            s.Play();
        }
    }
}
