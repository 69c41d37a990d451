#define JSON_DEBUGGING
#define LOAD_FROM_CUSTOMMAPS

using System;
using System.Collections.Generic;
using UnityEngine;
using Rewired;
using TMPro;
using DarkRift;
using DarkRift.Client;
using DarkRift.Client.Unity;
using CodeStage.AntiCheat.Storage;
using System.Reflection;
using Newtonsoft.Json;
using System.Linq;
using System.IO;
using Beebyte.Obfuscator;
using PlayFab;
using PlayFab.ClientModels;
using UnityEngine.Networking;
using Steamworks;





#if UNITY_EDITOR
using UnityEditor;
#endif


public class Vector2Converter : GenericJsonConverter<Vector2>
{
	public override void WriteJson (JsonWriter writer, Vector2 value, JsonSerializer serializer)
	{
		SimpleVector2.WriteJson (writer, value, serializer);
	}

	public override Vector2 ReadJson (JsonReader reader, Type objectType, Vector2 existingValue, bool hasExistingValue, JsonSerializer serializer)
	{
		return SimpleVector2.ReadJson (reader, serializer);
	}
}

public class ObscuredVector2Converter : GenericJsonConverter<CodeStage.AntiCheat.ObscuredTypes.ObscuredVector2>
{
	public override void WriteJson (JsonWriter writer, CodeStage.AntiCheat.ObscuredTypes.ObscuredVector2 value, JsonSerializer serializer)
	{
		SimpleVector2.WriteJson (writer, value, serializer);
	}

	public override CodeStage.AntiCheat.ObscuredTypes.ObscuredVector2 ReadJson (JsonReader reader, Type objectType, CodeStage.AntiCheat.ObscuredTypes.ObscuredVector2 existingValue, bool hasExistingValue, JsonSerializer serializer)
	{
		return (CodeStage.AntiCheat.ObscuredTypes.ObscuredVector2)SimpleVector2.ReadJson (reader, serializer);
	}
}

public struct SimpleVector3
{
	
	[SkipRename]
	public float x;
	[SkipRename]
	public float y;
	[SkipRename]
	public float z;

	public static void WriteJson (JsonWriter writer, Vector3 value, JsonSerializer serializer)
	{
		var position = value;
		writer.WriteStartObject ();
		writer.WritePropertyName ("x");
		writer.WriteValue (System.Math.Round (position.x, 4));

		writer.WritePropertyName ("y");
		writer.WriteValue (System.Math.Round (position.y, 4));

		writer.WritePropertyName ("z");
		writer.WriteValue (System.Math.Round (position.z, 4));

		writer.WriteEndObject ();
	}

	public static Vector3 ReadJson (JsonReader reader, Type objectType, Vector3 existingValue, bool hasExistingValue, JsonSerializer serializer)
	{
		var um = JsonConvert.DeserializeObject<SimpleVector3>(serializer.Deserialize(reader).ToString());
		return new Vector3(um.x, um.y, um.z);
	}
}


public class Vector3Converter : GenericJsonConverter<Vector3>
{
	public override void WriteJson (JsonWriter writer, Vector3 value, JsonSerializer serializer)
	{
		SimpleVector3.WriteJson (writer, value, serializer);
	}

	public override Vector3 ReadJson (JsonReader reader, Type objectType, Vector3 existingValue, bool hasExistingValue, JsonSerializer serializer)
	{
		return SimpleVector3.ReadJson (reader, objectType, existingValue, hasExistingValue, serializer);
	}
}

public class LayerConverter : GenericJsonConverter<LayerMask>
{
	public override void WriteJson (JsonWriter writer, LayerMask value, JsonSerializer serializer)
	{
		writer.WriteStartArray ();
		foreach (var name in value.MaskToNames ()) {
			writer.WriteValue (name);
		}
		writer.WriteEndArray ();
	}

	public override LayerMask ReadJson (JsonReader reader, Type objectType, LayerMask existingValue, bool hasExistingValue, JsonSerializer serializer)
	{
		var a = JsonConvert.DeserializeObject<List<string>> (serializer.Deserialize (reader).ToString ());
		return a.ToArray().NamesToMask();
	}
}

public class PlayerClassConverter : GenericJsonConverter<PlayerClasses.Class>
{
	public override void WriteJson (JsonWriter writer, PlayerClasses.Class value, JsonSerializer serializer)
	{
		var playerClass = value;

		writer.WriteStartObject ();

		writer.WritePropertyName ("Name");
		writer.WriteValue (playerClass.name);

		writer.WritePropertyName ("Weapon1");
		writer.WriteValue (playerClass.weapon1);

		writer.WritePropertyName ("Weapon2");
		writer.WriteValue (playerClass.weapon2);

		writer.WriteEndObject ();
	}

	public override PlayerClasses.Class ReadJson (JsonReader reader, Type objectType, PlayerClasses.Class existingValue, bool hasExistingValue, JsonSerializer serializer)
	{
		var playerClass = new PlayerClasses.Class ();
		while (reader.Read ()) {
			if (reader.TokenType != JsonToken.PropertyName) {
				break;
			}
			var propertyName = (string)reader.Value;
			if (reader.Read()) {
				if (propertyName == "Name")
					playerClass.name = serializer.Deserialize<string> (reader);
				if (propertyName == "Weapon1")
					playerClass.weapon1 = serializer.Deserialize<string> (reader);
				if (propertyName == "Weapon2")
					playerClass.weapon2 = serializer.Deserialize<string> (reader);
			}
		}
		return playerClass;
	}
}


public class ResourceConverter : GenericJsonConverter<Costs.Resource>
{
	public override void WriteJson (JsonWriter writer, Costs.Resource value, JsonSerializer serializer)
	{
		var resource = value;

		writer.WriteStartObject ();

		writer.WritePropertyName ("Resource");
		writer.WriteValue (resource.resource);

		writer.WritePropertyName ("Amount");
		writer.WriteValue (resource.amount);

		writer.WriteEndObject ();
	}

	public override Costs.Resource ReadJson (JsonReader reader, Type objectType, Costs.Resource existingValue, bool hasExistingValue, JsonSerializer serializer)
	{
		var resource = new Costs.Resource();
		while (reader.Read())
		{
			if (reader.TokenType != JsonToken.PropertyName)
			{
				break;
			}
			var propertyName = (string)reader.Value;
			if (reader.Read())
			{
				if (propertyName == "Resource")
					resource.resource = serializer.Deserialize<string>(reader);
				if (propertyName == "Amount")
					resource.amount = serializer.Deserialize<int>(reader);
			}
		}
		return resource;
	}
}

public class CostConverter : GenericJsonConverter<Costs.Cost>
{
	public override void WriteJson (JsonWriter writer, Costs.Cost value, JsonSerializer serializer)
	{
		var cost = value;

		writer.WriteStartObject ();
		
		writer.WritePropertyName ("Item");
		writer.WriteValue (cost.item);

		writer.WritePropertyName ("Resources");
		writer.WriteStartArray ();

		ResourceConverter resourceConv = new ResourceConverter ();
		foreach (Costs.Resource resource in cost.resources) {
			resourceConv.WriteJson (writer, resource, serializer);
		}
		writer.WriteEndArray ();

		writer.WriteEndObject ();
	}

	public override Costs.Cost ReadJson (JsonReader reader, Type objectType, Costs.Cost existingValue, bool hasExistingValue, JsonSerializer serializer)
	{
		var cost = new Costs.Cost();

		ResourceConverter resourceConv = new ResourceConverter ();

		while (reader.Read())
		{
			if (reader.TokenType != JsonToken.PropertyName)
			{
				break;
			}
			var propertyName = (string)reader.Value;
			if (reader.Read())
			{
				if (propertyName == "Item")
					cost.item = serializer.Deserialize<string>(reader);
				if (propertyName == "Resources")
				{
					cost.resources = new List<Costs.Resource>();
					while (reader.Read () && reader.TokenType != JsonToken.EndArray)
					{
						if (reader.TokenType == JsonToken.StartObject) {
							cost.resources.Add(resourceConv.ReadJson (reader, objectType, null, false, serializer));
						}
					}
				}
			}
		}
		return cost;
	}
}

public class GameObjectConverter : GenericJsonConverter<GameObject>
{
	public override void WriteJson (JsonWriter writer, GameObject value, JsonSerializer serializer)
	{
		writer.WriteValue (Prefabs.GetName (value));
	}

	public override GameObject ReadJson (JsonReader reader, Type objectType, GameObject existingValue, bool hasExistingValue, JsonSerializer serializer)
	{
		var name = (string)reader.Value;
		if (Prefabs.instance.objects.ContainsKey (name)) {
			return Prefabs.instance.objects [name].gameObject;
		}
		Debug.LogError ("GameObjectConverter: Prefab not found " + name);
		return null;
	}
}

public class ResolutionConverter : GenericJsonConverter<GraphicSettings.Resolution>
{
	public override void WriteJson (JsonWriter writer, GraphicSettings.Resolution value, JsonSerializer serializer)
	{
		writer.WriteValue (value.ToString ());
	}

	public override GraphicSettings.Resolution ReadJson (JsonReader reader, Type objectType, GraphicSettings.Resolution existingValue, bool hasExistingValue, JsonSerializer serializer)
	{
		return GraphicSettings.Resolution.FromString ((string)reader.Value);
	}
}

public class Modifiable : MonoBehaviour {

	private NetworkObject _net;
	public NetworkObject net {
		get {
			if (_net == null)
				_net = GetComponent<NetworkObject> ();
			return _net;
		}
	}

}

public class ObjectSerializer : MonoBehaviour {

	[System.Serializable]
	public class Modifier
	{
		[JsonProperty("Objects")]
		public Dictionary<string, Serialization.DictObject> objects;

		[JsonProperty("Meta")]
		public Meta meta;
		
		[System.Serializable]
		public class Meta
		{
			[JsonProperty("Tag")]
			public string tag;
			[JsonProperty("Description")]
			public string description;
			[JsonProperty("Thumbnail")]
			public string thumbnail;
			[JsonProperty("Author")]
			public string author;
			[JsonProperty("Version")]
			public string version;
			[JsonProperty("Game")]
			public string game;
			[JsonProperty("GameVersion")]
			public string gameVersion;
		}

		[NonSerialized]
		public string category;

		[NonSerialized]
		public Raw raw;

		public Modifier()
		{
			objects = new Dictionary<string, Serialization.DictObject>();
			meta = new Meta ();
			meta.description = "vanilla";
			meta.thumbnail = "";
			meta.version = "1";
			meta.game = SystemFunctions.GetGameName();
			meta.gameVersion = SystemFunctions.GetVersion();
			meta.author = "Anon";
		}
	}

	[System.Serializable]
	public struct Raw
	{
		public byte[] bytes;
	}

	public struct Essentials
	{
		public string headerComment;
		public string objectsFile;
		public Net.Events networkEvent;
		public bool client;
	}

	public Essentials e;

	public List<Transform> objectsList;

	[HideInInspector]
	public Modifier modifier;

	protected virtual void Start () {
		GameClient.instance.Messaged.AddListener(OnMessageFromServer);
	}

	protected virtual void OnDestroy()
	{
		GameClient.instance.Messaged.RemoveListener (OnMessageFromServer);
	}

	// optional minimal operations for reading only
	public virtual void Init()
	{

	}

	public virtual void PostInit()
	{

	}

	public virtual void OnReceiveObjects()
	{
		
	}
		
	public virtual void SaveObjectsToFile()
	{
		Init ();
		modifier = SaveObjectsToFile (e, null, objectsList);
	}

	//can be overriden
	public virtual bool ShouldSave()
	{
		if (Application.isEditor && Global.Editor_SaveObjects)
			return true;
		
		return (e.client && (!e.client || !File.Exists (e.objectsFile)));
	}

	public static Modifier SaveObjectsToFile(Essentials e, Modifier.Meta meta, List<Transform> objects)
	{
		if (String.IsNullOrEmpty (e.objectsFile))
			return null;

		if (objects.Count == 0) {
			Debug.LogWarning ("SaveObjectsToFile: No objects added for saving " + e.objectsFile);
			return null;
		}
		
		var m = new Modifier();
		if (meta != null)
			m.meta = meta;
		
		foreach (var obj in objects) {
			var components = obj.GetComponents (typeof(MonoBehaviour));
			var dictO = new Serialization.DictObject ();
			foreach (MonoBehaviour c in components) {

				if (c == null) {
					Debug.LogError ("Component null in " + obj.name);
					continue;
				}
				var type = c.GetType ().ToString ();

				if (!Serialization.IsSerializable (c) || dictO.ContainsKey (type))
					continue;
				
				dictO.Add (type, c);
			}
			if (dictO.Count > 0)
				m.objects.Add (obj.name, dictO);
		}
		
		ObjectSerializer.SaveObjectsDifferenceToFile (e.objectsFile, m.meta, objects, null, e.headerComment);
		return m;
	}

	public static bool SaveObjectsDifferenceToFile(string filename, Modifier.Meta meta, List<Transform> objects, List<Transform> comparison, string headerComment)
	{
		if (String.IsNullOrEmpty (filename))
			return false;
		
		if (objects.Count == 0)
			return false;

		Debug.Log ("Writing settings file: " + filename);
		string folder = Path.GetDirectoryName (filename);
		if (!String.IsNullOrEmpty (folder) && !Directory.Exists (folder))
			Directory.CreateDirectory (folder);
		
		using (StreamWriter sw = new StreamWriter (filename))
		using (JsonWriter writer = new JsonTextWriter (sw)) {
			var serializer = Serialization.CreateJsonSerializer ();
			WriteJsonObjects (writer, serializer, meta, objects, comparison, headerComment);
		}

		return true;
	}

	// does not init anything
	public virtual void LoadObjectsFromRaw(ref Modifier m, Raw r)
	{
		using (var memoryStream = new MemoryStream (r.bytes))
		using (var sr = new StreamReader (memoryStream)) {
			var serializer = Serialization.CreateJsonSerializer ();
			try {
				m = (Modifier)serializer.Deserialize (sr, typeof(Modifier));
				m.raw = r;
			} catch (Exception ex) {
				Debug.LogError ("Error in " + e.objectsFile + " : " + ex.Message);
				if (Popup.instance) {
					Popup.instance.ShowOK("Config file corrupt. Fix the issue, delete this file or reinstall the game.\n" + e.objectsFile + "\n" + ex.Message, null);
				} else {
					Debug.Log ("Deleting " + e.objectsFile);
					File.Delete (e.objectsFile);
					Application.Quit ();
				}
			}
		}
	}

	public virtual void LoadObjectsFromFile()
	{
		if (!Global.Use_Modifiers)
			return;
		
		if (String.IsNullOrEmpty (e.objectsFile))
			Init ();
		
		if (String.IsNullOrEmpty (e.objectsFile)) {
			Debug.LogError ("LoadObjectsFromFile: No objects filename specified");
			return;
		}

		Debug.Log ("Reading file: " + e.objectsFile);

		objectsList.Clear ();
		
		var r = new Raw ();
		r.bytes = File.ReadAllBytes (e.objectsFile);
		LoadObjectsFromRaw (ref modifier, r);

		foreach (var kp in modifier.objects) {
			var prefab = Resources.Load<Transform> (kp.Key);
			if (prefab == null) {
				Debug.LogWarning ("Could not load prefab " + kp.Key);
				continue;
			}
			objectsList.Add (prefab);
		}

		PostInit ();
	}

	public void SaveCustomToFile(object custom)
	{
		Init ();
		
		if (String.IsNullOrEmpty (e.objectsFile)) {
			Debug.LogError ("SaveCustomToFile: No objects filename specified");
			return;
		}

		if (custom == null) {
			Debug.LogError ("SaveCustomToFile: Empty custom object");
			return;
		}

		var serializer = Serialization.CreateJsonSerializer ();
		Debug.Log ("Writing file: " + e.objectsFile);
		using (StreamWriter sw = new StreamWriter (e.objectsFile))
		using (JsonWriter writer = new JsonTextWriter (sw)) {
			writer.WriteComment (e.headerComment);
			serializer.Serialize (writer, custom);
		}
	}

	public object LoadCustomFromFile(Type type)
	{
		if (!Global.Use_Modifiers)
			return null;
		
		Init ();

		if (String.IsNullOrEmpty (e.objectsFile)) {
			Debug.LogError ("LoadCustomFromFile: No objects filename specified");
			return null;
		}

		Debug.Log ("Reading file: " + e.objectsFile);

		object o = null;
		
		using (StreamReader sr = File.OpenText (e.objectsFile)) {
			var serializer = Serialization.CreateJsonSerializer ();
			try {
				o = serializer.Deserialize (sr, type);
			} catch (Exception ex) {
				Debug.LogError ("Error in " + e.objectsFile + " : " + ex.Message);
			}
		}
		return o;
	}

	public virtual bool Master_SyncObjects(ushort playerId)
	{
		if (!Net.IsServer || !Global.Use_Modifiers)
			return false;
		
		if (modifier == null || modifier.raw.bytes == null) {
			Debug.LogWarning ("Modifier not initialized in " + GetType().ToString() + " " + e.objectsFile);
			return false;
		}
		
		Master_SendObjs (modifier.raw.bytes, playerId);

		return true;
	}
		
	public void Master_SendObjs(byte[] data, ushort playerId)
	{
		GameServer.instance.Send (e.networkEvent, data, playerId, Net.SendFlags.Reliable | Net.SendFlags.Secure);
	}



	public Modifier ReceiveModifier(byte[] data)
	{
		if (!Global.Use_Modifiers)
			return null;
		
		if (e.objectsFile == null) {
			Debug.LogWarning ("ReceiveModifier: empty " + e.objectsFile);
			return null;
		}

		Debug.Log ("ReceiveModifier " + e.objectsFile + " " + e.networkEvent.ToString() + " " + e.headerComment);
		var m = new Modifier();
		m.raw = new Raw{bytes = data };
		LoadObjectsFromRaw (ref m, m.raw);
		return m;
	}

	void OnMessageFromServer(Net.Events eventCode, byte[] data)
	{
		if (eventCode == e.networkEvent) {
			modifier = ReceiveModifier (data);
			OnReceiveObjects ();
		}
	}

	public static List<Transform> Editor_GetPrefabsFromFolder(string folder)
	{
		return Editor_GetPrefabsFromFolders (new string[]{ folder });
	}
		
	public static List<Transform> Editor_GetPrefabsFromFolders(string[] folders)
	{
		#if UNITY_EDITOR
		var objectsToSave = new List<Transform> ();
		string[] guids = AssetDatabase.FindAssets("t:prefab", folders);
		if(guids.Length>0)
			Debug.Log("Found "+guids.Length+" prefabs");
		for (int i= 0; i < guids.Length; i++)
		{
			string path = AssetDatabase.GUIDToAssetPath( guids[i] );
			var obj = AssetDatabase.LoadAssetAtPath<Transform> (path);
			objectsToSave.Add (obj);
		}

		return objectsToSave;
		#else
		return new List<Transform>();
		#endif
	}

	public static void WriteJsonObjects(JsonWriter writer, JsonSerializer serializer, Modifier.Meta meta, List<Transform> objects, List<Transform> comparison, string headerComment)
	{
		writer.Formatting = Formatting.Indented;
		if (!String.IsNullOrEmpty (headerComment))
			writer.WriteComment (headerComment);
		
		writer.WriteStartObject ();
		writer.WritePropertyName ("Objects");
		writer.WriteStartObject ();

		int objNum = 0;
		foreach (var obj in objects) {

			Transform compareObject = null;
			if (comparison != null)
				compareObject = comparison[objNum];

			writer.WritePropertyName (obj.name);
			writer.WriteStartObject ();

			var components = obj.GetComponents<MonoBehaviour> ();
			MonoBehaviour[] compareComponents = null;
			if (compareObject)
				compareComponents = compareObject.GetComponents<MonoBehaviour> ();


			int compNum = 0;
			foreach (var comp in components) {

				MonoBehaviour compareComp = null;
				if (compareComponents != null)
					compareComp = compareComponents [compNum];
				
				if(Serialization.IsSerializable (comp) && HasDifferentValues(comp, compareComp, serializer))
				{
					writer.WritePropertyName (comp.GetType ().ToString ());
					writer.WriteStartObject ();
					WriteJsonMonoBehaviour (writer, serializer, comp, compareComp);
					writer.WriteEndObject ();
				}

				compNum++;
			}

			writer.WriteEndObject ();

			objNum++;
		}

		writer.WriteEndObject ();
		if (meta != null) {
			writer.WritePropertyName ("Meta");
			serializer.Serialize (writer, meta);
		}
		writer.WriteEndObject ();
	}

	public static void WriteJsonMonoBehaviour(JsonWriter writer, JsonSerializer serializer, MonoBehaviour mb, MonoBehaviour comparemb)
	{
		var fields = mb.GetType ().GetFields ();
		foreach (var field in fields) {
			var prop = field.GetCustomAttribute<JsonPropertyAttribute> ();
			if (prop != null) {
				if (comparemb == null || !IsSame(field, mb, comparemb, serializer)) {
					writer.WritePropertyName (prop.PropertyName);
					serializer.Serialize(writer, field.GetValue (mb));
				}
			}
		}
	}

	public static bool HasDifferentValues(MonoBehaviour mb, MonoBehaviour comparemb, JsonSerializer serializer)
	{
		if (comparemb == null)
			return true;

		var fields = mb.GetType ().GetFields ();
		foreach (var field in fields) {
			var prop = field.GetCustomAttribute<JsonPropertyAttribute> ();
			if (prop != null) {
				if (!IsSame(field, mb, comparemb, serializer)) {
					return true;
				}
			}
		}
		return false;
	}

	public static bool IsSame(FieldInfo field, MonoBehaviour mb1, MonoBehaviour mb2, JsonSerializer serializer)
	{
		var settings = Serialization.CreateSettings ();

		return (JsonConvert.SerializeObject(field.GetValue(mb1), settings) == 
			JsonConvert.SerializeObject(field.GetValue(mb2), settings));
	}


	// only supports one GameObject, for now
	public static byte[] WriteToBytes(GameObject go)
	{
		var memoryStream = new MemoryStream ();
		using (StreamWriter sw = new StreamWriter (memoryStream))
		using (JsonWriter writer = new JsonTextWriter (sw)) {
			var serializer = Serialization.CreateJsonSerializer ();
			WriteJsonObjects (writer, serializer, null, new List<Transform>{ go.gameObject.transform }, null, null);
		}

		return memoryStream.ToArray ();
	}


	// even if this is used to instantiate objects, currently it will only include 1 object, others are ignored
	public static GameObject CreateObjectFromBytes(byte[] bytes)
	{
		using (var memoryStream = new MemoryStream (bytes))
		using (var sr = new StreamReader (memoryStream)) {
			var serializer = Serialization.CreateJsonSerializer ();
			try {
				var m = (Modifier)serializer.Deserialize (sr, typeof(Modifier));
				var kp1 = m.objects.ElementAt (0);
				GameObject go = Serialization.CreateGameObjectFromJsonObject(kp1.Key, kp1.Value);
				if (go != null)
					return go;
			} catch (Exception ex) {
				Debug.LogError ("Error in CreateObjectFromMemory : " + ex.Message);
			}
		}

		return null;
	}
}
