/*
 * Holds a bot's navigation settings and state: tuning values load from JSON under the named
 * properties, while positions, waypoints, actions and flags are runtime-only and kept out of
 * serialization. Update and DrawDebug do nothing here and are virtual hooks for subclasses.
 */
using UnityEngine;

[System.Serializable]
public class Navigate
{
	[System.NonSerialized] public Vector3 targetPos;
	[System.NonSerialized] public Vector3 wayPos;
	[System.NonSerialized] public Vector3 sourcePos;
	[System.NonSerialized] public string[] actions;
	[System.NonSerialized] public bool useWaypoints;
	[System.NonSerialized] public bool navFailed;
	/// <summary>
	/// The JSON names are separate from the field names, so renaming a field keeps saved data
	/// readable but changing a property string does not.
	/// </summary>
	[Newtonsoft.Json.JsonProperty("KeepDistance")] public float keepDistance;
	[Newtonsoft.Json.JsonProperty("FallDamageHeight")] public float fallDamageHeight;

	[Newtonsoft.Json.JsonProperty("HorizontalSize")] public float horizontalSize;
	[Newtonsoft.Json.JsonProperty("VerticalSize")] public float verticalSize;
	[Newtonsoft.Json.JsonProperty("AvoidanceSizeMultiply")] public float avoidanceSizeMultiply;

	[Newtonsoft.Json.JsonProperty("CollisionLayer")] public LayerMask collisionLayer;

	[System.NonSerialized] public Waypoint currentWaypoint;
	[System.NonSerialized] public Waypoint targetWaypoint;

	[System.NonSerialized] public Waypoint.Connection currentConnection;

	public static int SyncNavigateSize = 24;

	[System.NonSerialized] public bool seesTarget;

	public virtual void Update()
	{

	}

	public virtual void DrawDebug(RectTransform rectTrans)
	{

	}
}
