// Stand-in for the Unity engine's audio (AudioSource, AudioClip, AudioListener, AudioReverbZone,
// UnityEngine.Audio.AudioMixerGroup): stand-in, holds values and plays nothing.
namespace UnityEngine.Audio {
    public class AudioMixerGroup : Object {}
}

namespace UnityEngine {
    public class AudioClip : Object {
        public bool UnloadAudioData() => true;
    }

    public class AudioSource : Behaviour {
        public float pitch = 1f;
        public float time;
        float vol = 1f;
        bool playing, paused;

        public float volume { get => vol; set => vol = Mathf.Clamp01(value); }
        public bool isPlaying => playing && !paused;

        /// <summary>
        /// Time never advances here and isPlaying stays true until Stop, whereas in Unity a
        /// non-looping clip stops playing when it ends.
        /// </summary>
        public void Play() { playing = true; paused = false; time = 0f; }
        public void Stop() { playing = false; paused = false; time = 0f; }
        public void Pause() { paused = true; }
        public void UnPause() { paused = false; }
    }

    public class AudioListener : Behaviour {
        static float vol = 1f;
        public static float volume { get => vol; set => vol = Mathf.Clamp01(value); }
    }

    public class AudioReverbZone : Behaviour {
        public float minDistance = 10f;
        public float maxDistance = 15f;
    }
}
