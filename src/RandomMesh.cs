/*
 * Assigns one mesh, picked from the list by Maths.Random, at start.
 */
using System.Collections.Generic;
using UnityEngine;

public class RandomMesh : MonoBehaviour
{
	public List<Mesh> meshes = new List<Mesh>();

	void Start ()
	{
		GetComponent<MeshFilter>().mesh = meshes[Maths.Random(meshes.Count)];
	}
}
