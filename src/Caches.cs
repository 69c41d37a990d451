/*
 * Builds a case-insensitive string table from a text resource whose sections follow marker lines
 * containing '*'. It also preloads prefabs, maps method names to their owning component names, and
 * can load icons. Each string's ushort id is its index in insertion order, so ids agree across
 * machines only when the lists match. For that reason the server sends the whole table and the
 * method map with Master_Sync, and clients replace theirs in Receive_Sync, which must read the
 * fields in exactly the order Master_Sync writes them.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Text.RegularExpressions;
using ZionBandwidthOptimizer.BitPacking;
using System.Linq;
using System;

public class CachedMethod {
    public System.Reflection.MethodInfo method;
    public MonoBehaviour monoBehaviour;
}

public class Caches : MonoBehaviour {
    public static Caches instance;
	public string cachesFile = "Resources/caches.txt";
	public TextAsset cachesAsset;

	[System.NonSerialized]public List<Transform> prefabsList;
	List<string> strings = new List<string>();
	Dictionary<string, ushort> stringsDict = new Dictionary<string, ushort>(StringComparer.InvariantCultureIgnoreCase);
	public Dictionary<string, string> methodMonoDict = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
	public Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();
	public static bool loadAll;

	void Awake(){ 								
		// The static instance is set only when this is the sole Caches in the scene at Awake time.
		if(FindObjectsOfType<Caches>().Length==1) instance = this;

		// load caches file
		TimeMeasure.Start();

		// Splitting "\r\n" with this pattern leaves an empty entry between the two characters; the
		// length check below skips those, along with one-character lines.
		string[] lines = Regex.Split(cachesAsset.text, "\n|\r|\r\n");
		// Each marker line moves to the next section. Lines before the first marker fall in
		// section 0 and are ignored, and lines in any section past 3 are ignored as well.
		int readNext = 0; // 0 obsolete, 1 prefabs, 2 methods, 3 strings
		for(int i=0;i<lines.Length;i++) {
			string line = lines[i];
			if(line.Length<=1) continue;
			// switch to read next type?
			if(line.Contains("*")) {
				readNext++;
				continue;			
			}
			// prefabs
			if(readNext==1) {
				AddString(line);
				// add prefab to load list
				if(prefabsList==null) prefabsList = new List<Transform>();
				Transform prefabTr = (Transform)Resources.Load(line, typeof(Transform));
				if(prefabTr) {
					Global.DebugLog("Added prefab: "+line);
					prefabsList.Add(prefabTr);
				}
				else Debug.LogError("Prefabs preload not found "+line);
			} 
			// methods
			else if(readNext==2) {
				// A method line has the form "Component:Method". Both "Method" and the whole line
				// map to the component name, and a repeated key keeps its first value. Lines
				// without exactly one colon are dropped.
				string[] items = line.Split(new char[]{':'});
				if(items.Length==2) {
					AddString(line);
					AddString(items[1]);
					if(!methodMonoDict.ContainsKey(items[1])) {
						methodMonoDict.Add(items[1], items[0]);
						Global.DebugLog("Cache method: "+items[1]);
					}
					if(!methodMonoDict.ContainsKey(line)) {
						methodMonoDict.Add(line, items[0]);
						Global.DebugLog("Cache method: "+line);
					}
				}
			}
			// strings
			else if(readNext==3) AddString(line);
		}
		TimeMeasure.End(strings.Count+" caches loaded in ");

		// load icons
		if(loadAll && !Net.IsDedicated) {
			TimeMeasure.Start();
			// Dictionary.Add throws if two ItemIcon objects share the same name.
			foreach(ItemIcon ic in Resources.LoadAll<ItemIcon>("").ToArray<ItemIcon>()) icons.Add(ic.gameObject.name, ic.icon);
			TimeMeasure.End(icons.Count+" icons loaded in ");
		}
	}

	void OnDestroy(){
		if(instance==this) instance = null;
	}

    public void Save() {
    
    }

	public void AddString(string str) {
        if(!stringsDict.ContainsKey(str)) {
			// For example, with 5 strings already stored, the next new string gets id 5.
			ushort id = (ushort)strings.Count;
			stringsDict.Add(str, id);
			strings.Add(str);
			Global.DebugLog("Cache: "+id+" "+str);
		}
	}

	public ushort GetStringId(string str) {
		ushort id;
		if(stringsDict.TryGetValue(str, out id)) {
			return id;
		}
		Debug.LogWarning("Cached string not found "+str);
		// ushort.MaxValue is the result for a miss, so callers must treat it as "not found" and
		// not as a valid id.
		return ushort.MaxValue;
	}

	public string GetStringFromId(ushort id) {
		if(id < strings.Count)
			return strings[id];
		Debug.LogWarning("Cached string not found id "+id+"/"+strings.Count);
		return "";
	}

	public bool Master_Sync(ushort playerId){
		if(!Net.IsServer) return false;
		// Pump.temp is a shared buffer, so it is cleared first to keep earlier data out of this
		// message.
		Pump.temp.Clear();
		Pump.temp.WriteInt(strings.Count);
		for(int i=0;i<strings.Count;i++) {
			Pump.temp.WriteStringASCII(strings[i]);
		}
		Pump.temp.WriteInt(methodMonoDict.Count);
		foreach(KeyValuePair<string,string> p in methodMonoDict) {
			Pump.temp.WriteStringASCII(p.Key);
			Pump.temp.WriteStringASCII(p.Value);
		}
		GameServer.instance.Send(Net.Events.Caches, Pump.temp.Pack(), playerId, Net.SendFlags.Reliable | Net.SendFlags.Secure);
		return true;
	}

	public void Receive_Sync(BitPacker packer){
		strings.Clear();
		int count = packer.ReadInt();
		for(int i=0;i<count;i++) {
			strings.Add(packer.ReadStringASCII());
		}
		methodMonoDict.Clear();
		count = packer.ReadInt();
		for(int i=0;i<count;i++) {
			methodMonoDict.Add(packer.ReadStringASCII(), packer.ReadStringASCII());
		}
		Debug.Log("Received caches "+strings.Count()+" strings "+methodMonoDict.Count()+" methods ");
	}
}
