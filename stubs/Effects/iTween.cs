// Stand-in for iTween: stand-in, a tween from a colour back to the current one ends where it starts, so
// nothing changes.
using UnityEngine;

public static class iTween {
    public static void ColorFrom(GameObject target, Color color, float time) { }
}
