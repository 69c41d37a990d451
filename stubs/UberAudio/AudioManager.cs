// Stand-in for UberAudio's AudioManager (with this game's local additions Stun/SoundsLimitLift): stand-in,
// plays nothing; each played event gets a silent emitter object that holds its volume.
using System.Collections.Generic;
using UnityEngine;

namespace UberAudio {
    public class AudioManager : MonoBehaviour {
        static AudioManager instance;
        static int playedThisStep, countedFrame = -1;
        public static int SoundsPerStepLimit = 16;
        public static float EmitterLifetime = 2f;

        readonly List<AudioEmitter> sounds = new List<AudioEmitter>();
        public AudioEmitter MusicEmitter { get; private set; }

        // The scene's manager if there is one, else one made on first use.
        public static AudioManager Instance {
            get {
                if (!instance) {
                    var go = new GameObject("AudioManager");
                    DontDestroyOnLoad(go);
                    instance = go.AddComponent<AudioManager>();
                }
                return instance;
            }
        }

        void Awake() {
            if (!instance) instance = this;
        }

        void OnDestroy() {
            if (instance == this) instance = null;
        }

        // Called once per fixed step by the game: lifts the limit of new sounds (each new frame lifts it too).
        public static void SoundsLimitLift() {
            playedThisStep = 0;
        }

        public AudioEmitter Play(string eventName, GameObject attachTo = null, bool follow = false) {
            if (!CanPlay(eventName)) return null;
            Vector3 pos = attachTo ? attachTo.transform.position : Vector3.zero;
            return Track(Create(eventName, pos, follow && attachTo ? attachTo.transform : null, EmitterLifetime));
        }

        public AudioEmitter Play(string eventName, Vector3 position) {
            if (!CanPlay(eventName)) return null;
            return Track(Create(eventName, position, null, EmitterLifetime));
        }

        bool CanPlay(string eventName) {
            if (countedFrame != Engine.frameCount) {
                countedFrame = Engine.frameCount;
                playedThisStep = 0;
            }
            if (!enabled || string.IsNullOrEmpty(eventName) || playedThisStep >= SoundsPerStepLimit) return false;
            playedThisStep++;
            return true;
        }

        AudioEmitter Track(AudioEmitter e) {
            sounds.RemoveAll(s => !s);
            sounds.Add(e);
            return e;
        }

        static AudioEmitter Create(string eventName, Vector3 position, Transform parent, float lifetime) {
            var go = new GameObject(eventName);
            go.transform.position = position;
            if (parent) go.transform.SetParent(parent, true);
            var e = go.AddComponent<AudioEmitter>();
            e.Source = go.AddComponent<AudioSource>();
            e.Source.Play();
            e.lifetime = lifetime;
            return e;
        }

        // No sound banks are loaded here, so no event has a sound.
        public AudioEmitter GetSoundForEvent(string eventName) {
            return null;
        }

        public void Stop(AudioEmitter emitter) {
            if (emitter) emitter.Stop();
        }

        public void StopAllSounds() {
            foreach (var s in sounds) if (s) s.Stop();
            sounds.Clear();
        }

        public AudioEmitter PlayMusic(string eventName) {
            StopCurrentMusic();
            var e = Create(eventName, Vector3.zero, null, -1f);
            DontDestroyOnLoad(e.gameObject);
            MusicEmitter = e;
            return e;
        }

        public void StopCurrentMusic() {
            if (MusicEmitter) MusicEmitter.Stop();
            MusicEmitter = null;
        }

        public void StopAllMusic() {
            StopCurrentMusic();
        }

        // Ducks sounds for a while after a stun; nothing is ducked here.
        public void Stun(float secs) { }
    }
}
