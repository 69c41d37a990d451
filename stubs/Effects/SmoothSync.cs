// Stand-in for the Smooth Sync asset (SmoothSync, SmoothSync.State): stand-in, holds its state buffer and
// ownership; interpolates nothing.
using UnityEngine;

public class SmoothSync : MonoBehaviour {
    // How far behind their newest state remote objects are shown, in seconds.
    public static float interpolationBackTime = 0.1f;

    public class State {
        public Vector3 position;
    }

    public State[] stateBuffer = new State[0];
    public bool extrapolatedLastFrame;
    public bool isMine;

    public bool IsMine() {
        return isMine;
    }
}
