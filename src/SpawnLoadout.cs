/*
 * Hands out starting weapons and grenades whenever any player is assigned controls. Each Assign
 * event starts a coroutine. Bots get the configured weapons or random ones from the Available
 * component. Human players first wait until their model has loaded and, unless a primary is
 * configured, until they have chosen a weapon. The names then go to Master_GiveWeapons, which on
 * the server creates each weapon on the network and puts it into the body's ItemPickup; the server
 * also sends the grenade counts by RPC.
 */
using System;
using System.Collections.Generic;
using MEC;
using Newtonsoft.Json;
using UnityEngine;

[DisallowMultipleComponent]
public class SpawnLoadout : Modifiable
{
    [JsonProperty("InitialWeapon")]
    public string initialWeapon;
    [JsonProperty("InitialWeapon2")]
    public string initialWeapon2 = "Makarov";
    [JsonProperty("Grenades")]
    public int grenades = 2;
    [JsonProperty("GrenadesMax")]
    public int grenadesMax = 5;
    [JsonProperty("GrenadeType")]
    public string grenadeType = "RGD5";
    [JsonProperty("RandomIfNotAvailable")]
    public bool randomIfNotAvailable = true;

    private Available available;

    void Awake()
    {
        available = GetComponent<Available>();
        EventAggregator.AddListener(EventAggregator.Events.Assign, OnPlayerAssigned);
    }

    void OnDestroy()
    {
        EventAggregator.RemoveListener(EventAggregator.Events.Assign, OnPlayerAssigned);
    }

    private void OnPlayerAssigned(IGameEvent e)
    {
        if (this == null) return; //most events are not removed on destroy

        Timing.RunCoroutine(GiveWeaponsWhenReady(e as GlobalAssignPlayerEvent));
    }

    private IEnumerator<float> GiveWeaponsWhenReady(GlobalAssignPlayerEvent ev)
    {
        string wep1 = "";
        string wep2 = "";

        if (ev.Player.IsBot())
        {
            if (available)
            {
                // A configured weapon wins. Without an Available component the names stay empty,
                // and the configured weapons are used below.
                wep1 = !string.IsNullOrEmpty(initialWeapon) ? initialWeapon : available.GetRandomPrimary();
                wep2 = !string.IsNullOrEmpty(initialWeapon2) ? initialWeapon2 : available.GetRandomSecondary();
            }
        }
        else
        {
            // Waits while the body exists and its model has not finished loading.
            while (ev.Controls && ev.Player.controlled && ev.Player.controlled.GetComponent<GostekAppearance>() && !ev.Player.controlled.GetComponent<GostekAppearance>().modelLoadedInvoked)
                yield return Timing.WaitForOneFrame;

            yield return Timing.WaitForSeconds(0.1f); //who is ready?

            // With no configured primary, waits until the player's props hold a chosen weapon.
            while (ev.Controls && ev.Player && string.IsNullOrEmpty(initialWeapon) && string.IsNullOrEmpty((string)ev.Player.props["weapon"]))
                yield return Timing.WaitForOneFrame;

            // Stops if this component, or the player, body or controls, was destroyed during the
            // waits.
            if (this == null || ev.Player == null || ev.Player.controlled == null || ev.Controls == null)
                yield break;

            wep1 = (string)ev.Player.props["weapon"];
            wep2 = (string)ev.Player.props["weapon2"];
        }

        // Empty choices fall back to the configured weapons.
        Master_GiveWeapons(gameObject, ev.Controls.gameObject, !string.IsNullOrEmpty(wep1) ? wep1 : initialWeapon, !string.IsNullOrEmpty(wep2) ? wep2 : initialWeapon2, randomIfNotAvailable);

        if (Net.IsServer)
        {
            var gostekGrenade = ev.Controls.gameObject.GetComponent<GostekGrenade>();
            if (gostekGrenade)
                NetworkRPC.Call(gostekGrenade, "RPC_SetGrenades", (ushort)grenades, (ushort)grenadesMax, grenadeType);
        }
    }

    public static void Master_GiveWeapons(GameObject rules, GameObject g, string wep, string wep2 = "", bool randomIfNotAvailable = false)
    {
        // Because && binds tighter than ||, clients always return, and the server returns when
        // both names are empty.
        if (!Net.IsServer || string.IsNullOrEmpty(wep) && string.IsNullOrEmpty(wep2))
            return;

        // Runs on each new weapon before it is sent and picks it up into the body's ItemPickup, if
        // the body has one.
        Action<GameObject> preSendInit = newObject =>
        {
            ItemPickup ip = g.GetComponent<ItemPickup>();
            if (ip)
                ip.Pickup(newObject.GetComponent<Item>(), null);
        };

        bool avail1 = true;
        bool avail2 = true;

        if (randomIfNotAvailable)
        {
            var weaponry = rules.GetComponent<Available>();
            if (weaponry)
            {
                // An empty name counts as available. An unavailable name is swapped for a random
                // weapon of the same slot, so a primary missing from Available becomes
                // GetRandomPrimary().
                avail1 = string.IsNullOrEmpty(wep) || weaponry.IsPrimaryWeaponAvailable(wep);
                avail2 = string.IsNullOrEmpty(wep2) || weaponry.IsSecondaryWeaponAvailable(wep2);

                if (!avail1)
                {
                    wep = weaponry.GetRandomPrimary();
                    avail1 = true;
                }
                if (!avail2)
                {
                    wep2 = weaponry.GetRandomSecondary();
                    avail2 = true;
                }
            }
        }

        // A slot with an empty name spawns nothing.
        if (avail1 && !string.IsNullOrEmpty(wep))
            Prefabs.instance.Master_InstantiateOnNetwork(new InstantiateParams { prefabName = wep, preSendInit = preSendInit });

        if (avail2 && !string.IsNullOrEmpty(wep2))
            Prefabs.instance.Master_InstantiateOnNetwork(new InstantiateParams { prefabName = wep2, preSendInit = preSendInit });
    }
}
