/*
 * Eases the shared camera toward a pose handed to Set, which also switches to this mode. Each
 * frame closes posLerp of the remaining position and rotation gap and zoomLerp of the
 * field-of-view gap.
 */
using UnityEngine;

public class FocusCamera : BaseCamera
{
	public Vector3 camPosition;
	public Quaternion camRotation;
	public float camFOV;

	public float zoomLerp = 0.02f;
	public float posLerp = 0.1f;
	public float yFix = 15f;

	public void Set(Vector3 position, Quaternion rotation, float FOV)
	{
		Set();

		// Raised by yFix / FOV, so 15 at FOV 30 lifts it 0.5 units, and pulled back by
		// GameCamera's z distance.
		camPosition = position + new Vector3(0f, yFix / FOV, -GameCamera.instance.ZDistance);
		camRotation = rotation;
		camFOV = FOV;
	}

	private void Update()
	{
		SetListenerOnCamera();

		cam.transform.position = Vector3.Lerp(cam.transform.position, camPosition, posLerp);
		cam.transform.rotation = Quaternion.Lerp(transform.root.rotation, camRotation, posLerp);
		cam.fieldOfView = Mathf.Lerp(cam.fieldOfView, camFOV, zoomLerp);
	}
}
