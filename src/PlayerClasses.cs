/*
 * Holds the configured player classes, each a name with two weapon names. Lookups return the first
 * class whose name matches, or whose first weapon matches (the second weapon is not checked), and
 * return null when none does.
 */
using UnityEngine;
using Newtonsoft.Json;
using System.Collections.Generic;

[DisallowMultipleComponent]
public class PlayerClasses : Modifiable {
	[System.Serializable]
	public class Class
	{
		public string name;
		public string weapon1;
		public string weapon2;
	}

	public List<Class> classes;

	[System.NonSerialized]
	public List<string> classNames;

	Modifiers modifiers;

	void Awake() {
		modifiers = FindObjectOfType<Modifiers>();

		EventAggregator.AddListener(EventAggregator.Events.Assign, OnPlayerAssigned);
	}

	void Start() {
		// classNames stays null until Start runs, so code reading it from another component's
		// Awake finds nothing.
		classNames = new List<string>();
		foreach (var c in classes) {
			classNames.Add(c.name);
		}
	}

	void OnDestroy() {
		EventAggregator.RemoveListener(EventAggregator.Events.Assign, OnPlayerAssigned);
	}

	public Class GetClassByName(string name)
	{
		return classes.Find(c => c.name == name);
	}

	public Class GetClassByWeaponName(string wep)
	{
		return classes.Find(c => c.weapon1 == wep);
	}

	void OnPlayerAssigned(IGameEvent e)
	{
		if (this == null)
			return;
		var player = (e as GlobalAssignPlayerEvent).Controls.gameObject;
	}
}
