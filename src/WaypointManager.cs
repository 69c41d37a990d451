/*
 * Keeps the list of Waypoint components under this object and answers nearest-waypoint queries
 * over it. The static instance is set only when this is the only manager found at Awake, and it is
 * cleared when that manager is destroyed. The clean-up methods rebuild or prune the list and the
 * waypoints' connection lists. Most of them edit only the list and leave GameObjects in place,
 * while Clear destroys them. Visibility queries cast 2D rays against the map's ground layer into
 * the shared PhysUtils buffer.
 */
using System.Collections.Generic;
using UnityEngine;

public class WaypointManager : MonoBehaviour
{
	public static WaypointManager instance;

	public List<Waypoint> waypoints = new List<Waypoint>();

	public static bool drawAllConnections = false;

	public static float arrowSize = 1.25f;

	public static bool drawGizmos = true;

	private void Awake()
	{
		if(UnityEngine.Object.FindObjectsOfType<WaypointManager>().Length == 1)
		{
			instance = this;
		}
		Gather();
		Clean();
	}

	private void OnDestroy()
	{
		if(instance == this)
		{
			instance = null;
		}
	}

	public void Clean()
	{
		// Walks backwards so RemoveAt does not shift entries not yet visited. It drops destroyed
		// waypoints and connections that are null or point at nothing.
		for(int i = waypoints.Count - 1; i >= 0; i--)
		{
			if(waypoints[i] == null)
			{
				waypoints.RemoveAt(i);
			}
			else
			{
				Waypoint waypoint = waypoints[i];
				for(int j = waypoint.connections.Count - 1; j >= 0; j--)
				{
					if(waypoint.connections[j] == null || waypoint.connections[j].waypoint == null)
					{
						waypoint.connections.RemoveAt(j);
					}
				}
			}
		}
	}


	/// <summary>
	/// Removes waypoints that have no connections from the list only; their GameObjects stay.
	/// </summary>
	public void CleanConnectionless()
	{
		Clean();
		for(int i = waypoints.Count - 1; i >= 0; i--)
		{
				if(waypoints[i].connections == null || waypoints[i].connections.Count == 0)
				{
					waypoints.RemoveAt(i);
				}
		}
	}


	public void Gather()
	{
		waypoints.Clear();
		// Rebuilds the list from GetComponentsInChildren, which includes this object and skips
		// inactive ones.
		foreach(Waypoint waypoint in gameObject.GetComponentsInChildren<Waypoint>())
		{
			AddWaypoint(waypoint);
		}
		Clean();
	}

	public void Clear()
	{
		foreach(Waypoint waypoint in waypoints)
		{
			// DestroyImmediate removes the objects at once, in edit mode as well.
			DestroyImmediate(waypoint.gameObject);
		}
		waypoints.Clear();
	}


	public void AddWaypoint(Waypoint _newWaypoint)
	{
		waypoints.Add(_newWaypoint);
	}


	/// <summary>
	/// Takes the waypoint out of the list and strips every connection pointing at it, but does not
	/// destroy it.
	/// </summary>
	public void RemoveWaypoint(Waypoint waypoint)
	{
		waypoints.Remove(waypoint);
		for(int i = waypoints.Count - 1; i >= 0; i--)
		{
			if(waypoints[i] == null)
			{
				waypoints.RemoveAt(i);
			}
			else
			{
				Waypoint waypoint2 = waypoints[i];
				for(int j = waypoint2.connections.Count - 1; j >= 0; j--)
				{
					if(waypoint2.connections[j] == null || waypoint2.connections[j].waypoint == waypoint)
					{
						waypoint2.connections.RemoveAt(j);
					}
				}
			}
		}
	}


	public Waypoint CreateWaypoint(Vector3 _position, string name = "waypoint")
	{
		GameObject waypointObject = new GameObject();
		if(waypointObject)
		{
			Waypoint waypoint = waypointObject.AddComponent<Waypoint>();
			waypointObject.isStatic = true;
			// The count includes the component just added, so with three active waypoints already
			// in the scene this one becomes "waypoint 3" with refIndex 3.
			int index = Object.FindObjectsOfType<Waypoint>().Length - 1;
			waypointObject.name = name + " " + index;
			waypointObject.transform.parent = transform;
			waypointObject.transform.position = _position;
			waypointObject.layer = LayerMask.NameToLayer("Waypoints");
			waypoint.groundLayer = LayerMask.GetMask("Ground", "Buildable");
			waypoint.refIndex = index;
			AddWaypoint(waypoint);
			return waypoint;
		}
		return null;
	}


	private void OnDrawGizmos()
	{
	}

	public Waypoint FindClosestWaypoint(Vector3 pos)
	{
		return FindClosestWaypointFromList(pos, waypoints);
	}

	public Waypoint FindClosestWaypoint(Vector3 pos, bool visible)
	{
		return FindClosestWaypointFromList(pos, waypoints, visible);
	}

	public Waypoint FindClosestWaypointWithProperties(Vector3 pos, Waypoint.RuntimeProperties props, bool visible)
	{
		List<Waypoint> list = new List<Waypoint>();
		foreach(Waypoint waypoint in waypoints)
		{
			// Only waypoints whose runtime properties equal props exactly are considered.
			if(waypoint.p.Equals(props))
			{
				list.Add(waypoint);
			}
		}
		return FindClosestWaypointFromList(pos, list, visible);
	}

	/// <summary>
	/// Linear scan on squared distance. On ties the earlier entry wins, and an empty list returns
	/// null.
	/// </summary>
	public Waypoint FindClosestWaypointFromList(Vector3 pos, List<Waypoint> list)
	{
		Waypoint result = null;
		float closestSqrDistance = float.PositiveInfinity;
		foreach(Waypoint item in list)
		{
			float sqrMagnitude = (item.transform.position - pos).sqrMagnitude;
			if(sqrMagnitude < closestSqrDistance)
			{
				closestSqrDistance = sqrMagnitude;
				result = item;
			}
		}
		return result;
	}

	public Waypoint FindClosestWaypointFromList(Vector3 pos, List<Waypoint> list, bool visible)
	{
		Waypoint result = null;
		float closestSqrDistance = float.PositiveInfinity;
		foreach(Waypoint item in list)
		{
			Vector3 direction = item.transform.position - pos;
			float sqrMagnitude = direction.sqrMagnitude;
			if(sqrMagnitude < closestSqrDistance)
			{
				// A ray is cast only for candidates that would beat the current best, from pos
				// toward the waypoint for exactly its distance. Visible true keeps unobstructed
				// waypoints, and false keeps only those with ground in between.
				bool blocked = Physics2D.RaycastNonAlloc(pos, direction.normalized, PhysUtils.colResults, Mathf.Sqrt(sqrMagnitude), (int)Map.instance.groundLayer) > 0;
				if((visible && !blocked) || (!visible && blocked))
				{
					closestSqrDistance = sqrMagnitude;
					result = item;
				}
			}
		}
		return result;
	}

	public List<Waypoint> GetWaypointsWithinHorizontalDistance(Vector3 pos, float distanceX, float distanceY, List<Waypoint> list)
	{
		List<Waypoint> result = new List<Waypoint>();
		foreach(Waypoint item in list)
		{
			Vector3 offset = item.transform.position - pos;
			// Keeps waypoints whose absolute x offset is at most distanceX; with distanceX 5, a
			// waypoint 4 units to the left qualifies.
			float dx = Mathf.Abs(offset.x);
			Mathf.Abs(offset.y);
			if(dx <= distanceX)
			{
				result.Add(item);
			}
		}
		return result;
	}
}
