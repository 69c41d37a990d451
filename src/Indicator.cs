/*
 * Pins a sprite or UI image to its root object at a stored offset and bobs it up and down each
 * frame, keeping the world rotation it had at Start. Start and SetPosition record the offset, and
 * LateUpdate rebuilds the position from it after the root has moved. The component is disabled on
 * a dedicated server.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

[DisallowMultipleComponent]
public class Indicator : MonoBehaviour
{
	public float speed = 10f;
	public float variance = 0.1f;
	
	[System.NonSerialized]
	public Vector3 offset;
	[System.NonSerialized]
	public Quaternion rotation;
	[System.NonSerialized]
	public SpriteRenderer sprite;
	[System.NonSerialized]
	public Image image;
	RectTransform rect;

	void Awake()
	{
		sprite = GetComponent<SpriteRenderer>();
		image = GetComponent<Image>();
		if (image)
		{
			rect = GetComponent<RectTransform>();
		}

		if (Net.IsDedicated)
		{
			this.enabled = false;
		}
	}

	void Start ()
	{
		offset = transform.position - transform.root.position;
		rotation = transform.rotation;
	}

	public void SetPosition(Vector3 pos)
	{
		transform.position = pos;
		offset = transform.position - transform.root.position;
	}
	
	void LateUpdate ()
	{
		// custom lag on indicator
		if (Global.NoHUD)
		{
			// Only the sprite is hidden here; the sprite branch below also skips disabled sprites.
			if (sprite)
			{
				sprite.enabled = false;
			}
			return;
		}

		if (sprite && sprite.enabled)
		{
			// The offset scales with the root's y scale, so a root at scale 2 doubles the
			// distance; the cosine then adds up to ±variance, e.g. ±0.1 units at 10 rad/s.
			Vector3 root = transform.root.position + offset * transform.root.localScale.y;
			
			root.y += Mathf.Cos(Time.time * speed) * variance;

			transform.position = root;
			transform.rotation = rotation;
		}
		
		if (image && image.enabled)
		{
			// The UI path bobs from the stored offset, like the sprite path.
			Vector3 root = transform.root.position + offset * transform.root.localScale.y;
			
			// Bob it!
			root.y += Mathf.Cos(Time.time * speed) * variance;

			rect.position = root;
		}
	}
}
