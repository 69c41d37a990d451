/*
 * Drives a 2D surface effector as a belt whose speed decays every physics step, and spins visual
 * parts to match the speed. SetSpeed sets this belt's speed. When the belt is joined by a
 * constraint, it also walks the constraint graph of its island to give every connected belt the
 * same speed, using each constraint's recursed flag so each one is visited once.
 */
using UnityEngine;

public class ConveyorBelt : Modifiable
{
	public Transform[] rotatingParts;
	public float rotateScale = 10f;

	SurfaceEffector2D surface;
	ConstructBody construct;

	void Awake ()
	{
		surface = GetComponent<SurfaceEffector2D>();
		surface.speed = 0;
		construct = GetComponent<ConstructBody>();

		SetRotations(Random.Range(0, 180f));
	}

	void FixedUpdate ()
	{
		if (Extensions.AlmostEquals(surface.speed, 0f, 0.1f) == false)
		{
			SetRotations(surface.speed * rotateScale);
			surface.forceScale = 1f;
			// Speed decays by 8% per step, e.g. 10 becomes 9.2, then 8.464. Once AlmostEquals with
			// tolerance 0.1 reports zero, force is switched off.
			surface.speed *= 0.92f;
		}
		else
		{
			surface.forceScale = 0f;
		}
	}

	public void SetSpeed(float speed)
	{
		_SetSpeed(speed);
		if (construct && construct.constraint != null)
			SetSpeedRecursive(null, speed);
	}

	protected void _SetSpeed(float speed)
	{
		surface.speed = speed;
		surface.forceScale = Extensions.AlmostEquals(surface.speed, 0f, 0.1f) == false ? 1f : 0f;
	}

	public float GetSpeed()
	{
		return surface.speed;
	}

	protected void SetSpeedRecursive(Construct.Island isle, float speed)
	{
		if (isle == null)
		{
			isle = ConstructManager.instance.GetIsland(construct.constraint.p1);
			if (isle == null)
			{
				return;
			}
			foreach (Constraint c in isle.constraints)
			{
				c.recursed = false;
			}
		}
		foreach (Constraint c in construct.constraint.p1.constraints)
		{
			if (c != construct.constraint && c.recursed == false)
			{
				SetSpeedRecursiveOnConstraint(c, isle, speed);
			}
		}
		foreach (Constraint c in construct.constraint.p2.constraints)
		{
			if (c != construct.constraint && c.recursed == false)
			{
				SetSpeedRecursiveOnConstraint(c, isle, speed);
			}
		}
	}

	void SetSpeedRecursiveOnConstraint(Constraint c, Construct.Island isle, float speed)
	{
		c.recursed = true;
		ConveyorBelt belt = c.body.GetComponent<ConveyorBelt>();
		if (belt)
		{
			belt._SetSpeed(speed);
			belt.SetSpeedRecursive(isle, speed);
		}
	}

	public void SetRotations(float rotation)
	{
		foreach (Transform t in rotatingParts)
		{
			var angles = t.rotation.eulerAngles;
			// Subtracting the rotation turns parts clockwise for positive speeds. The angle is
			// wrapped back once it passes ±360.
			var z = angles.z - rotation;
			if (z > 360f)
			{
				z -= 360f;
			}
			if (z < -360f)
			{
				z += 360f;
			}
			t.rotation = Quaternion.Euler(0, 0, z);
		}
	}
}
