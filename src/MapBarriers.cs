/*
 * Spawns rotated barrier objects under this component, eases each one toward a stored target every
 * frame, and reports whether an x position lies between the first two barriers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class MapBarriers : MonoBehaviour
{
	public GameObject barrierPrefab;

	public GameObject topBarrier;

	public float speed = 0.01f;

	[NonSerialized]
	public List<GameObject> barriers = new List<GameObject>();

	[NonSerialized]
	public List<Vector2> targets = new List<Vector2>();

	private Teams teams;

	private bool on = true;

	public void SetOn(bool on)
	{
		if (this.on != on)
		{
			this.on = on;
			for (int i = 0; i < barriers.Count; i++)
			{
				barriers[i].SetActive(on);
			}
		}
	}

	public void AddBarrier(Vector2 pos, float angle)
	{
		GameObject barrier = UnityEngine.Object.Instantiate(barrierPrefab, pos, Quaternion.Euler(0f, 0f, angle), transform);
		barriers.Add(barrier);
		// The target starts at the spawn position, so a barrier stays put until its targets entry
		// changes.
		targets.Add(barrier.transform.position);
		ProtoShape2D shape = barrier.GetComponentInChildren<ProtoShape2D>();
		if (shape)
		{
			shape.gradientRotation += angle;
			shape.UpdateMaterialSettings();
			shape.UpdateMesh();
		}
	}

	public bool IsPointWithin(Vector2 pos)
	{
		// With zero or one barrier every point counts as inside; otherwise x must lie strictly
		// between the first two.
		return barriers.Count <= 1 || (pos.x > barriers[0].transform.position.x && pos.x < barriers[1].transform.position.x);
	}

	private void Update()
	{
		if (!GameCamera.IsEnabled())
		{
			return;
		}
		for (int i = 0; i < barriers.Count; i++)
		{
			// Each frame closes a speed fraction of the remaining distance; 0.01 closes 1% per
			// frame.
			barriers[i].transform.position = Vector2.Lerp(barriers[i].transform.position, targets[i], speed);
		}
	}
}
