// Stand-in for Unity's camera, canvases, renderers, animators and audio. Nothing is drawn or
// heard: renderers keep their enabled state, an orthographic camera maps screen, viewport and
// world points, and audio sources hold their clip and play state, which advances with time.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public sealed class Camera : Behaviour
    {
        public float orthographicSize { get; set; } = 20f;
        public int pixelWidth { get; set; } = 1920;
        public int pixelHeight { get; set; } = 1080;
        public float aspect { get { return (float)pixelWidth / pixelHeight; } }

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main
        {
            get { return Resources.FindObjectsOfTypeAll<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.gameObject.tag == "MainCamera"); }
        }

        public Vector3 ViewportToWorldPoint(Vector3 viewport)
        {
            Vector3 c = transform.position;
            float halfH = orthographicSize, halfW = orthographicSize * aspect;
            // Every camera maps points orthographically in this stub, and the camera's rotation is
            // ignored; Unity also handles perspective cameras and rotated cameras.
            return new Vector3(c.x + (viewport.x * 2f - 1f) * halfW, c.y + (viewport.y * 2f - 1f) * halfH, c.z + viewport.z);
        }

        public Vector3 WorldToViewportPoint(Vector3 world)
        {
            Vector3 c = transform.position;
            float halfH = orthographicSize, halfW = orthographicSize * aspect;
            return new Vector3(((world.x - c.x) / halfW + 1f) * 0.5f, ((world.y - c.y) / halfH + 1f) * 0.5f, world.z - c.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 screen)
        {
            return ViewportToWorldPoint(new Vector3(screen.x / pixelWidth, screen.y / pixelHeight, screen.z));
        }

        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 v = WorldToViewportPoint(world);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public bool overrideSorting { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class SpriteRenderer : Renderer { }

    public sealed class ParticleSystemRenderer : Renderer { }

    public sealed class TrailRenderer : Renderer
    {
        public void Clear() { }
    }

    public sealed class ParticleSystem : Component
    {
        /// <summary>
        /// Play and Stop do nothing in this stub, while Unity starts and stops the system's
        /// emission and simulation.
        /// </summary>
        public void Play() { }
        public void Stop() { }
    }

    public sealed class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
        public AnimatorUpdateMode updateMode { get; set; }
    }

    public sealed class Font : Object { }

    public sealed class Material : Object { }

    public sealed class AudioClip : Object
    {
        private float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length { get { return frequency > 0 ? (float)samples / frequency : 0f; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] source, int offsetSamples)
        {
            int start = offsetSamples * channels;
            int count = System.Math.Min(source.Length, data.Length - start);
            if (count <= 0) return false;
            System.Array.Copy(source, 0, data, start, count);
            return true;
        }
    }

    public class AudioBehaviour : Behaviour { }

    public sealed class AudioSource : AudioBehaviour
    {
        private static readonly List<AudioSource> playing = new List<AudioSource>();
        private readonly List<float> oneShots = new List<float>();

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float panStereo { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float time { get; set; }
        public bool isPlaying { get { return clipPlaying || oneShots.Count > 0; } }
        private bool clipPlaying;

        public void Play()
        {
            if (clip == null) return;
            clipPlaying = true;
            if (!playing.Contains(this)) playing.Add(this);
        }

        public void Stop()
        {
            clipPlaying = false;
            oneShots.Clear();
            time = 0f;
        }

        /// <summary>
        /// This stub ignores volumeScale and keeps only the clip's remaining length, while Unity
        /// plays the clip at the source volume times volumeScale.
        /// </summary>
        public void PlayOneShot(AudioClip shot, float volumeScale)
        {
            if (shot == null) return;
            oneShots.Add(shot.length);
            if (!playing.Contains(this)) playing.Add(this);
        }

        internal static void Advance(float dt)
        {
            foreach (AudioSource source in playing.ToArray())
            {
                if (!Alive(source)) { playing.Remove(source); continue; }
                float step = dt * Mathf.Abs(source.pitch);
                for (int i = source.oneShots.Count - 1; i >= 0; i--)
                    if ((source.oneShots[i] -= step) <= 0f) source.oneShots.RemoveAt(i);
                if (source.clipPlaying && source.clip != null)
                {
                    source.time += step;
                    if (source.time >= source.clip.length)
                    {
                        if (source.loop && source.clip.length > 0f) source.time %= source.clip.length;
                        else { source.clipPlaying = false; source.time = 0f; }
                    }
                }
                if (!source.isPlaying) playing.Remove(source);
            }
        }
    }
}
