/*
 * Glides the camera in x and y toward Target and eases its field of view toward TargetFov. Step
 * size is shaped by targetCurve, evaluated on how much of the starting distance is already
 * covered. A small sway is added that shrinks as the field of view widens. Setting either property
 * records the starting distance that serves as that fraction's denominator, and each frame the
 * child GameCamera is asked to put the listener on the camera.
 */
using UnityEngine;

public class FlowCamera : MonoBehaviour
{
    [SerializeField]
    public AnimationCurve targetCurve;
    private Vector3 target;
    public float speedFactor = 1;
    public float fovSpeedFactor = 0.01f;
    public float swaySpeed = 1;
    public float swayAmount = 0.01f;
    private float initialTargetDistance;
    private float fov;
    private float initialFovDistance;
    private Camera cam;
    private GameCamera gameCam;

    public Vector3 Target
    {
        get
        {
            return target;
        }

        set
        {
            target = value;
            initialTargetDistance = GetDistanceToTarget();
        }
    }

    public float TargetFov
    {
        get
        {
            return fov;
        }

        set
        {
            fov = value;
            // Reads cam, so TargetFov can be set only after Awake has found the camera.
            initialFovDistance = GetFovTargetDistance();
        }
    }

    private void Awake()
    {
        cam = transform.root.GetComponent<Camera>();
        gameCam = GetComponentInChildren<GameCamera>();
    }

    float GetDistanceToTarget()
    {
        return (target - transform.position).magnitude;
    }

    float GetFovTargetDistance()
    {
        return Mathf.Abs(fov - cam.fieldOfView);
    }

    private void Update()
    {
        if (gameCam)
        {
            gameCam.SetListenerOnCamera();
        }

        // Nothing moves or zooms until Target has been set at least 0.001 away from the camera.
        if (targetCurve == null || initialTargetDistance <= 0.001f)
        {
            return;
        }

        // Example: starting 10 away and now 4 away gives 0.6. The step is the direction times the
        // curve value at 0.6 (at least 0.01) times 10 times speedFactor, applied once per frame.
        float amount = 1.0f - (GetDistanceToTarget() / initialTargetDistance);
        Vector3 direction = (target - transform.position).normalized * Mathf.Max(0.01f, targetCurve.Evaluate(amount)) * initialTargetDistance * speedFactor;
        Vector3 pos = transform.position;
        pos.x += direction.x;
        pos.y += direction.y;

        // If TargetFov equals the current field of view when set, initialFovDistance is 0, so amount
        // is taken as 1 and the change is 0. The curve value is clamped to at least 0.01.
        amount = initialFovDistance > 0 ? 1.0f - (GetFovTargetDistance() / initialFovDistance) : 1.0f;
        float fovDir = (Mathf.Sign(fov - cam.fieldOfView) * 0.1f * Mathf.Max(0.01f, targetCurve.Evaluate(amount)) * initialFovDistance) * fovSpeedFactor;
        cam.fieldOfView += fovDir;
        
        // Sway is divided by the field of view, floored at 1, so at 60 degrees its size is
        // swayAmount/60.
        float sway = Mathf.Max(1, cam.fieldOfView);
        pos.x += Mathf.Sin(Time.time * swaySpeed) * swayAmount / sway;
        pos.y += Mathf.Sin((Time.time + 111) * swaySpeed) * swayAmount / sway;
        pos.y += Mathf.Cos(Time.time * swaySpeed) * swayAmount / sway;
        transform.position = pos;
    }
}
