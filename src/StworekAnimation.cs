/*
 * Drives the creature's Animator parameters from its StworekMovement state each frame, and turns
 * the child model about the vertical axis to face the side the input points to. A target x point,
 * aim, eases toward one side of the creature, so the model sweeps through its turn instead of
 * snapping.
 */
using UnityEngine;

public class StworekAnimation : MonoBehaviour {
    private float aim;

    public float rotatingSpan = 8f;
    public float fullVelocity = 20f;
    public float directionAnimateSpeed = 0.1f;
    public Transform model;
    public bool inverseRotation = false;

    private Animator anim;
    private Controls controls;
    private StandardObject standard;
    private StworekMovement movement;

    private void Awake() {
        anim = GetComponentInChildren<Animator>();
        controls = GetComponent<Controls>();
        standard = GetComponent<StandardObject>();
        movement = GetComponent<StworekMovement>();
    }

    private void Update() {
        anim.SetBool("Dead", standard.Dead);
        anim.SetBool("Move", movement.v.move);
        anim.SetFloat("VelocityH", Mathf.Abs(movement.v.velocity.x));
        anim.SetFloat("VelocityV", movement.v.velocity.y);

        float velocityCoef = Mathf.Min(1f, Mathf.Abs(movement.v.velMag) / fullVelocity);
        float signCoef = movement.v.velocity.x > 0 ? 1f : -1f;
        anim.SetFloat("VelocityCoefH", signCoef * velocityCoef);

        // aim moves a fraction of the way toward a point 1.1 spans out on the input side each
        // frame; zero input counts as right.
        this.aim = Mathf.Lerp(this.aim, transform.position.x + (controls.input.h >= 0 ? 1f : -1f) * rotatingSpan * 1.1f, directionAnimateSpeed);

        // For example, with a span of 8 and aim 8.8 units to the right, the value is -1.1, which
        // clamps to -1 and yields a 90 degree yaw in either rotation mode.
        float coef = Mathf.Clamp(((transform.position.x - aim) / rotatingSpan), -1f, 1f);
        Vector3 rotation = new Vector3(0f, inverseRotation ?  -coef * 90f : (180f + coef * 90f), 0f);

        Quaternion localRotation = model.localRotation;
        localRotation.eulerAngles = rotation;
        model.localRotation = localRotation;
    }
}
