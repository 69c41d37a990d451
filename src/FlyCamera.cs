/*
 * Free-flying camera: arrow keys and Page Up/Down move it along its own axes, holding mouse button
 * 3 locks the cursor and turns it with the mouse, and the scroll wheel dollies it forward. Home
 * returns to the pose and field of view recorded when the mode was enabled. When not
 * mouse-looking, an object picked under the cursor with End becomes a target that the camera keeps
 * facing while sidestepping, so it circles the target. Delete drops the target.
 */
using UnityEngine;

public class FlyCamera : BaseCamera
{
	public float movementSpeed = 10f;
	public float fastMovementSpeed = 100f;
	public float freeLookSensitivity = 3f;
	public float zoomSensitivity = 10f;
	public float fastZoomSensitivity = 50f;

	public float rotationSpeed = 100f;
	public float rotationSpeedSensitivity = 20f;
	private bool looking = false;
	public Transform target;

	protected override void Awake()
	{
		base.Awake();
	}

	private void Update()
	{
		Transform t = cam.transform;
		if(Input.GetKey(KeyCode.Home))
		{
			cam.transform.position = defaultPos;
			cam.transform.rotation = defaultRot;
			cam.fieldOfView = defaultZoom;
		}
		bool fastMode = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
		// Each step is speed times Time.fixedDeltaTime rather than the frame time, so with a 0.02
		// timestep the default 10 moves 0.2 units per frame at any frame rate.
		float currentMovementSpeed = (fastMode ? this.fastMovementSpeed : this.movementSpeed);
		if(Input.GetKey(KeyCode.LeftArrow))
		{
			t.position = t.position + (-t.right * currentMovementSpeed * Time.fixedDeltaTime);
		}
		if(Input.GetKey(KeyCode.RightArrow))
		{
			t.position = t.position + (t.right * currentMovementSpeed * Time.fixedDeltaTime);
		}
		if(Input.GetKey(KeyCode.UpArrow))
		{
			t.position = t.position + (t.forward * currentMovementSpeed * Time.fixedDeltaTime);
		}
		if(Input.GetKey(KeyCode.DownArrow))
		{
			t.position = t.position + (-t.forward * currentMovementSpeed * Time.fixedDeltaTime);
		}
		if(Input.GetKey(KeyCode.PageUp))
		{
			t.position = t.position + (t.up * currentMovementSpeed * Time.fixedDeltaTime);
		}
		if(Input.GetKey(KeyCode.PageDown))
		{
			t.position = t.position + (-t.up * currentMovementSpeed * Time.fixedDeltaTime);
		}

		if(looking)
		{
			float newRotationX = t.localEulerAngles.y + Input.GetAxis("Mouse X") * freeLookSensitivity;
			// Mouse Y is subtracted because a positive x Euler angle pitches down; roll is forced
			// to 0.
			float newRotationY = t.localEulerAngles.x - Input.GetAxis("Mouse Y") * freeLookSensitivity;
			t.localEulerAngles = new Vector3(newRotationY, newRotationX, 0f);
		}

		float axis = Input.GetAxis("Mouse ScrollWheel");
		if(axis != 0f)
		{
			if(Input.GetKey(KeyCode.RightControl))
			{
				// Right Ctrl with the wheel changes the orbit speed instead of dollying. The speed
				// can pass zero and turn negative, which reverses the orbit direction.
				rotationSpeed += axis * rotationSpeedSensitivity;
			}
			else
			{
				float zoomSens = fastMode ? this.fastZoomSensitivity : this.zoomSensitivity;
				t.position = t.position + t.forward * axis * zoomSens;
			}
		}

		if(Input.GetKeyDown(KeyCode.Mouse3))
		{
			StartLooking();
		}
		else if(Input.GetKeyUp(KeyCode.Mouse3))
		{
			StopLooking();
		}
		if(!looking)
		{
			PickTarget();
			if(target)
			{
				// Looking at the target and then moving along local right each frame traces a
				// circle around it; the default 100 with a 0.02 timestep gives 2 units per frame.
				t.LookAt(target);
				t.Translate(Vector3.right * Time.fixedDeltaTime * rotationSpeed);
			}
		}
	}

	public void StartLooking()
	{
		looking = true;
		Cursor.lockState = CursorLockMode.Locked;
	}

	public void StopLooking()
	{
		looking = false;
		Cursor.lockState = CursorLockMode.None;
	}

	private void PickTarget()
	{
		if(Input.GetKeyUp(KeyCode.End))
		{
			Transform objectTrans = GetObjectUnderMouse();
			if(objectTrans)
			{
				target = objectTrans;
			}
		}
		if(Input.GetKeyDown(KeyCode.Delete) && target)
		{
			Debug.Log("Removed cam target");
			target = null;
		}
	}

	private Transform GetObjectUnderMouse()
	{
		// Picks with Camera.main rather than cam, trying a 3D physics hit first and then a 2D
		// collider on the same ray.
		Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
		RaycastHit hit3D;
		if(Physics.Raycast(ray, out hit3D))
		{
			return hit3D.collider.transform;
		}
		RaycastHit2D hit2D = Physics2D.GetRayIntersection(ray, float.PositiveInfinity);
		if(hit2D.collider != null)
		{
			return hit2D.collider.transform;
		}
		return null;
	}

	private void OnGUI()
	{
		if(Input.GetKey(KeyCode.End))
		{
			// Event mouse coordinates are GUI ones with the origin at the top left, as GUI.Label
			// expects, so the object's name is drawn beside the cursor while End is held.
			float x = Event.current.mousePosition.x;
			float y = Event.current.mousePosition.y;
			Transform objectUnderMouse = GetObjectUnderMouse();
			if(objectUnderMouse)
			{
				GUI.Label(new Rect(x, y, 200, 30), objectUnderMouse.name);
			}
		}
	}

	protected override void OnEnable()
	{
		base.OnEnable();
	}

	protected override void OnDisable()
	{
		base.OnDisable();
	}

}
