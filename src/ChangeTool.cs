/*
 * A room that offers the tools listed as its child RoomItems and takes matching loose objects
 * back. FixedUpdate finds the Available rules once, on a Rules-tagged object. It then keeps each
 * item active only while the rules allow its name, pausing that refresh for showAgainSecs after a
 * click. On the server, a matching root object that is not attached or destroyed and enters the
 * trigger is recycled.
 */
using UnityEngine;

public class ChangeTool : RoomBase
{
	public bool checkAvailable = true;
	public float showAgainSecs = 2f;

	RoomItem[] roomItems;
	float lastClickedTime;
	Available available;

	protected override void Awake()
	{
		base.Awake();
		roomItems = GetComponentsInChildren<RoomItem>();
	}

	protected override void FixedUpdate()
	{
		base.FixedUpdate();

		if (available && Time.time - lastClickedTime > showAgainSecs)
		{
			foreach (RoomItem ri in roomItems)
			{
				ri.gameObject.SetActive(available.IsAvailable(ri.gameObject.name));
			}
		}

		if (checkAvailable && available == null)
		{
			var ruleGo = GameObject.FindGameObjectWithTag("Rules");
			if (ruleGo)
			{
				available = ruleGo.GetComponent<Available>();
				if (available)
				{
					foreach (RoomItem ri in roomItems)
					{
						ri.gameObject.SetActive(available.IsAvailable(ri.gameObject.name));
					}
				}
				// Cleared only once a Rules object exists. The search therefore repeats every
				// physics step until one is found, and stops even if that object has no Available.
				checkAvailable = false;
			}
		}
	}

	public void ClickTool(GameObject caller, RoomItem roomItem)
	{
		GostekGrab grab = caller.GetComponent<GostekGrab>();
		// A caller that is grabbing something cannot take a tool.
		if (grab && grab.IsGrabbing())
		{
			return;
		}
		ClickItem(caller, roomItem.name, roomItem.isWeapon, roomItem.hideOnClick);
		lastClickedTime = Time.time;
	}

	protected override void OnTriggerEnter2D(Collider2D col)
	{
		if(Net.IsDedicated)
		{
			return;
		}

		base.OnTriggerEnter2D(col);
		if (Net.IsServer)
		{
			StandardObject standard = col.GetComponent<StandardObject>();
			ConstructAttachment attachment = col.GetComponent<ConstructAttachment>();
			if (col.transform.parent == null && standard && MultiTagsHelperMethods.HasTag(col.gameObject, StandardObject.DESTROYED) == false)
			{
				if (attachment == null || attachment.IsAttached() == false)
				{
					foreach (RoomItem roomItem in roomItems)
					{
						if (standard.prefabName == roomItem.name)
						{
							Master_Recycle(standard.gameObject);
							return;
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Rooms with a ChangeTool go through ClickTool. Other rooms receive the item's clickFunction
	/// as a message, with the item as argument.
	/// </summary>
	public static void ClickItem(GameObject go, RoomBase room, RoomItem roomItem)
	{
		if (room && roomItem)
		{
			ChangeTool changeTool = room.GetComponent<ChangeTool>();
			if (changeTool)
			{
				changeTool.ClickTool(go, roomItem);
			}
			else if (string.IsNullOrEmpty(roomItem.clickFunction) == false)
			{
				room.SendMessage(roomItem.clickFunction, roomItem.gameObject, room.gameObject);
			}
		}
	}
}
