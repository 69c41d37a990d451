using UnityEngine;

/// <summary>
/// Base of the debug graphs (ping, messages in and out): each feeds its graph with a labelled value.
/// </summary>
public class DebugGraph : MonoBehaviour {
    public GraphGenerator graph;

    protected float lastTime;
}
