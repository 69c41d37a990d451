/*
 * Collects every camera mode on this object, starts with the first one, and cycles through the
 * modes with Left Ctrl+V. Only one mode is enabled at a time, so each mode's enable and disable
 * hooks save and restore its own state.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class CameraController : MonoBehaviour
{
	private BaseCamera[] cameras;
	private BaseCamera currentCam;

	private void Awake()
	{
		cameras = GetComponents<BaseCamera>();
		if(cameras.Length != 0)
		{
			SwitchCameraTo(cameras[0]);
		}
	}

	private void Update()
	{
		if(Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.V))
		{
			// A current camera that is not in the array gives index -1, so the cycle restarts at
			// 0.
			int nextIndex = (GetCameraIndex(currentCam) + 1) % cameras.Length;
			SwitchCameraTo(cameras[nextIndex]);
		}
	}

	public void SwitchCameraTo(BaseCamera c)
	{
		if(currentCam == c)
		{
			return;
		}
		foreach(BaseCamera camera in cameras)
		{
			camera.enabled = false;
		}
		currentCam = c;
		currentCam.enabled = true;
	}

	private int GetCameraIndex(BaseCamera c)
	{
		for(int i = 0; i < cameras.Length; i++)
		{
			if(cameras[i] == c)
			{
				return i;
			}
		}
		return -1;
	}
}
