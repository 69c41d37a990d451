/*
 * Runs a room that players can open and buy items from. Start finds or creates the room's panel
 * under the shared UI root, and Update fetches the team resources and costs, then closes the panel
 * on right-click, Escape, move, jump or an "exit" tag. ShowUI calls UpdateUI on a timer until
 * HideUI stops it. ClickItem runs HasResources, then GiveItem, then HideAndShow. GiveItem and
 * Master_Recycle only act when Net.IsServer, where they spawn, hand over or destroy objects and
 * change team resources through the costs table.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using static UberAudio.AudioManager;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class RoomBase : ButtonsItem {
	/// <summary>
	/// Static, so it is shared by every room; SetControls sets it to the room now holding a
	/// Controls and clears it on release.
	/// </summary>
	public static RoomBase controlled;

	[Header("Optional GUI")]
	public GameObject roomUIPrefab;	// auto created in root

	public bool showButtonsOnTrigger = false;

	public float updateUISecs = 0.5f;


	// do not modify:
	protected GameObject roomUI;
	protected Controls controls;
	protected TeamResources resources;
	protected Costs costs;
	protected Team team;
	protected new Collider2D collider;



	protected override void Start() {
		base.Start();
		ui = InGameUI.instance;
		team = GetComponent<Team>();
		collider = GetComponent<Collider2D>();

		if (roomUIPrefab && ui && ui.roomsRoot) {
			// find in root
			var go = ui.roomsRoot.Find(roomUIPrefab.name);
			if (go != null) {
				roomUI = go.gameObject;
			}
			// create under
			if (roomUI == null) {
				Debug.Log("Creating UI " + roomUIPrefab.name);
				roomUI = Instantiate(roomUIPrefab, ui.roomsRoot);
				// "(Clone)" is removed so that later Find calls by the prefab name match this
				// instance.
				roomUI.name = roomUI.name.Replace("(Clone)", "");
				roomUI.SetActive(false);
			}
		}
	}

	protected override void FixedUpdate() {
		base.FixedUpdate();
	}

	protected override void Update() {
		base.Update();
		// Tried again each frame while TeamResources.instance is still null, and costs is read
		// from that same object.
		if(resources == null) {
			resources = TeamResources.instance;
			if (resources) {
				costs = resources.GetComponent<Costs>();
			}
		}

		if (roomUI && roomUI.activeInHierarchy) {
			if (Input.GetMouseButtonDown(1) || Input.GetKeyDown(KeyCode.Escape)
						|| (controls && (controls.JustPressed(InputCode.Move) || controls.JustPressed(InputCode.Jump))
						|| roomUI && roomUI.activeInHierarchy && roomUI.HasTag("exit"))) {
				Exit();
			}
		}
	}

	protected virtual void UpdateUI() {
		if (roomUI == null) {
			return;
		}
	}

	public virtual void ShowUI() {
		if (roomUI == null || Global.NoHUD) {
			return;
		}
		ClearButtons();
		roomUI.SetActive(true);
		roomUI.SendMessage("OnShowUI", SendMessageOptions.DontRequireReceiver);
		// Runs UpdateUI right away and then every updateUISecs seconds (0.5 by default) until
		// HideUI calls CancelInvoke.
		InvokeRepeating("UpdateUI", 0f, updateUISecs);
	}

	public virtual void HideUI() {
		if (roomUI == null) {
			return;
		}
		roomUI.SendMessage("OnHideUI", SendMessageOptions.DontRequireReceiver);
		roomUI.SetActive(false);
		roomUI.RemoveTag("exit");

		EventSystem.current.SetSelectedGameObject(null);
		CancelInvoke("UpdateUI");
	}

	/// <summary>
	/// Returns true when resources are infinite, no costs table exists or the item has no entry.
	/// Otherwise it returns false as soon as any cost is more than the team holds: a cost of metal
	/// 3 against 2 held gives false.
	/// </summary>
	public bool HasResources(string item) {
		if (TeamResources.INFINITE) {
			return true;
		}
		if(costs == null) {
			return true;
		}
		var dict = costs.Get(item);
		if(dict == null) {
			return true;
		}
		foreach (var pair in dict) {
			if (resources.Get(team.Number, pair.Key) < pair.Value) {
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Each cost is multiplied by modifier and rounded, so -1 charges and 1 refunds; a cost of 3
	/// with modifier -1 applies -3. An empty entry returns true and changes nothing, and a missing
	/// entry returns false.
	/// </summary>
	public bool Master_ModifyResources(string item, float modifier) {
		if (costs == null) {
			return false;
		}
		var dict = costs.Get(item);
		if(dict != null) {
			if (dict.Count == 0) {
				return true;
			}
			foreach (var pair in dict) {
				resources.Master_Modify(team.Number, pair.Key, Mathf.RoundToInt(modifier * pair.Value));
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// On a client this returns true for any non-null go and does nothing. On the server a weapon
	/// the holder already has returns false. Otherwise every carried item is recycled, because
	/// itemName is left empty, before the new weapons are given, and the cost is charged after
	/// either branch.
	/// </summary>
	public bool GiveItem(GameObject go, string itemName, bool weapon) {
		if (go) {
			if (Net.IsServer) {
				if (weapon) {
					var pickup = go.GetComponent<ItemPickup>();
					if (pickup && pickup.GetItemWithName(itemName)) {
						return false;
					}
					if (pickup && !pickup.GetItemWithName(itemName)) {
						RecycleItems(go);
						SpawnLoadout.Master_GiveWeapons(resources.gameObject, go, itemName);
					}
				} else {
					var grab = go.GetComponent<GostekGrab>();
					if (grab) {
						Master_MakeObjectAndGrab(itemName, go.transform.position, grab);
					}
				}
				Master_ModifyResources(itemName, -1f);
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// With an empty itemName every slot item is recycled; otherwise only items whose prefabName
	/// matches. Each item is dropped before it is destroyed.
	/// </summary>
	public void RecycleItems(GameObject holder, string itemName = "") {
		if (holder) {
			var pickup = holder.GetComponent<ItemPickup>();
			if (pickup) {
				foreach (var slot in pickup.slots) {
					if (slot.item) {
						var name = slot.item.GetComponent<StandardObject>().prefabName;
						if (string.IsNullOrEmpty(name)) {
							Debug.LogWarning("Recycle: Name empty!");
						}
						if (string.IsNullOrEmpty(itemName) || name == itemName) {
							var item = slot.item.gameObject;
							pickup.Drop(slot.item, false);
							Master_Recycle(item);
						}
					}
				}
			}
		}
	}

	public void Master_Recycle(GameObject item) {
		if (!item || !Net.IsServer ) {
			return;
		}
		var name = item.GetComponent<StandardObject>().prefabName;
		if (string.IsNullOrEmpty(name)) {
			Debug.LogWarning("Recycle: Name empty!");
		}
		// Refunds the item's cost, then adds the GOT_COST tag before destroying it.
		Master_ModifyResources(name, 1f);
		item.AddTag(TeamResources.GOT_COST);
		item.GetComponent<StandardObject>().Master_DeathAndDestroy();
	}

	protected virtual void OnTriggerEnter2D(Collider2D col) {
	}

	/// <summary>
	/// Buttons show only while the local, living player stands in the trigger and the panel is
	/// closed; if that player is dead the buttons are cleared.
	/// </summary>
	protected virtual void OnTriggerStay2D(Collider2D col) {
		if (Net.IsDedicated) {
			return;
		}
		if (showButtonsOnTrigger) {
			if (roomUI == null || !roomUI.activeInHierarchy) {
				if (col.gameObject.HasTag("Player") && enabled) {
					var controls = col.GetComponent<Controls>();
					if (controls && controls.IsLocal()) {
						if (!col.GetComponent<StandardObject>().Dead) {
							ShowAllButtons(gameObject);
						} else {
							ClearButtons();
						}
					}
				}
			}
		}
	}

	protected virtual void OnTriggerExit2D(Collider2D col) {
		if (Net.IsDedicated) {
			return;
		}
		if (showButtonsOnTrigger && col.gameObject.HasTag("Player")) {
			var controls = col.GetComponent<Controls>();
			if (controls && controls.IsLocal()) {
				ClearButtons();
			}
		}
	}

	private void Exit() {
		HideUI();
		ClearButtons();
		SetControls(null);
	}

	/// <summary>
	/// The used count of the old Controls is lowered before the new one is stored and raised, so
	/// each Controls counts each room once.
	/// </summary>
	private void SetControls(Controls ctrls) {
		if (controls) {
			controls.used--;
		}
		if (ctrls == null) {
			controls = null;
			controlled = null;
			return;
		}
		controls = ctrls;
		controlled = this;
		controls.used++;
	}

	/// <summary>
	/// Plays "NoAmmo" when the item can't be paid for; a successful give can hide the matching
	/// child until it can be paid for again.
	/// </summary>
	protected bool ClickItem(GameObject caller, string name, bool weapon, bool hide = true) {
		if (HasResources(name)) {
			if (GiveItem(caller, name, weapon)) {
				if (hide) {
					StartCoroutine(HideAndShow(name));
				}
				return true;
			}
		} else {
			Instance.Play("NoAmmo");
		}
		return false;
	}

	/// <summary>
	/// Hides the child whose name matches the item, waits 0.5 s, then checks every 0.5 s until the
	/// item can be paid for, and waits 1 s more when no Controls is held.
	/// </summary>
	private IEnumerator HideAndShow(string name) {
		var item = transform.FindDeepChild(name);
		if (item) {
			item.gameObject.SetActive(false);
		}
		yield return new WaitForSeconds(0.5f);
		while (!HasResources(name)) {
			yield return new WaitForSeconds(0.5f);
		}
		if (controls == null) {
			yield return new WaitForSeconds(1f);
		}
		if (item) {
			item.gameObject.SetActive(true);
		}
	}

	/// <summary>
	/// Compares GameObject names and returns the first match, or null.
	/// </summary>
	public RoomItem GetRoomItemByName(string name) {
		var all = GetComponentsInChildren<RoomItem>();
		foreach (var ri in all) {
			if (ri.name == name) {
				return ri;
			}
		}
		return null;
	}

	/// <summary>
	/// Builds one line per cost, such as "\nmetal 5"; when the team holds less, it adds the amount
	/// held, so holding 2 gives "\nmetal 5 / 2".
	/// </summary>
	public string GetResourcesString(string item) {
		string str = "";
		if (TeamResources.INFINITE) {
			return str;
		}
		if (costs == null) {
			return str;
		}
		var dict = costs.Get(item);
		if (dict == null) {
			return str;
		}
		foreach (var pair in dict) {
			int i = resources.Get(team.Number, pair.Key);
			str += "\n" + pair.Key + " " + pair.Value;
			if (pair.Value > i) {
				str += " / " + i;
			}
		}
		return str;
	}

	[Beebyte.Obfuscator.SkipRename]
	public void ClickOpen(GameObject clicker) {
		ShowUI();
	}

	/// <summary>
	/// Spawns the prefab on the network with owner Net.All; the callback makes grab take the new
	/// Rigidbody2D only if it isn't already grabbing something.
	/// </summary>
	public static void Master_MakeObjectAndGrab(string prefabName, Vector2 position, GostekGrab grab) {
		Prefabs.instance.Master_InstantiateOnNetwork(new InstantiateParams {
			pos = position,
			prefabName = prefabName,
			postSendInit = (newObject) => {
				if (!grab.IsGrabbing()) {
					grab.Master_Grab(newObject.GetComponent<Rigidbody2D>(), false);
				}
			},
			ownerId = Net.All,
		});
	}
}
