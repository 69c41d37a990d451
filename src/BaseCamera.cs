/*
 * Shared base for camera modes that all drive the one Camera on the transform root. Switching goes
 * through the CameraController on the same object, which disables every mode and then enables one.
 * Enabling records the camera's current pose and field of view as defaults and swaps in this
 * mode's depth-of-field focus. When restoreTransform is set, enabling also jumps back to the pose
 * saved when this mode was last disabled. Helpers keep the view inside the map bounds and park the
 * audio listener in front of the camera.
 */
using Newtonsoft.Json;
using UnityEngine;
using UnityStandardAssets.CinematicEffects;

public class BaseCamera : MonoBehaviour
{
	[HideInInspector] public Camera cam;
	[HideInInspector] public AudioListener listener;

	private DepthOfField depth;
	private DepthOfField.FocusSettings defaultFocus;
	/// <summary>
	/// Applied to the depth-of-field effect on enable only when both its near and far blur radii
	/// are nonzero; defaultFocus keeps the effect's previous focus so OnDisable can put it back.
	/// </summary>
	public DepthOfField.FocusSettings focus;

	[Header("BaseCamera")]
	[JsonProperty("ListenerDistance")]
	public float listenerDistance = 20f;
	public bool keepInBoundsLeft;
	public bool keepInBoundsRight;
	public bool keepInBoundsTop;
	public bool keepInBoundsBottom;
	public float lowerBoundAdjust = 10f;
	public float leftBoundAdjust = 1f;
	public float rightBoundAdjust = 1f;

	[HideInInspector] public bool outOfFocus;
	public float upperBoundAdjust = 0f;
	public bool restoreTransform = false;

	// Default camera configuration.
	protected Vector3 defaultPos;
	/// <summary>
	/// Pose and field of view saved on disable. thisZoom stays 0 until the first disable, and that
	/// keeps OnEnable from restoring before anything was saved.
	/// </summary>
	protected Vector3 thisPos;
	protected Quaternion defaultRot;
	protected Quaternion thisRot;
	protected float defaultZoom;
	protected float thisZoom;
	protected CameraController controller;

	protected virtual void Awake()
	{
		cam = transform.root.GetComponent<Camera>();
		// Without a root Camera these lookups are skipped, and OnDisable does nothing either.
		if(!cam) return;

		depth = GetComponentInParent<DepthOfField>();
		listener = transform.root.GetComponentInChildren<AudioListener>();
		controller = GetComponent<CameraController>();
	}

	public virtual void Set()
	{
		controller.SwitchCameraTo(this);
	}

	/// <summary>
	/// Shifts pos by how far the screen edges overshoot the map bounds, with the edges taken as
	/// world points for the bottom-left and top-right pixels. A map with near-zero extents leaves
	/// pos unchanged. Right and top are pushed back only when the view is smaller than the map on
	/// that axis, while left and bottom are always checked, so a view wider than the map lines up
	/// with the left edge. Example: center x 0, extents 50 and rightBoundAdjust 1 give 49, so a
	/// right edge at 52 moves pos.x by -3.
	/// </summary>
	protected Vector3 KeepInsideBounds(Vector3 pos)
	{
		Bounds bounds = Map.instance.bounds;
		if (bounds.extents.x < 0.01f || bounds.extents.y < 0.01f)
			return pos;

		Vector3 min = Helper.GetWorldPositionOnPlane(new Vector3(0, 0, 0));
		Vector3 max = Helper.GetWorldPositionOnPlane(new Vector3(Screen.width, Screen.height, 0));

		float extend;

		if(max.x - min.x < bounds.size.x)
		{
			extend = bounds.center.x + bounds.extents.x - rightBoundAdjust;
			if(keepInBoundsRight && max.x > extend)
				pos.x += extend - max.x;
		}

		extend = bounds.center.x - bounds.extents.x + leftBoundAdjust;
		if(keepInBoundsLeft && min.x < extend)
			pos.x += extend - min.x;

		if(max.y - min.y < bounds.size.y)
		{
			extend = bounds.center.y + bounds.extents.y - upperBoundAdjust;
			if(keepInBoundsTop && max.y > extend)
				pos.y += extend - max.y;
		}
		extend = bounds.center.y - bounds.extents.y - lowerBoundAdjust;
		if(keepInBoundsBottom && min.y < extend)
		{
			pos.y += extend - min.y;
		}

		return pos;
	}

	public Vector3 GetWorldPlanePosition()
	{
		Vector3 pos = transform.root.position;
		pos.z = 0;
		return pos;
	}

	protected void SetListener(Transform parent, Vector3 listenerPos, float listenerDistance)
	{
		if (!listener) return;

		listener.transform.parent = parent;
		listenerPos.z = listenerDistance;
		listener.transform.localPosition = listenerPos;
		listener.transform.localRotation = Quaternion.identity;
	}

	public void SetListenerOnCamera()
	{
		// Passes the distance to the z=0 plane: with this transform at z -20, the listener sits 20
		// units ahead along local z.
		SetListener(transform, Vector3.zero, -transform.position.z);
	}

	protected virtual void OnEnable()
	{
		cam = transform.root.GetComponent<Camera>();
		if (!cam) return;

		if(depth)
		{
			defaultFocus = depth.focus;
			if(!focus.nearBlurRadius.AlmostEquals(0f) && !focus.farBlurRadius.AlmostEquals(0f))
				depth.focus = focus;
		}

		defaultPos = cam.transform.position;
		defaultRot = cam.transform.rotation;
		defaultZoom = cam.fieldOfView;

		if(restoreTransform && thisZoom > 0f)
		{
			cam.transform.position = thisPos;
			cam.transform.rotation = thisRot;
			cam.fieldOfView = thisZoom;
		}
	}

	protected virtual void OnDisable()
	{
		if (!cam) return;

		if (depth)
			depth.focus = defaultFocus;

		thisPos = cam.transform.position;
		thisRot = cam.transform.rotation;
		thisZoom = cam.fieldOfView;
	}

	protected virtual void OnApplicationFocus(bool hasFocus)
	{
		outOfFocus = !hasFocus;
	}
}
