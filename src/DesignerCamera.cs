/*
 * Pans the designer camera with a right-button drag and zooms it with the scroll wheel by easing
 * its field of view, ignoring input while the mouse is over UI.
 */
using MEC;
using UnityEngine;

public class DesignerCamera : BaseCamera
{
    [Header("DesignerCamera")]
    public float dragSpeed = 1;
    public float zoomSpeed = 1;

    public float zoomLerp = 0.25f;
    public float maxFOV = 80;
    public float minFOV = 1;

    Vector3 prevPos;
    float targetFOV;

    protected override void Awake()
    {
        targetFOV = Camera.main.fieldOfView;
    }

    void Update()
    {
        if (Helper.GetUIUnderMouse().Count > 0)
        {
            return;
        }
        if (cam == null)
        {
            cam = transform.root.GetComponent<Camera>();
        }

        if (Input.GetMouseButtonDown(1))
        {
            prevPos = Input.mousePosition;
        }

        if (Input.GetMouseButton(1))
        {
            Vector3 currentPos = Input.mousePosition;
            Vector3 moveBy = currentPos - prevPos;
            // Vector3.Lerp clamps t to 0..1, so with dragSpeed 1 and a 60 degree view (t = 60) the
            // camera moves back by the whole pixel delta of the mouse.
            cam.transform.position = Vector3.Lerp(cam.transform.position, cam.transform.position - moveBy, dragSpeed * Camera.main.fieldOfView);
            prevPos = currentPos;
        }
        targetFOV -= Input.mouseScrollDelta.y * zoomSpeed;
        // Eases a quarter of the gap each frame by default: from 60 toward 50 gives 57.5, and the
        // clamp below keeps the applied value within minFOV..maxFOV.
        cam.fieldOfView = Mathf.Lerp(cam.fieldOfView, targetFOV, zoomLerp);
        cam.fieldOfView = Mathf.Clamp(cam.fieldOfView, minFOV, maxFOV);
    }
}
