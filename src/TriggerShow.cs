/*
 * Shows the mesh only while an object on the chosen layer touches or overlaps it. The mesh starts
 * hidden.
 */
using UnityEngine;

public class TriggerShow : MonoBehaviour
{
	public LayerMask layer;

	private MeshRenderer render;

	private void Awake()
	{
		render = GetComponent<MeshRenderer>();
		render.enabled = false;
	}

	private void OnCollisionEnter2D(Collision2D collision)
	{
		Set(collision.collider, true);
	}

	private void OnCollisionExit2D(Collision2D collision)
	{
		Set(collision.collider, false);
	}

	private void OnTriggerEnter2D(Collider2D col)
	{
		Set(col, true);
	}

	private void OnTriggerExit2D(Collider2D col)
	{
		Set(col, false);
	}

	private void Set(Collider2D col, bool on)
	{
		// Contacts from other layers change nothing, and the last matching enter or exit decides
		// visibility.
		if (Helper.IsInLayer(layer, col.gameObject.layer))
		{
			render.enabled = on;
		}
	}
}
