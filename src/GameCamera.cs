using UnityEngine;

/// <summary>
/// The match camera. It follows its Target (the local soldier, a killer, a spectated player), leads
/// towards the aim, widens its field of view with the target's speed, keeps inside the map and shakes
/// and flashes on hits. CameraSettings copies the player's tuning into it.
/// </summary>
public class GameCamera : BaseCamera
{
	public static GameCamera instance;
	/// <summary>Width of the world seen at z = 0, updated every frame.</summary>
	public static float worldScreenWidth = 60f;

	[Header("GameCamera")]
	public float ZDistance = 600f;
	public bool smoothMovement = true;
	public float globalShakeScale = 0.05f;
	public float followLerp = 0.5f;
	public float aimScreenPercent = 1.5f;
	public Vector2 aimScreenScale = Vector2.one;
	public Vector3 positionOffset;
	public Vector3 rotationOffset;
	public float defaultPlayFieldOfView = 2f;
	public float minPlayFieldOfView = 0.1f;
	public float maxPlayFieldOfView = 9f;
	public float FOVAddBasedOnDistanceFactor = 1f;
	public float FOVChangeSpeedFactor = 0.3f;
	public float heightRotationFactor = 0.05f;
	public float heightRotationHeight = 0f;
	public float spectatorLerp = 0.05f;
	public float spectatorFieldOfView = 4f;
	public float userSpectatorFieldOfView = 4f;
	public float spectatorRotateFactor = 0f;
	public float shakeDamping = 8f;
	public Color flashColor;

	[HideInInspector] public Vector3 shakeVector;
	[HideInInspector] public Vector2 aimCenterVector;

	Controls target;
	float targetFOV = -1f;
	float flashUntil;
	Vector3 lift;

	public Controls Target
	{
		get { return target; }
		set
		{
			if (target == value)
				return;
			target = value;
			targetFOV = -1f;
			EventAggregator.Publish(EventAggregator.Events.CameraTargetChanged, new BaseGameEvent(gameObject));
		}
	}

	public static bool IsEnabled()
	{
		return instance && instance.isActiveAndEnabled;
	}

	protected override void Awake()
	{
		base.Awake();
		if (FindObjectsOfType<GameCamera>().Length == 1)
			instance = this;
	}

	void Start()
	{
		CameraSettings settings = FindObjectOfType<CameraSettings>();
		if (settings)
			settings.Apply();
		EventAggregator.Publish(EventAggregator.Events.CameraCreated, new BaseGameEvent(gameObject));
	}

	void OnDestroy()
	{
		if (instance == this)
			instance = null;
	}

	/// <summary>A field of view to move to until the target changes, as the death screen zooms.</summary>
	public void SetTargetFOV(float fov)
	{
		targetFOV = fov;
	}

	/// <summary>Shakes by amount, less the farther the point is from the view's centre.</summary>
	public void Shake(Vector3 point, Vector2 direction, float amount)
	{
		if (!cam)
			return;
		float distance = ((Vector2)(point - cam.transform.position)).magnitude;
		float scale = amount * globalShakeScale / (1f + distance / Mathf.Max(1f, worldScreenWidth));
		Vector2 dir = direction.sqrMagnitude > 0f ? direction.normalized : Random.insideUnitCircle;
		shakeVector += (Vector3)(dir * scale);
	}

	public void Flash(Color color, float secs = 0.1f)
	{
		flashColor = color;
		flashUntil = Time.time + secs;
	}

	void LateUpdate()
	{
		if (!cam)
			return;

		Transform camTransform = cam.transform;
		bool following = target && target.player && target.player.IsLocal();
		Vector3 pos = camTransform.position - lift;
		float fov = cam.fieldOfView;
		float wantedFOV = following ? defaultPlayFieldOfView : spectatorFieldOfView;
		float lerp = following ? followLerp : spectatorLerp;

		if (target)
		{
			Vector3 wanted = target.transform.position + positionOffset;
			if (following)
			{
				// Leads towards the mouse: a share of the screen, by its offset from the centre.
				aimCenterVector = (Vector2)Input.mousePosition - new Vector2(Screen.width, Screen.height) * 0.5f;
				Vector2 lead = new Vector2(aimCenterVector.x / Screen.width * aimScreenScale.x, aimCenterVector.y / Screen.height * aimScreenScale.y);
				wanted += (Vector3)(lead * aimScreenPercent * worldScreenWidth * 0.5f);
				Rigidbody2D body = target.GetComponent<Rigidbody2D>();
				if (body)
					wantedFOV += body.velocity.magnitude * FOVAddBasedOnDistanceFactor * 0.1f;
			}
			wanted.z = -ZDistance;
			pos = smoothMovement ? Vector3.Lerp(pos, wanted, Mathf.Clamp01(lerp)) : wanted;
		}
		if (targetFOV > 0f)
			wantedFOV = targetFOV;
		wantedFOV = following ? Mathf.Clamp(wantedFOV, minPlayFieldOfView, maxPlayFieldOfView) : wantedFOV;
		fov = Mathf.Lerp(fov, wantedFOV, Mathf.Clamp01(FOVChangeSpeedFactor));
		cam.fieldOfView = fov;

		if (Map.instance)
			pos = KeepInsideBounds(pos);
		shakeVector = Vector3.Lerp(shakeVector, Vector3.zero, Mathf.Clamp01(shakeDamping * Time.deltaTime));
		float tilt = (pos.y - heightRotationHeight) * heightRotationFactor;
		// Tilted down, the camera rises by as much as keeps the followed point in the view's centre.
		lift = Vector3.up * ZDistance * Mathf.Tan(tilt * Mathf.Deg2Rad);
		camTransform.position = pos + shakeVector + lift;
		camTransform.rotation = Quaternion.Euler(rotationOffset + new Vector3(tilt, 0f, 0f));

		worldScreenWidth = 2f * ZDistance * Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad) * cam.aspect;
	}
}
