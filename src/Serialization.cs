/*
 * Converts between JSON-shaped component descriptions and live Unity objects, and between those
 * descriptions and a flat list of objects. A description is a DictObject that maps a component
 * type name to a JObject of field values. CopyJsonObjectToGameObject finds, adds or removes each
 * component, then hands every field to SetComponentField, which matches it against public fields
 * marked with JsonProperty. PackObject writes counts, keys and values in sequence, and
 * UnpackObject reads them back in that order through a shared index. Setup installs global
 * serializer defaults before the first scene loads.
 */
using UnityEngine;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System.Reflection;
using System;
using DarkRift;
using System.Linq;
using System.Globalization;
using UnityEngine.SceneManagement;

public static class Serialization
{
  /// <summary>
  /// Values are expected to be JObjects; any other value makes both the loader and PackObject log
  /// an error and stop.
  /// </summary>
  [System.Serializable]
  public class DictObject : Dictionary<string, object>
  {
    public DictObject ()
    {
    }
  }

  // security - limit string length in JSON
  public static readonly int maxStringLength = 100;

  //Server-client setup
  //use Setup before starting the game to set settings
  [RuntimeInitializeOnLoadMethod (RuntimeInitializeLoadType.BeforeSceneLoad)]
  public static void Setup ()
  {
    // DefaultSettings is a factory, so a new culture and converter list are built for every
    // default serializer, for example on each JToken.ToObject call below. No resolver is set here,
    // so unattributed members are included.
    JsonConvert.DefaultSettings = () => new JsonSerializerSettings {
      NullValueHandling = NullValueHandling.Ignore,
      ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
      Culture = GetCulture (),
      Converters = GetConverters ()
    };
  }
  /// <summary>
  /// The resolver built with true keeps only members carrying an attribute such as JsonProperty.
  /// </summary>
  public static JsonSerializer CreateJsonSerializer ()
  {
    JsonSerializer jss = new JsonSerializer {
      NullValueHandling = NullValueHandling.Ignore,
      ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
      Formatting = Formatting.Indented,
      ContractResolver = new IgnoreParentPropertiesResolver (true),
      Culture = GetCulture (),
    };

    // GetConverters copies this list, so a converter added here also reaches Setup and
    // CreateSettings.
    jss.Converters.Add (new DecimalConverter ());
    jss.Converters.Add (new ColorConverter ());
    jss.Converters.Add (new ObscuredIntConverter ());
    jss.Converters.Add (new ObscuredFloatConverter ());
    jss.Converters.Add (new ObscuredBoolConverter ());
    jss.Converters.Add (new ObscuredVector2Converter ());
    jss.Converters.Add (new Vector2Converter ());
    jss.Converters.Add (new Vector3Converter ());
    jss.Converters.Add (new LayerConverter ());
    jss.Converters.Add (new PlayerClassConverter ());
    jss.Converters.Add (new ResourceConverter ());
    jss.Converters.Add (new CostConverter ());
    jss.Converters.Add (new GameObjectConverter ());
    jss.Converters.Add (new ResolutionConverter ());

    return jss;
  }
  public static CultureInfo GetCulture ()
  {
    CultureInfo culture = new CultureInfo ("en-GB");
    // Pins the decimal point to '.', so a value like 0.75 is written and parsed the same whatever
    // the device culture.
    culture.NumberFormat.NumberDecimalSeparator = ".";

    return culture;
  }
  public static JsonSerializerSettings CreateSettings ()
  {
    // Unlike CreateJsonSerializer, no Culture is set here, so Json.NET's default culture applies.
    return new JsonSerializerSettings
    {
      NullValueHandling = NullValueHandling.Ignore,
      ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
      Formatting = Formatting.Indented,
      ContractResolver = new IgnoreParentPropertiesResolver(true),
      Converters = GetConverters()
    };
  }
  public static bool IsSerializable(Component comp)
  {
    // Returns true only for a MonoBehaviour with at least one public field carrying JsonProperty;
    // a null component gives false.
    return comp is MonoBehaviour && HasMonoBehaviourAJsonProperty(comp as MonoBehaviour);
  }

  static List<JsonConverter> GetConverters ()
  {
    // Builds a throwaway serializer only to copy its converters, which keeps both converter sets
    // identical.
    return CreateJsonSerializer ().Converters.ToList ();
  }
  //loads data into  existing game objects
  //serveris copying maps to players
  public static void CopyJsonObjectToGameObject(GameObject dstGameObject, DictObject srcObject, bool createComponents = true)
  {
    // While Global.Use_Modifiers is false, no component is added, removed or changed.
    if (!Global.Use_Modifiers) return;

    if (dstGameObject == null)
    {
      Debug.LogError("Serialization: Destination object is null");
      return;
    }

    if (srcObject == null)
    {
      Debug.LogError("Serialization: Source object is null");
      return;
    }

    //Iterate through Components
    foreach (var component in srcObject)
    {
      string strComponent = component.Key;
      MonoBehaviour dstComp = null;
      var remove = false; // is this component to be removed
      // A key such as "-Foo" destroys the Foo component instead of filling it.
      if (strComponent.StartsWith("-")) 
      {
        remove = true;
        strComponent = strComponent.Substring(1);
      }

      //loop through available components
      foreach (var availableComponent in dstGameObject.GetComponents<MonoBehaviour>())
      {
          // Compares the full type name, so namespaced keys must include the namespace; the first
          // matching component wins.
          if (availableComponent.GetType().ToString() == strComponent)
          {
            dstComp = availableComponent;
            break;
          }
      }

      if (remove) // if remove prefix '-', destroy the component
      {
        if (dstComp)
        {
          // Unity defers Destroy to the end of the frame; removing an absent component is silently
          // skipped.
          GameObject.Destroy(dstComp);
        }
      } else
      {
        //if the component doesnt exist, create one
        if (dstComp == null)
        {
          if (!createComponents)
            continue;

          dstComp = (MonoBehaviour)dstGameObject.AddComponentExt(strComponent);
          // A component with no JsonProperty field is destroyed again at once, so the description
          // cannot leave behind a component it could not fill.
          if (!IsSerializable(dstComp))
          {
            Debug.LogWarning("Can't unserialize " + strComponent);
            if (dstComp)
              GameObject.Destroy(dstComp);
            continue;
          }
        }

        if (dstComp && dstComp != null)
        {
          var allFields = new List<FieldInfo>(dstComp.GetType().GetFields());

          JObject componentFields;
          try
          {
            // A non-JObject value aborts the whole copy, while components handled earlier stay
            // changed.
            componentFields = (JObject)component.Value;
          }
          catch
          {
            Debug.LogError("Invalid cast in CopyJsonObjectToGameObject component " + strComponent + " object " + dstGameObject.name + " source " + srcObject.ToStringFull());
            return;
          }

          foreach (var field in componentFields)
          {
            string fieldName = field.Key;

            // Strings longer than maxStringLength are cut before they reach any field.
            var srcValue = SecurityCheckToken(field.Value);

            bool fieldSet = false;

            // Tries each public field until one accepts the key; '+' and '-' prefixes are stripped
            // inside SetComponentField.
            foreach (var dstField in allFields)
            {
              if (SetComponentField(fieldName, dstComp, dstField, srcValue))
              {
                fieldSet = true;
                break;
              }
            }

            if (!fieldSet)
            {
              Debug.LogWarning("Serialization: Field not found '" + fieldName + "' in component '" + strComponent + "' OBJ " + srcObject.ToStringFull());
            }

          }


          continue;
        }
        else
          Debug.LogWarning("Serialization: Component not found '" + strComponent + "' while loading object '" + dstGameObject.name + "'");

      } // else branch of remove
      
    } // Components
  }
  //inserts field into the game object - all components
  static bool SetComponentField(string fieldName, Component comp, FieldInfo dstField, JToken srcValue)
  {
    // Returns true once fieldName names dstField, even if an array operation meets a type other
    // than an array or LayerMask and writes nothing. A false result tells the caller to try the
    // next field.
    bool append = false;
    bool remove = false;
    bool arrayop = false;

    if (fieldName.StartsWith("+"))
    {
      append = true;
    }
    else if (fieldName.StartsWith("-"))
    {
      remove = true;
    }

    if (append || remove)
    {
      arrayop = true;
      fieldName = fieldName.Substring(1);
    }

    //lookup serializable fields (private or public)
    var jsonAttribute = dstField.GetCustomAttribute<JsonPropertyAttribute>();

    // A field without JsonProperty never matches, even by its own name.
    if (jsonAttribute == null)
      return false;

    // Both comparisons are case-sensitive, so "+Unavailable" and "+unavailable" both reach the
    // field unavailable.
    if (!string.IsNullOrEmpty(jsonAttribute.PropertyName) && jsonAttribute.PropertyName == fieldName
       || dstField.Name == fieldName)
    {
      if (arrayop)
      {
        if (dstField.FieldType.IsArray)
        {
          // Array operations treat elements as strings. List.Remove drops only the first copy of
          // each listed element and ignores elements that are not present.
          var srcAr = (string[])srcValue.ToObject(dstField.FieldType);

          var ar = new List<string>((string[])dstField.GetValue(comp));

          if (append)
            ar.AddRange(srcAr);
          else
            if (remove)
            foreach (var elem in srcAr)
              ar.Remove(elem);

          dstField.SetValue(comp, ar.ToArray());

        }
        else
          if (dstField.FieldType.Equals(typeof(LayerMask)))
        {
          // Both masks are turned into layer names, combined as a list, then turned back into a
          // mask.
          var srcLayers = ((LayerMask)srcValue.ToObject(dstField.FieldType)).MaskToNames();

          var dstLayers = new List<string>(((LayerMask)dstField.GetValue(comp)).MaskToNames());

          if (append)
            dstLayers.AddRange(srcLayers);
          else
            if (remove)
            foreach (var elem in srcLayers)
              dstLayers.Remove(elem);

          dstField.SetValue(comp, LayerMaskExtensions.NamesToMask(dstLayers.ToArray()));

        }

      }
      else
      {

        if (dstField.FieldType.IsEnum)
        {
          // Reads the value as the enum's underlying integer type, so the JSON is expected to hold
          // a number rather than a name.
          var val = srcValue.ToObject(dstField.FieldType.GetEnumUnderlyingType());
          dstField.SetValue(comp, val);
        }
        else
        if (DecimalConverter.IsDecimal(dstField.FieldType))
        {
          // Convert.To* makes the boxed value handed to SetValue the field's own numeric type.
          var obj = (object)srcValue.ToObject(dstField.FieldType); // we need the real value and not the boxed converted value
          if (dstField.FieldType == typeof(decimal))
          {
            dstField.SetValue(comp, Convert.ToDecimal(obj));
          }
          else
          if (dstField.FieldType == typeof(double))
          {
            dstField.SetValue(comp, Convert.ToDouble(obj));
          }
          else
          if (dstField.FieldType == typeof(float))
          {
            dstField.SetValue(comp, Convert.ToSingle(obj));
          }
        }
        else
        {
 

          // ToObject uses the defaults from Setup, so the registered converters for vectors,
          // colours and obscured types apply here.
          var val = srcValue.ToObject(dstField.FieldType);
          dstField.SetValue(comp, val);
        }

      }

      return true;
    }
    return false;

  }
  static JToken SecurityCheckToken(JToken value)
  {
    if (value.Type == JTokenType.String)
    {
      var str = value.ToObject<string>();

      // A 150-character string keeps its first 100 characters; the warning shows only the first
      // 20.
      if (str.Length > maxStringLength)
      {
        str = str.Substring(0, maxStringLength);
        value = str;

        Debug.LogWarning("Serializer: String too long, truncated: " + str.Substring(0, 20));
      }

      return value;
    }

    return value;
  }
  public static bool PackObject(DictObject so, List<object> objs)
  {
    // Layout for {"GameplaySettings": {"damageScale": 1.5}} is [1, "GameplaySettings", 1,
    // "damageScale", 1.5f]. On failure, entries already added remain in objs.
    objs.Add(so.Count);

    foreach (var obj in so)
    {
      JObject jo;
      Type objType;
      FieldInfo[] fis;
      try
      {
        jo = (JObject)obj.Value;
      }
      catch (Exception e)
      {
        Debug.LogError("PackObject exception " + obj.Key + " : " + e.Message);
        return false;
      }
      // send type of obj
      objs.Add(obj.Key);

      // send number of his members
      objs.Add(jo.Count);

      // Type.GetType needs an assembly-qualified name for types outside the calling assembly and
      // the core library.
      objType = Type.GetType ( obj.Key );
      if (objType == null) {
        Debug.LogWarning("Serialization: PackObject: type not found " + obj.Key);
        return false;
      }

      fis = objType.GetFields();

      // iterate thru members
      foreach (var pair in jo)
      {
        var fieldName = pair.Key;
        var fieldValue = pair.Value;

        // Matches the C# field name case-insensitively, not the JsonProperty key. "DamageScale"
        // finds damageScale, but "WeaponMuzzleVelocityScale" or a '+'-prefixed key fails.
        FieldInfo fi = Array.Find<FieldInfo>(fis,  (FieldInfo element)=> { return element.Name.ToLower() == fieldName.ToLower(); } );

        if (fi == null)
        {
          Debug.LogWarning("Serialization: PackObject: field not found " + fieldName + " in object "+obj.Key);
          return false;
        }

        // Enums are sent as their underlying integer value.
        var type = (fi.FieldType.IsEnum) ? fi.FieldType.GetEnumUnderlyingType() : fi.FieldType;

        objs.Add(fieldName);
        objs.Add(fieldValue.ToObject(type));
      }
    }

    return true;
  }
  public static DictObject UnpackObject(object[] data, ref int index)
  {
    DictObject so = new DictObject();

    // Casts expect the exact types PackObject wrote, for example a boxed int for each count. index
    // ends just past the consumed entries.
    int ct = (int)data[index++];

    for (int o = 0; o < ct; o++)
    {
      string key = (string)data[index++];

      JObject jo = new JObject();

      int memberct = (int)data[index++];

      for (int i = 0; i < memberct; i++)
      {
        string memberKey = (string)data[index++];
        var value = data[index++];

        // A member with an empty key is dropped, but its value is still consumed so the index
        // stays aligned.
        if (!string.IsNullOrEmpty(memberKey))
        {
          jo.Add(memberKey, JToken.FromObject(value));
        }
      }

      so.Add(key, jo);
    }

    return so;
  }
  public static GameObject CreateGameObjectFromJsonObject(string name, DictObject dict)
  {
    var go = new GameObject(name);

    // copy all components and fields
    CopyJsonObjectToGameObject(go, dict, true);

    return go;
  }
  public static void CopyComponentJsonProperties<T>(T from, GameObject toGameObject) where T : MonoBehaviour
  {
    if (from == null || toGameObject == null)
      return;

    // The target is the first T on the object or its children; with none found, nothing is copied.
    var to = toGameObject.GetComponentInChildren<T>();

    if (to)
    {
      var allFields = new List<FieldInfo>(from.GetType().GetFields());
      foreach (var field in allFields)
      {
        if (field.GetCustomAttribute<JsonPropertyAttribute>() == null) continue;
        // Only JsonProperty fields are copied, and reference-type values such as arrays end up
        // shared between both components.
        field.SetValue(to, field.GetValue(from));
      }

    }
  }
  public static bool HasMonoBehaviourAJsonProperty(MonoBehaviour mb)
  {
    var allFields = mb.GetType().GetFields();
    foreach (var field in allFields)
      if (field.GetCustomAttribute<JsonPropertyAttribute>() != null)
      {
        return true;
      }

    return false;
  }
}

class IgnoreParentPropertiesResolver : DefaultContractResolver
{
  private bool IgnoreBase;

  public IgnoreParentPropertiesResolver(bool ignoreBase)
  {
    IgnoreBase = ignoreBase;
  }

  protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
  {
    var properties = base.CreateProperties(type, memberSerialization);
    if (!IgnoreBase)
      return properties;

    // With ignoreBase false the default property list is kept. Otherwise only members with an
    // attribute, such as JsonProperty, are serialized.
    return properties.Where(p => p.HasMemberAttribute).ToList();
  }
}
