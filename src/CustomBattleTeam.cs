/*
 * Caches the parent object's CustomBattleSettings when the component starts.
 */
using UnityEngine;
using UnityEngine.UI;
using DarkRift;
using DarkRift.Client;

public class CustomBattleTeam : MonoBehaviour
{
	CustomBattleSettings settings;

	void Start()
	{
		settings = GetComponentInParent<CustomBattleSettings>();
	}
}
