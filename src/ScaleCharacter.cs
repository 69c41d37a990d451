/*
 * Resizes a rigged character by body region from scale factors, always measured against the local
 * scales captured in Awake, so repeated calls don't compound. Arms scale only along y. Legs, chest
 * and pelvis scale in x and y, and the head uniformly.
 */
using System.Collections.Generic;
using UnityEngine;

public class ScaleCharacter : MonoBehaviour
{
	public Transform[] foreArms;

	public Transform[] upperArms;

	public Transform[] hands;

	public Transform head;

	public Transform chest;

	public Transform pelvis;

	public Transform[] thighs;

	public Transform[] calves;

	public Transform[] feet;

	public float headScale = 1f;

	public float armsScale = 1f;

	public float chestScale = 1f;

	public float legsScale = 1f;

	public float feetScale = 1f;

	private List<Vector3> initForeArms;

	private List<Vector3> initUpperArms;

	private List<Vector3> initHands;

	private Vector3 initChest;

	private Vector3 initPelvis;

	private Vector3 initHead;

	private List<Vector3> initThighs;

	private List<Vector3> initCalves;

	private List<Vector3> initFeet;

	/// <summary>
	/// Each init list is filled in array order, so index i matches the same bone in its array. The
	/// arrays must not change length after Awake.
	/// </summary>
	private void Awake()
	{
		initUpperArms = new List<Vector3>();
		foreach (Transform upperArm in upperArms)
		{
			initUpperArms.Add(upperArm.transform.localScale);
		}
		initForeArms = new List<Vector3>();
		foreach (Transform foreArm in foreArms)
		{
			initForeArms.Add(foreArm.transform.localScale);
		}
		initHands = new List<Vector3>();
		foreach (Transform hand in hands)
		{
			initHands.Add(hand.transform.localScale);
		}
		initThighs = new List<Vector3>();
		foreach (Transform thigh in thighs)
		{
			initThighs.Add(thigh.transform.localScale);
		}
		initCalves = new List<Vector3>();
		foreach (Transform calf in calves)
		{
			initCalves.Add(calf.transform.localScale);
		}
		initFeet = new List<Vector3>();
		foreach (Transform foot in feet)
		{
			initFeet.Add(foot.transform.localScale);
		}
		initChest = chest.transform.localScale;
		initPelvis = pelvis.transform.localScale;
		initHead = head.transform.localScale;
		UpdateScale();
	}

	public void UpdateScale()
	{
		// Arms, legs, chest and head factors are clamped to 0.5–1.5 before use.
		armsScale = Mathf.Clamp(armsScale, 0.5f, 1.5f);
		legsScale = Mathf.Clamp(legsScale, 0.5f, 1.5f);
		chestScale = Mathf.Clamp(chestScale, 0.5f, 1.5f);
		headScale = Mathf.Clamp(headScale, 0.5f, 1.5f);
		for (int i = 0; i < foreArms.Length; i++)
		{
			ScaleY(foreArms[i], initForeArms[i], armsScale);
		}
		for (int j = 0; j < upperArms.Length; j++)
		{
			ScaleY(upperArms[j], initUpperArms[j], armsScale);
		}
		for (int k = 0; k < hands.Length; k++)
		{
			// Hands take the fourth root of the arm factor, so 1.5 becomes about 1.107.
			ScaleY(hands[k], initHands[k], Mathf.Sqrt(Mathf.Sqrt(armsScale)));
		}
		for (int l = 0; l < thighs.Length; l++)
		{
			ScaleXY(thighs[l], initThighs[l], legsScale);
		}
		for (int m = 0; m < calves.Length; m++)
		{
			ScaleXY(calves[m], initCalves[m], legsScale);
		}
		for (int n = 0; n < feet.Length; n++)
		{
			// Feet take the eighth root of the leg factor, so 1.5 becomes about 1.052.
			ScaleXY(feet[n], initFeet[n], Mathf.Sqrt(Mathf.Sqrt(Mathf.Sqrt(legsScale))));
		}
		float chestShare = 0.66f;
		// The chest leans 66% toward chestScale and the pelvis 66% toward legsScale. With legs 1.5
		// and chest 0.5, the chest gets 0.84 and the pelvis 1.16.
		float scale = legsScale * (1f - chestShare) + chestScale * chestShare;
		ScaleXY(chest, initChest, scale);
		float scale2 = legsScale * chestShare + chestScale * (1f - chestShare);
		ScaleXY(pelvis, initPelvis, scale2);
		ScaleXYZ(head, initHead, headScale);
	}

	private void ScaleXY(Transform t, Vector3 init, float scale)
	{
		Vector3 localScale = t.localScale;
		localScale.x = init.x * scale;
		localScale.y = init.y * scale;
		t.localScale = localScale;
	}

	private void ScaleY(Transform t, Vector3 init, float scale)
	{
		Vector3 localScale = t.localScale;
		localScale.y = init.y * scale;
		t.localScale = localScale;
	}

	private void ScaleXYZ(Transform t, Vector3 init, float scale)
	{
		Vector3 localScale = t.localScale;
		localScale.x = init.x * scale;
		localScale.y = init.y * scale;
		localScale.z = init.z * scale;
		t.localScale = localScale;
	}
}
