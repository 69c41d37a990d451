/*
 * Saves designer-placed objects as a prefab name plus transform, snap and background flags, and
 * recreates them later. Refresh captures scene objects into objects. AddObjects instantiates the
 * list either as editable designer objects or as plain children of Map.instance.generated, where
 * Map.ClearGenerated removes them.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;

public class MapObjects : MonoBehaviour
{
	[Serializable]
	public class Object
	{
		[JsonProperty("Prefab")]
		public string prefab;

		[JsonProperty("Position")]
		public Vector3 position;

		[JsonProperty("Rotation")]
		public Vector3 rotation;

		[JsonProperty("Scale")]
		public Vector3 scale;

		[JsonProperty("Snap")]
		public bool snap;

		[JsonProperty("Background")]
		public bool background;
	}

	[JsonProperty("Objects")]
	public Object[] objects;

	public void Refresh()
	{
		System.Collections.Generic.List<Object> list = new System.Collections.Generic.List<Object>();
		DesignerDraggable[] draggables = UnityEngine.Object.FindObjectsOfType<DesignerDraggable>();
		foreach (DesignerDraggable designerDraggable in draggables)
		{
			// Mirrored copies are left out because Map's Mirror recreates them, and only
			// draggables with KeepOnGround are saved.
			if (!designerDraggable.mirrored && designerDraggable.GetComponent<KeepOnGround>() != null)
			{
				Object item = new Object
				{
					prefab = Prefabs.GetName(designerDraggable.gameObject),
					position = designerDraggable.transform.position,
					rotation = designerDraggable.transform.eulerAngles,
					scale = designerDraggable.transform.localScale,
					snap = designerDraggable.GetComponent<KeepOnGround>().enabled,
					background = (designerDraggable.gameObject.layer == (int)Layer.BackPlatform)
				};
				list.Add(item);
			}
		}
		objects = list.ToArray();
	}

	public void AddObjects(bool designer)
	{
		System.Collections.Generic.List<Object> list = new System.Collections.Generic.List<Object>();
		foreach (Object obj in objects)
		{
			bool isDuplicate = false;
			foreach (Object item in list)
			{
				// An entry that matches an earlier kept one in prefab, position, rotation, scale
				// and background is skipped with a warning; snap is not compared.
				if (obj != item && obj.prefab == item.prefab && obj.position == item.position && obj.rotation == item.rotation && obj.scale == item.scale && obj.background == item.background)
				{
					isDuplicate = true;
					break;
				}
			}
			if (isDuplicate)
			{
				Debug.LogWarning("AddObjects: Duplicate object found " + obj.prefab);
				continue;
			}
			list.Add(obj);
			// The saved transform is applied inside the callback after parenting, so it replaces
			// the zero values passed at creation.
			Prefabs.instance.InstantiateFromPrefabName(obj.prefab, Vector3.zero, Vector3.zero, Vector3.zero, delegate(GameObject r)
			{
				if (designer)
				{
					PrepareDesignerObject(r, obj);
				}
				else
				{
					r.transform.parent = Map.instance.generated;
				}
				r.transform.position = obj.position;
				r.transform.eulerAngles = obj.rotation;
				r.transform.localScale = obj.scale;
				Ladder ladder = r.GetComponent<Ladder>();
				if (ladder)
				{
					// Ladders are regenerated at width 12.
					ladder.GenerateInWidth(12f);
				}
			});
		}
	}

	public static void PrepareDesignerObject(GameObject go, Object obj)
	{
		go.AddComponent<DesignerDraggable>();
		// Snap defaults to off when no saved entry is given.
		go.AddComponent<KeepOnGround>().enabled = ((obj != null) ? obj.snap : false);
		if (MultiTagsHelperMethods.HasTag(go, "Platform"))
		{
			go.AddComponent<ForeOrBackground>();
		}
		go.transform.parent = Map.instance.generated;
		if (obj != null && obj.background)
		{
			go.layer = (int)Layer.BackPlatform;
		}
	}
}
