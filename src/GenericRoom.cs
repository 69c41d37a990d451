/*
 * A room that can be upgraded by replacing it with a prefab room, and that breaks into physical
 * debris when its construct body is destroyed. Start gives each model mesh a convex collider and a
 * rigidbody, then keeps them disabled and kinematic. OnDestruct turns them on, hides the upgraded
 * room, and moves this room under a temporary parent with a DieTimer of random lifetime. On the
 * server, ClickUpgrade takes the item the caller is grabbing or holding and passes it to Upgrade,
 * which spawns transformToRoom as a child and sends it the item.
 */
using System;
using UltimateFracturing;
using UnityEngine;

public class GenericRoom : RoomBase
{
	[Header("Generic Room")]
	public GameObject transformToRoom;
	public Transform roomModels;
	public LayerMask cantOverlap;
	public GameObject hideOnUpgrade;
	GameObject instantiatedRoom;
	ConstructBody cbody;

	protected override void Start()
	{
		base.Start();
		cbody = transform.parent.GetComponentInChildren<ConstructBody>();
		if (cbody)
		{
			cbody.OnDestruct.AddListener(OnDestruct);
		}

		foreach (MeshRenderer mr in roomModels.GetComponentsInChildren<MeshRenderer>())
		{
			mr.gameObject.AddComponent<MeshCollider>().convex = true;
			mr.gameObject.AddComponent<Rigidbody>().interpolation = RigidbodyInterpolation.Interpolate;
		}
		SetDestructionPhysics(false);
	}

	public void ClickUpgrade(GameObject caller)
	{
		if (Net.IsServer)
		{
			GameObject usedItem = null;
			ItemPickup holder = caller.GetComponent<ItemPickup>();
			GostekGrab grab = caller.GetComponent<GostekGrab>();
			// A grabbed body takes priority over a held item, and only one of them is used.
			if (grab && grab.GetGrabbedBody(0))
			{
				usedItem = grab.GetGrabbedBody(0).gameObject;
				grab.Master_Drop(grab.GetGrabbedBody(0));
			}
			else if (holder)
			{
				Item holding = holder.GetItemComponent<Item>();
				if (holding)
				{
					usedItem = holding.gameObject;
					holder.Master_Drop(holding);
				}
			}

			if (usedItem)
			{
				Upgrade(usedItem);
			}
		}
	}

	public void Upgrade(GameObject item)
	{
		if (transformToRoom == null)
		{
			return;
		}

		instantiatedRoom = Instantiate(transformToRoom);
		instantiatedRoom.transform.SetParent(transform, false);
		instantiatedRoom.transform.localPosition = Vector3.zero;

		HideUI();
		collider.enabled = false;
		// After an upgrade, this room's collider and updates are off. OnBuildCursor turns the
		// collider back on.
		enabled = false;
		if (hideOnUpgrade)
		{
			hideOnUpgrade.SetActive(false);
		}

		instantiatedRoom.GetComponent<RoomBase>().SendMessage("Upgraded", item);
	}

	void OnDestruct()
	{
		SetDestructionPhysics(true);
		if (instantiatedRoom)
		{
			instantiatedRoom.SetActive(false);
		}
		if (hideOnUpgrade)
		{
			hideOnUpgrade.SetActive(false);
		}
	}

	void OnBuildCursor(Construct.Build build)
	{
		collider.enabled = true;
		enabled = false;
		if (build.cursorStyle != Construct.CursorStyle.Disconnect
			&& build.cursorStyle != Construct.CursorStyle.Replace
			&& build.cursorStyle != Construct.CursorStyle.Illegal)
		{
			// During placement, any overlap with a cantOverlap layer marks the cursor illegal and
			// makes each overlapping collider glow red.
			int collides = PhysUtils.Collides(collider, cantOverlap);
			if (collides > 0)
			{
				build.cursorStyle = Construct.CursorStyle.Illegal;
				for (int i = 0; i < collides; i++)
				{
					GlowObject.SetObjectGlow(PhysUtils.colliders[i].gameObject, Color.red);
				}
			}
		}
	}

	void SetDestructionPhysics(bool on)
	{
		foreach (MeshCollider mc in roomModels.GetComponentsInChildren<MeshCollider>())
		{
			mc.enabled = on;
		}
		foreach (Rigidbody mr in roomModels.GetComponentsInChildren<Rigidbody>())
		{
			mr.isKinematic = !on;
		}
		if (on)
		{
			// The room leaves its parent and is removed after 2 to 4 seconds.
			transform.parent = Map.instance.constructTemp;
			var die = gameObject.AddComponent<DieTimer>();
			die.SecondsToDie = UnityEngine.Random.Range(2f, 4f);
		}
	}
}
