/*
 * Mouse-driven 2D camera. Holding mouse button 3 pans toward the cursor, and the wheel changes a
 * target field of view clamped between freeCamMinFOV and freeCamMaxFOV. The camera eases toward
 * both targets each frame, and Set switches to this mode with given targets.
 */
using UnityEngine;

public class Free2DCamera : BaseCamera
{
	public float freeCamZoomSpeed = 1f;
	public float freeCamMoveSpeed = 1f;
	public float freeCamZoomLerp = 0.02f;
	public float freeCamPosLerp = 0.1f;
	public float freeCamBoostSpeed = 2.5f;
	public float freeCamMinFOV = 1f;
	public float freeCamMaxFOV = 30f;
	public float freeCamZoomTarget = 15f;

	public Vector3 freeCamPosition;

	public void Set(Vector3 position, float FOV)
	{
		Set();
		freeCamPosition = position;
		freeCamZoomTarget = FOV;
	}

	private void Update()
	{
		SetListenerOnCamera();

		float freeCamMoveSpeed = Input.GetKey(KeyCode.LeftControl) ? this.freeCamBoostSpeed : 1f;
		if(Input.GetKey(KeyCode.Mouse3))
		{
			// Pans by the cursor's pixel offset from screen center divided by 64: a cursor 128 px
			// right of center adds 2 to x per frame at speed 1. Left Ctrl multiplies this by
			// freeCamBoostSpeed, and the same multiplier scales zooming.
			freeCamPosition += (Input.mousePosition - new Vector3(Screen.width / 2, Screen.height / 2, 0f)) / 64f * this.freeCamMoveSpeed * freeCamMoveSpeed;
		}

		freeCamZoomTarget -= Input.mouseScrollDelta.y * freeCamZoomSpeed * freeCamMoveSpeed;
		freeCamZoomTarget = Mathf.Min(Mathf.Max(freeCamMinFOV, freeCamZoomTarget), freeCamMaxFOV);

		cam.transform.position = Vector3.Lerp(cam.transform.position, freeCamPosition, freeCamPosLerp);
		cam.fieldOfView = Mathf.Lerp(cam.fieldOfView, freeCamZoomTarget, freeCamZoomLerp);
	}

	protected override void OnEnable()
	{
		// Runs first, so any restored pose is what the targets start from.
		base.OnEnable();
		// Starts from the current FOV and position so enabling does not trigger a zoom or pan jump.
		freeCamZoomTarget = cam.fieldOfView;
		freeCamPosition = cam.transform.position;
	}
}
