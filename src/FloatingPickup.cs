/*
 * Makes a pickup bob vertically until it is picked, then hands it back to physics. The per-frame
 * step is a cosine scaled by deltaTime, so the motion is a sine of amplitude variance × 75 /
 * speed, about 0.28 units with the defaults.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class FloatingPickup : MonoBehaviour
{
	public float speed = 8f;

	public float variance = 0.03f;

	private Rigidbody2D body;

	private Item item;

	private void Awake()
	{
		// Dedicated servers skip the bobbing, but they still set up the body and the pick
		// listener.
		if (Net.IsDedicated)
		{
			base.enabled = false;
		}
		body = GetComponent<Rigidbody2D>();
		body.isKinematic = true;
		item = GetComponent<Item>();
		if ((bool)item)
		{
			item.Picked.AddListener(OnPicked);
		}
	}

	private void OnDestroy()
	{
		if ((bool)item)
		{
			item.Picked.RemoveListener(OnPicked);
		}
	}

	private void Update()
	{
		if (speed > 0f && variance > 0f)
		{
			Vector3 position = base.transform.position;
			position.y += Mathf.Cos(Time.time * speed) * variance * Time.deltaTime * 75f;
			base.transform.position = position;
		}
	}

	private void OnPicked(ItemPickup itemPickup)
	{
		// On pickup the body becomes dynamic again and only this component is removed.
		body.isKinematic = false;
		Object.Destroy(this);
	}
}
