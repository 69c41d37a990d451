// Stand-in for the Unity engine's particle system (ParticleSystem with its main and emission modules, Burst,
// MinMaxGradient, ParticleSystemRenderer, ParticleCollisionEvent, ParticlePhysicsExtensions): stand-in, holds
// values; simulates and draws no particles.
using System.Collections.Generic;

namespace UnityEngine {
    public class ParticleSystem : Component {
        public float duration = 5f;
        public MinMaxGradient startColor = Color.white;
        public Burst[] bursts = new Burst[0];

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        /// <summary>
        /// Empty here; in Unity these start playback, remove the live particles and emit count
        /// particles.
        /// </summary>
        public void Play(bool withChildren = true) {}
        public void Clear(bool withChildren = true) {}
        public void Emit(int count) {}

        // The modules forward to the owning system's values, as in the engine.
        public struct MainModule {
            readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public float duration { get => system.duration; set => system.duration = value; }
            public MinMaxGradient startColor { get => system.startColor; set => system.startColor = value; }
        }

        public struct EmissionModule {
            readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem system) { this.system = system; }
            public Burst GetBurst(int index) => system.bursts[index];
        }

        public struct Burst {
            public short maxCount;
        }

        public struct MinMaxGradient {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }

    public class ParticleSystemRenderer : Renderer {
        public Mesh mesh;
    }

    public struct ParticleCollisionEvent {
        public Vector3 intersection;
    }

    public static class ParticlePhysicsExtensions {
        public static int GetSafeCollisionEventSize(this ParticleSystem ps) => 0;
        /// <summary>
        /// Always empties the list and returns 0 here, while Unity fills it with the collisions and
        /// returns their count.
        /// </summary>
        public static int GetCollisionEvents(this ParticleSystem ps, GameObject go, List<ParticleCollisionEvent> collisionEvents) {
            collisionEvents.Clear();
            return 0;
        }
    }
}
