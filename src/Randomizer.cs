/*
 * At Start, randomly offsets rotation and position once, within ranges set by the two fields.
 */
using UnityEngine;

public class Randomizer : MonoBehaviour
{
	public Vector3 rotation;
	public Vector3 position;

	private void Start()
	{
		this.transform.eulerAngles += Maths.GetRandomVector(this.rotation);
		this.transform.position += Maths.GetRandomVector(this.position);
	}
}
