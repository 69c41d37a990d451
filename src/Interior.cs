/*
 * Hides the front object while the local player's character is inside the trigger and shows it
 * again on exit.
 */
using UnityEngine;

public class Interior : MonoBehaviour
{
	public GameObject front;

	private void Start()
	{
	}

	private void OnTriggerEnter2D(Collider2D col)
	{
		if (CanSee(col.gameObject))
		{
			front.SetActive(false);
		}
	}

	private void OnTriggerExit2D(Collider2D col)
	{
		if (CanSee(col.gameObject))
		{
			front.SetActive(true);
		}
	}

	private bool CanSee(GameObject go)
	{
		return go.HasTag("Player") && go.GetComponent<Controls>().IsLocal();
	}
}
