/*
 * Shows a weapon's remaining ammo as a row of bullet objects under a root transform, with one
 * visible bullet per round. Start hooks the required Weapon's fire and clip-drop events, then
 * builds the bullet list. Each shot hides the bullets past the ammo count. On a clip drop, the
 * clip's rigidbodies are frozen first. Afterwards the root is looked up by name in the new clip,
 * the list is rebuilt and the rigidbodies are released.
 */
using UnityEngine;
using System.Collections.Generic;

[RequireComponent(typeof(Weapon))]
[DisallowMultipleComponent]
public class AmmoBelt : MonoBehaviour
{
	public GameObject bulletPrefab;

	/// <summary>
	/// Bullets root transform.
	/// </summary>
	public Transform bulletsRoot;

	/// <summary>
	/// Bullets distance.
	/// </summary>
	public Vector3 bulletsDistance = new Vector3(0, -0.0327f, 0);

	/// <summary>
	/// Max bullets in belt.
	/// </summary>
	int maxBullets = 35;
	Weapon weapon;
	List<GameObject> bullets;
	string bulletsRootName;

	void Start()
	{
		weapon = GetComponent<Weapon>();
		weapon.beforeDropClipEvent.AddListener(BeforeDropClip);
		weapon.afterDropClipEvent.AddListener(AfterDropClip);
		weapon.fireEvent.AddListener(OnFire);

		bullets = new List<GameObject>();

		// The name is kept because AfterDropClip replaces bulletsRoot with a same-named child of
		// the new clip.
		bulletsRootName = bulletsRoot.name;

		InitBullets();
	}

	void UpdateBullets(int ammo)
	{
		for(int i = 0; i < bullets.Count; i++)
		{
			// List order decides which bullets show: with ammo 3, entries 0 to 2 stay active and
			// the rest are hidden.
			bullets[i].SetActive(i < ammo);
		}
	}

	void InitBullets()
	{
		bullets.Clear();

		foreach(Transform child in bulletsRoot)
		{
			child.gameObject.SetActive(true);
			bullets.Add(child.gameObject);
		}

		// Existing children are reused and only the shortfall up to clipCount is instantiated,
		// each offset by bulletsDistance times its index, so index 2 sits at y -0.0654. Creation
		// stops once the list holds maxBullets.
		for(int i = bullets.Count; i < weapon.clipCount; i++)
		{
			GameObject bulletObject = Instantiate(bulletPrefab);
			bulletObject.transform.parent = bulletsRoot;
			bulletObject.transform.localPosition = Vector3.zero + bulletsDistance * i;
			bulletObject.transform.localRotation = Quaternion.identity;

			bullets.Add(bulletObject);

			if(bullets.Count >= maxBullets)
			{
				break;
			}
		}
	}

	void OnFire(Weapon weapon)
	{
		UpdateBullets(weapon.ammo);
	}

	void BeforeDropClip(Weapon weapon)
	{
		Rigidbody[] bodies = weapon.clip.GetComponentsInChildren<Rigidbody>();
		foreach(Rigidbody rigidbody in bodies)
		{
			rigidbody.detectCollisions = false;
			rigidbody.isKinematic = true;
		}
	}

	void AfterDropClip(Weapon weapon)
	{
		bulletsRoot = weapon.clip.transform.FindDeepChild(bulletsRootName);
		InitBullets();

		Rigidbody[] bodies = weapon.clip.GetComponentsInChildren<Rigidbody>();

		foreach(Rigidbody rigidbody in bodies)
		{
			rigidbody.detectCollisions = true;
			rigidbody.isKinematic = false;
		}
	}
}
