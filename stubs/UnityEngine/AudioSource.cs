// Stand-in for UnityEngine.AudioSource (Unity engine; not the engine's code): playback state only, no sound.
namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }

        public float volume { get; set; } = 1f;

        public float spatialBlend { get; set; }

        /// <summary>Set by Play, cleared by Stop.</summary>
        internal bool playing;

        public void Play()
        {
            playing = clip != null;
        }

        public void Stop()
        {
            playing = false;
        }
    }
}
