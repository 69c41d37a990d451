/*
 * Moves map objects tagged "Barrier" to the centre of the map bounds. They stay active only while
 * waiting for players and during warmup, and switch off in play, at the end, or in debug.
 */
using UnityEngine;
using System.Collections.Generic;

public class MiddleBarrier : Modifiable {
	Match match;
	List<GameObject> barriers;

	void Start()
	{
		match = GetComponent<Match>();

		barriers = new List<GameObject>();
		foreach (var sp in Map.instance.special)
		{
			if (sp.HasTag("Barrier"))
			{
				barriers.Add(sp);
				sp.transform.position = Map.instance.bounds.center;
			}
		}
	}

	void FixedUpdate()
	{
		SetBarriers(!(match.state == MatchState.InProgress || match.state == MatchState.Ended) && !match.debug);
	}

	void SetBarriers(bool on)
	{
		if (barriers == null)
			return;
		foreach (var barier in barriers)
		{
			barier.SetActive(on);
		}
	}
}
