// Stand-in for the Ultimate Fracturing asset (FracturedObject, FracturedChunk, with this game's local
// effects limiter): stand-in, chunks are the objects the scene gives it; nothing is split or pushed. The limiter is
// a replacement (counts effects per fixed step and frame).
using UnityEngine;

namespace UltimateFracturing {
    // Empty: the asset's namespace, imported by Breakable.cs and GenericRoom.cs, which use nothing from it.
    public static class UltimateFracturingInfo { }
}

public class FracturedObject : MonoBehaviour {
    public static int EffectsPerStepLimit = 32;
    static int effectsThisStep, countedFrame = -1;

    public FracturedChunk[] ListFracturedChunks = new FracturedChunk[0];
    public bool exploded;

    // Counts one effect; true when this step's limit is reached (the effect should be skipped).
    public static bool LimitEffects() {
        if (countedFrame != Engine.frameCount) {
            countedFrame = Engine.frameCount;
            effectsThisStep = 0;
        }
        return ++effectsThisStep > EffectsPerStepLimit;
    }

    // Called once per fixed step by the game (each new frame lifts the limit too).
    public static void EffectsLimiterLift() {
        effectsThisStep = 0;
    }

    // Nothing is split or pushed here; the game moves the chunks itself.
    public void Explode(Vector3 position, float force, float radius = 0f) {
        exploded = true;
    }
}

public class FracturedChunk : MonoBehaviour {
    public Rigidbody body;

    public class CollisionInfo {
        public Vector3 collisionPoint;
    }

    void Awake() {
        if (!body) body = GetComponent<Rigidbody>();
    }
}
