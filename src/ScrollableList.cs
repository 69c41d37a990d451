/*
 * Builds a vertical list by cloning a hidden template row under content. Each new row is pushed
 * down by the template height times the number of rows already present. Rows are named after their
 * text, which is what Remove(string) matches.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ScrollableList : MonoBehaviour
{
	public RectTransform content;

	public RectTransform item;

	public List<RectTransform> items;

	public int value = -1;

	private void Start()
	{
		item.gameObject.SetActive(false);
	}

	public GameObject Add(string text = null, GameObject old = null)
	{
		float itemHeight = GetItemHeight();
		// Passing old reuses an existing row instead of cloning the template.
		GameObject row = ((old == null) ? Object.Instantiate(item.gameObject) : old);
		row.transform.SetParent(content);
		row.transform.localScale = Vector3.one;
		row.name = ((text != null) ? text : "Item");
		Vector3 position = row.transform.position;
		// With a 30-unit template and three rows already added, the new row sits 90 units below
		// the clone's starting position.
		position.y -= itemHeight * (float)items.Count;
		row.transform.position = position;
		if (text != null)
		{
			foreach (Text label in row.GetComponentsInChildren<Text>())
			{
				label.text = text;
			}
			foreach (TMP_Text tmpText in row.GetComponentsInChildren<TMP_Text>())
			{
				tmpText.text = text;
			}
		}
		items.Add(row.GetComponent<RectTransform>());
		row.SetActive(true);
		return row;
	}

	public bool Remove(string text)
	{
		foreach (RectTransform item in items)
		{
			if (item.gameObject.name == text)
			{
				Object.Destroy(item.gameObject);
				// Returning right after the removal stops the loop from continuing over the
				// changed list.
				items.Remove(item);
				return true;
			}
		}
		return false;
	}

	public bool Remove(RectTransform rect)
	{
		foreach (RectTransform item in items)
		{
			if (item == rect)
			{
				Object.Destroy(item.gameObject);
				items.Remove(item);
				return true;
			}
		}
		return false;
	}

	public void Clear()
	{
		foreach (RectTransform item in items)
		{
			// Rows already destroyed elsewhere are skipped, and the list is emptied regardless.
			if (item)
			{
				Object.Destroy(item.gameObject);
			}
		}
		items.Clear();
	}

	public void RemoveAt(int index)
	{
		// An index out of range throws before anything is destroyed.
		Object.Destroy(items[index].gameObject);
		items.RemoveAt(index);
	}

	public int Count()
	{
		return items.Count;
	}

	private float GetItemHeight()
	{
		return item.GetComponent<RectTransform>().rect.height;
	}
}
