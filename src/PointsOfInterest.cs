/*
 * Maps inspector-set names to transforms. The dictionary is built in Start or on first lookup, and
 * unknown names log an error and return null.
 */
using System.Collections.Generic;
using UnityEngine;

public class PointsOfInterest : MonoBehaviour {
	[System.Serializable]
	public struct Point {
		public string name;
		public Transform transform;
	}

	public List<Point> pointsList;

	public Dictionary<string, Point> points;

	void Start() {
		UpdateDict();
	}

	void UpdateDict() {
		points = new Dictionary<string, Point>();

		foreach (Point point in pointsList) {
			// Dictionary.Add throws if two points share a name.
			points.Add(point.name, point);
		}
	}

	public Transform GetTransformByName(string name) {
		if (points == null)
			UpdateDict();
		
		if(!points.ContainsKey(name)) {
			Debug.LogError("PointsOfInterest: Key not found " + name + " in object " + gameObject.name);
			return null;
		}

		return points[name].transform;
	}
}
