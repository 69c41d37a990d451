/*
 * Fills the area of its trigger BoxCollider with random prefab instances when the map is
 * generated, and removes them when the map is cleared. Fit walks from the box's top-left corner to
 * the right, placing prefabs one after another until the next would overrun the right edge.
 * Sprinkle drops a random number of prefabs anywhere in the box. Every instance passes through
 * MakeObject, which applies rotation and scale, and is tracked in generated so that Clear can
 * remove it. The box is stretched to the map's width before generating and collapsed to zero width
 * on clear.
 */
using System.Collections.Generic;
using UnityEngine;

public class RandomMap : MonoBehaviour
{
	public enum Method
	{
		Fit, // usually used on ground/mound/spikes that should not leave a gap
		Sprinkle // objects are sparse, individual, and spread throughout the area
	}

	public GameObject[] prefabs;
	public Method method = Method.Fit;
	public float minOffsetXMultiply = 1f;
	public float maxOffsetXMultiply = 2f;
	public float minOffsetYMultiply = 0f;
	public float maxOffsetYMultiply = 1f;
	public float minOffsetZMultiply = -0.15f;
	public float maxOffsetZMultiply = 0.15f;
	public int minMount;
	public int maxMount = 5;
	public float rotationRange = 0f;
	public Vector3 rotation;
	public Vector3 randomizeRotation;
	public Vector3 scale;
	public Vector3 randomizeScale;
	public bool fitToHorizontalMapBound = true;
	public int minGraphicsQuality;

	private List<GameObject> generated;
	private BoxCollider collider;
	private Map map;

	private void Awake()
	{
		this.generated = new List<GameObject>();
		this.collider = this.GetComponent<BoxCollider>();
		this.map = this.GetComponentInParent<Map>();
		this.map.OnGenerated.AddListener(new UnityEngine.Events.UnityAction(this.OnMapGenerate));
		this.map.OnClear.AddListener(new UnityEngine.Events.UnityAction(this.OnMapClear));
		// Keeps the area box out of default raycasts and solid collisions.
		this.gameObject.layer = LayerMask.NameToLayer("Ignore Raycast");
		this.collider.isTrigger = true;
	}

	private void OnMapGenerate()
	{
		this.Generate();
	}

	private void OnMapClear()
	{
		this.Clear();
	}

	public void Generate()
	{
		if (this.prefabs.Length == 0) {
			Debug.LogWarning("No prefabs set in generator");
			return;
		}
		// Clears first so that generating again replaces the objects instead of adding to them.
		this.Clear();
		if (this.fitToHorizontalMapBound) {
			var size = this.collider.size;
			size.x = this.map.bounds.size.x;
			this.collider.size = size;
			var center = this.collider.center;
			center.x = this.map.bounds.center.x;
			this.collider.center = center;
		}
		switch (this.method) {
			case Method.Fit:
				this.GenerateFit();
				break;
			case Method.Sprinkle:
				this.GenerateSprinkle();
				break;
		}
	}

	private void GenerateFit()
	{
		var c = this.collider.bounds.center + new Vector3(-this.collider.bounds.extents.x, this.collider.bounds.extents.y, 0f);
		while (c.x < this.collider.bounds.center.x + this.collider.bounds.extents.x) {
			var prefab = this.prefabs[Maths.Random(this.prefabs.Length)];
			var bounds = prefab.GetRenderBounds();
			// With the default multipliers, a prefab with extents.x = 2 steps 2 to 4 units right,
			// sinks up to its half-height and gets a small depth jitter.
			var pos = c + new Vector3(
				Maths.RandomRange(bounds.extents.x * this.minOffsetXMultiply, bounds.extents.x * this.maxOffsetXMultiply),
				-Maths.RandomRange(bounds.extents.y * this.minOffsetYMultiply, bounds.extents.y * this.maxOffsetYMultiply),
				Maths.RandomRange(bounds.extents.z * this.minOffsetZMultiply, bounds.extents.z * this.maxOffsetZMultiply)
			);
			// Stops at the first prefab that would overrun the right edge rather than trying a
			// smaller one.
			if (pos.x + bounds.extents.x > this.collider.bounds.center.x + this.collider.bounds.extents.x)
				break;
			this.MakeObject(prefab, pos);
			// The cursor moves to the placed centre, so the next step starts from there.
			c.x = pos.x;
		}
	}

	private void GenerateSprinkle()
	{
		var mount = Maths.RandomRange(this.minMount, this.maxMount);
		for (int i = 0; i < mount; ++i) {
			var prefab = this.prefabs[Maths.Random(this.prefabs.Length)];
			// An empty Bounds has zero extents, so positions can span the whole box.
			var bounds = new Bounds();
			var pos = this.collider.bounds.center + new Vector3(
				Maths.RandomRange(-this.collider.bounds.extents.x + bounds.extents.x, this.collider.bounds.extents.x - bounds.extents.x),
				-Maths.RandomRange(-this.collider.bounds.extents.y + bounds.extents.y, this.collider.bounds.extents.y - bounds.extents.y),
				Maths.RandomRange(-this.collider.bounds.extents.z, this.collider.bounds.extents.z)
			);
			this.MakeObject(prefab, pos);
		}
	}

	private void MakeObject(GameObject prefab, Vector3 pos)
	{
		var rotation = Quaternion.Euler(this.rotation + Maths.GetRandomVector(this.randomizeRotation));
		var scale = this.scale + Maths.GetRandomVector(this.randomizeScale);
		var networkPrefab = prefab.GetComponentInChildren<NetworkObject>() != null;
		// Networked prefabs are only spawned on the server, and other prefabs are skipped below
		// minGraphicsQuality.
		if (!Net.IsServer & networkPrefab) {
			return;
		}
		if (!networkPrefab && this.minGraphicsQuality > QualitySettings.GetQualityLevel()) {
			return;
		}
		
		var obj = Instantiate(prefab, pos, rotation, this.transform);
		this.generated.Add(obj);
		// The scale is assigned after instantiation and replaces the prefab's own local scale.
		obj.transform.localScale = scale;
	}

	public void Clear()
	{
		foreach (var obj in this.generated)
			StandardObject.GetRidOf(obj);
		this.generated.Clear();
		if (this.fitToHorizontalMapBound) {
			var size = this.collider.size;
			// Collapsing the width keeps the box from covering the map until the next generation
			// resizes it.
			size.x = 0f;
			this.collider.size = size;
		}
	}

	public static void GetRandomPrefab(GameObject[] list, out GameObject prefab, out Bounds bounds)
	{
		// Picks any entry at random and also returns its render bounds.
		prefab = list[Maths.Random(list.Length)];
		bounds = prefab.GetRenderBounds();
	}
}
