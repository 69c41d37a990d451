/*
 * Holds a key-to-number map serialized under KeysForEmoticons and reachable through a static
 * instance. Create fills in the default bindings, and Apply has nothing to push.
 */
using UnityEngine;
using System.Collections.Generic;
using Newtonsoft.Json;

public class EmoticonSettings : ClientSettingsComponent
{
    [JsonProperty("KeysForEmoticons")]
    public Dictionary<KeyCode, int> keysForEmoticons;

    public static EmoticonSettings instance;

    void Awake()
    {
        // The instance is claimed only when this is the single EmoticonSettings found, so a later
        // duplicate leaves the existing instance unchanged.
        if (FindObjectsOfType<EmoticonSettings>().Length == 1)
        {
            instance = this;
        }
    }

    void OnDestroy()
    {
        // Only the owning component clears the reference, so destroying a duplicate keeps the
        // instance.
        if (instance == this)
        {
            instance = null;
        }
    }

    public override void Create()
    {
        // Add throws on a repeated key, so each key may appear only once. The numbers do not
        // follow key order; Alpha2, for example, maps to 18.
        keysForEmoticons = new Dictionary<KeyCode, int>();
        keysForEmoticons.Add(KeyCode.Alpha1, 0);
        keysForEmoticons.Add(KeyCode.Alpha2, 18);
        keysForEmoticons.Add(KeyCode.Alpha3, 19);
        keysForEmoticons.Add(KeyCode.Alpha4, 20);

        keysForEmoticons.Add(KeyCode.Q, 1);
        keysForEmoticons.Add(KeyCode.W, 2);
        keysForEmoticons.Add(KeyCode.E, 3);
        keysForEmoticons.Add(KeyCode.R, 4);
        keysForEmoticons.Add(KeyCode.T, 5);
        keysForEmoticons.Add(KeyCode.Y, 6);

        keysForEmoticons.Add(KeyCode.A, 7);
        keysForEmoticons.Add(KeyCode.S, 8);
        keysForEmoticons.Add(KeyCode.D, 9);
        keysForEmoticons.Add(KeyCode.F, 10);
        keysForEmoticons.Add(KeyCode.G, 11);
        keysForEmoticons.Add(KeyCode.H, 12);

        keysForEmoticons.Add(KeyCode.Z, 13);
        keysForEmoticons.Add(KeyCode.X, 14);
        keysForEmoticons.Add(KeyCode.C, 15);
        keysForEmoticons.Add(KeyCode.V, 21);
        keysForEmoticons.Add(KeyCode.B, 22);
        keysForEmoticons.Add(KeyCode.N, 23);
    }

    public override void Apply()
    {
        
    }
}
