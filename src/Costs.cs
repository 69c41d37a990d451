/*
 * Holds per-item resource costs loaded from JSON and serves them by lower-cased item and resource
 * name. Start turns the serialized Costs list into a nested dictionary, and Get and Modify only
 * read and change that dictionary, so they rely on Start having run.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

[DisallowMultipleComponent]
public class Costs : Modifiable {
    public class CostDict : Dictionary<string, int> { }

    [System.Serializable]
    public class Resource {
        [JsonProperty("Resource")]
        public string resource;
        [JsonProperty("Amount")]
        public int amount;
    }

    [System.Serializable]
    public class Cost {
        [JsonProperty("Item")]
        public string item;
        [JsonProperty("Resources")]
        public List<Resource> resources;
    }

    /// <summary>
    /// Item name to its resource amounts, with both keys lower-cased; built by CreateDict.
    /// </summary>
    public Dictionary<string, CostDict> costsDict;

    [JsonProperty("Costs")]
    public List<Cost> costs;

    void Start() {
        CreateDict();
    }

    /// <summary>
    /// Returns null for an unknown item, unlike the two-argument Get, which returns 0.
    /// </summary>
    public CostDict Get(string item) {
        item = item.ToLower();

        if(!costsDict.ContainsKey(item))
            return null;
        return costsDict[item];
    }

    public int Get(string item, string resource) {
        item = item.ToLower();
        resource = resource.ToLower();
        var c = Get(item);
        if(c == null)
            return 0;

        if(!c.ContainsKey(resource))
            return 0;
        return c[resource];
    }

    /// <summary>
    /// Adds amount to an existing entry or creates it with amount, returning the new value: a cost
    /// of 10 modified by -3 returns 7.
    /// </summary>
    public int Modify(string item, string resource, int amount) {
        item = item.ToLower();
        resource = resource.ToLower();
        if(!costsDict.ContainsKey(item)) {
            costsDict.Add(item, new CostDict());
            costsDict[item].Add(resource, amount);
            return amount;
        }

        var c = costsDict[item];
        if(!c.ContainsKey(resource)) {
            c.Add(resource, amount);
            return amount;
        }

        c[resource] += amount;
        return c[resource];
    }

    /// <summary>
    /// Repeated items in the list merge into one entry; a repeated resource keeps the last amount
    /// listed.
    /// </summary>
    void CreateDict() {
        costsDict = new Dictionary<string, CostDict>();

        if(costs != null) {
            for(int i = 0; i < costs.Count; i++) {
                var k = costs[i];
                // Item names are lower-cased in place on the serialized list as well.
                k.item = k.item.ToLower();
                if(!costsDict.ContainsKey(k.item)) {
                    costsDict.Add(k.item, new CostDict());
                }

                var c = costsDict[k.item];
                for(int j = 0; j < k.resources.Count; j++) {
                    var m = k.resources[j];
                    // Resource names are lower-cased here, as Get and Modify look them up
                    // lower-cased.
                    m.resource = m.resource.ToLower();
                    if(!c.ContainsKey(m.resource)) {
                        c.Add(m.resource, m.amount);
                    } else {
                        c[m.resource] = m.amount;
                    }
                }
            }
        }
    }
}
