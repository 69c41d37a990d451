/*
 * Filters and queries loadout lists that are serialized to JSON: primary weapons, secondary
 * weapons, items and a disabled-weapon list. Cleanup runs in both Awake and Start. It drops names
 * that are empty or not registered in Prefabs, then strips globally unavailable names from every
 * list except the disabled one. The query methods match names case-insensitively and treat a name
 * on the disabled list as unavailable even when it is listed elsewhere. The pickers return an
 * empty string when nothing can be chosen.
 */
using System.Linq;
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class Available : Modifiable
{
	[JsonProperty("PrimaryWeapons")]
	public List<string> primaryWeapons = new List<string>();
	[JsonProperty("SecondaryWeapons")]
	public List<string> secondaryWeapons = new List<string>();
	[JsonProperty("Items")]
	public List<string> items = new List<string>();
	[JsonProperty("DisabledWeapons")]
	public List<string> disabledWeapons = new List<string>();

	void Awake()
	{
		Cleanup();
	}

    void Start()
	{
		// Cleanup is idempotent, so this second pass leaves an already filtered list unchanged and
		// only matters for list contents set after Awake.
		Cleanup();
    }

    void Cleanup()
	{
		primaryWeapons = primaryWeapons.Where(x => !string.IsNullOrEmpty(x) && Prefabs.instance.objects.ContainsKey(x)).ToList();
		secondaryWeapons = secondaryWeapons.Where(x => !string.IsNullOrEmpty(x) && Prefabs.instance.objects.ContainsKey(x)).ToList();
		items = items.Where(x => !string.IsNullOrEmpty(x) && Prefabs.instance.objects.ContainsKey(x)).ToList();
		disabledWeapons = disabledWeapons.Where(x => !string.IsNullOrEmpty(x) && Prefabs.instance.objects.ContainsKey(x)).ToList();

		// The disabled list skips this pass, so a globally unavailable name can still stay
		// recorded as disabled.
		primaryWeapons = primaryWeapons.Where(x => IsGloballyAvailable(x)).ToList();
		secondaryWeapons = secondaryWeapons.Where(x => IsGloballyAvailable(x)).ToList();
		items = items.Where(x => IsGloballyAvailable(x)).ToList();
    }

    public bool IsGloballyAvailable(string name)
    {
		return !GameplaySettings.instance.unavailable.Contains(name, System.StringComparer.OrdinalIgnoreCase);
    }

	public bool IsAvailable(string name)
	{
		return IsItemAvailable(name) || IsWeaponAvailable(name);
	}

    public bool IsWeaponAvailable(string name)
    {
		return IsPrimaryWeaponAvailable(name) || IsSecondaryWeaponAvailable(name);
    }

    public bool IsPrimaryWeaponAvailable(string name)
    {
		// Disabled wins: a name present in both primaryWeapons and disabledWeapons reports false
		// here, whatever the letter case.
		return primaryWeapons.Find(x => x.ToUpper() == name.ToUpper()) != null && !IsDisabled(name);
    }

    public bool IsSecondaryWeaponAvailable(string name)
    {
		return secondaryWeapons.Find(x => x.ToUpper() == name.ToUpper()) != null && !IsDisabled(name);
    }

    public bool IsItemAvailable(string name)
    {
		return items.Find(x => x.ToUpper() == name.ToUpper()) != null && !IsDisabled(name);
    }

	public bool IsDisabled(string name)
	{
		return !string.IsNullOrEmpty(disabledWeapons.Find(x => x.ToUpper() == name.ToUpper()));
	}

	/// <summary>
	/// Secondaries are tried before primaries: with secondaries [A] where A is disabled and
	/// primaries [B], the result is B. With every entry disabled or both lists empty, the result is
	/// empty.
	/// </summary>
	public string GetDefaultWeapon()
	{
        foreach (string name in secondaryWeapons)
			if (!IsDisabled(name))
				return name;

        foreach (string name in primaryWeapons)
			if (!IsDisabled(name))
				return name;

		return "";
    }

	public string GetRandomPrimary()
	{
		if (primaryWeapons.Count == 0)
			return "";
		return primaryWeapons[Maths.Random(primaryWeapons.Count)];
    }

	public string GetRandomSecondary()
	{
        if (secondaryWeapons.Count == 0)
            return "";
        return secondaryWeapons[Maths.Random(secondaryWeapons.Count)];
    }

	public string GetRandomPrimary(List<string> exclude)
	{
		if (primaryWeapons.Count == 0)
			return "";
		// This check guarantees that at least one entry is not excluded, so the rejection-sampling
		// loop below has something it can accept and end on.
		if (primaryWeapons.All(x => exclude.Contains(x, System.StringComparer.OrdinalIgnoreCase)))
			return "";
		string result = "";
		// Returns an empty string if every entry is excluded. The empty string is used as the "not yet
		// chosen" marker.
		while(result == "" || exclude.Contains(result, System.StringComparer.OrdinalIgnoreCase))
			result = primaryWeapons[Maths.Random(primaryWeapons.Count)];
		return result;
	}

	public string GetRandomSecondary(List<string> exclude)
	{
        if (secondaryWeapons.Count == 0)
            return "";
        if (secondaryWeapons.All(x => exclude.Contains(x, System.StringComparer.OrdinalIgnoreCase)))
            return "";
        string result = "";
        while (result == "" || exclude.Contains(result, System.StringComparer.OrdinalIgnoreCase))
            result = secondaryWeapons[Maths.Random(secondaryWeapons.Count)];
        return result;
    }

}
