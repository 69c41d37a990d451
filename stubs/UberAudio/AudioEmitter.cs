// Stand-in for UberAudio's AudioEmitter: stand-in, a silent emitter holding its AudioSource and volume.
using UnityEngine;

namespace UberAudio {
    public class AudioEmitter : MonoBehaviour {
        public AudioSource Source;
        public float preStunVolume = 1f;
        // Seconds until a one-shot emitter goes away (< 0: until stopped).
        public float lifetime = -1f;

        public void SetVolume(float volume) {
            if (Source) Source.volume = volume;
        }

        public float GetVolume() {
            return Source ? Source.volume : 0f;
        }

        public void Stop() {
            if (Source) Source.Stop();
            Destroy(gameObject);
        }

        void Update() {
            if (lifetime < 0f) return;
            lifetime -= Time.deltaTime;
            if (lifetime < 0f) Destroy(gameObject);
        }
    }
}
