/*
 * Persists public static fields marked with the Config attribute to an INI file, one section per
 * declaring type and one key per field name. UpdFields scans the executing assembly with
 * reflection and rebuilds fieldsMap, which both directions use. LoadFromConfig reads the file and
 * writes each known key into its field through SetValue, while GetIniData reads every mapped field
 * back into text for CreateConfigFiles. The component loads once in Awake and saves when it is
 * destroyed and on each non-additive scene load, so values changed at runtime are written back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using IniParser;
using IniParser.Model;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Marker only; UpdFields matches this exact type, so a subclass of it does not mark a field.
/// </summary>
public class Config : System.Attribute
{
}

public class ConfigManager : MonoBehaviour
{
    /// <summary>
    /// Holds a declaring type and one of its fields while UpdFields groups them.
    /// </summary>
    public class Pair
    {
        public Type Key;
        public FieldInfo Value;

        public Pair(Type key, FieldInfo value)
        {
            Key = key;
            Value = value;
        }
    }

    /// <summary>
    /// Shared by every instance; Awake sets its comment prefix to '#' before any file is read.
    /// </summary>
    public static FileIniDataParser IniParserObj = new FileIniDataParser();

    public string ConfigFileName;

    /// <summary>
    /// Maps a section name (the declaring type's ToString) to field names and their fields. Every
    /// UpdFields call replaces it rather than merging into it.
    /// </summary>
    public Dictionary<string, Dictionary<string, FieldInfo>> fieldsMap =
        new Dictionary<string, Dictionary<string, FieldInfo>>();

    /// <summary>
    /// The map must be built before loading, since LoadFromConfig only sets keys it finds in
    /// fieldsMap. A missing file leaves every field at its code default until the first save writes
    /// one.
    /// </summary>
    void Awake()
    {
        IniParserObj.Parser.Configuration.CommentString = "#";
        UpdFields();
        LoadFromConfig(Helper.GetFilenameInDataPath(ConfigFileName));
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    void OnDestroy()
    {
        Save();
    }

    /// <summary>
    /// Additive loads are ignored; a single-mode load writes the current values out.
    /// </summary>
    public void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (mode == LoadSceneMode.Additive)
            return;
        Save();
    }

    /// <summary>
    /// Rebuilds the map before writing, so the file lists every marked field with its current
    /// value, including keys that were absent from the file read at startup.
    /// </summary>
    public void Save()
    {
        UpdFields();
        CreateConfigFiles(Helper.GetFilenameInDataPath(ConfigFileName));
    }

    /// <summary>
    /// Values are read from the static fields at call time, so the result is a snapshot. A null
    /// field logs a warning and gets no key, though its section is still added.
    /// </summary>
    public IniData GetIniData()
    {
        IniData id = new IniData();

        foreach (var section in fieldsMap.Keys)
        {
            id.Sections.AddSection(section);
            foreach (var key in fieldsMap[section].Keys)
            {

                // For a static field the object argument is ignored, so passing the FieldInfo
                // itself reads the static value.
                object val = fieldsMap[section][key].GetValue(fieldsMap[section][key]);

                if (val != null) {
                    // Colors are written as hex so SetValue can read them back in base 16. Vectors
                    // and quaternions use round-trip float text. Other types use ToString.
                    if (val.GetType() == typeof(Color)) {
                        id.Sections.GetSectionData(section).Keys.AddKey(key, ((Color) val).ToHexString());
                    } else if (val is Vector2) {
                        id.Sections.GetSectionData(section).Keys.AddKey(key, ((Vector2) val).ToString("R"));
                    } else if (val is Vector3) {
                        id.Sections.GetSectionData(section).Keys.AddKey(key, ((Vector3) val).ToString("R"));
                    } else if (val is Vector4) {
                        id.Sections.GetSectionData(section).Keys.AddKey(key, ((Vector4) val).ToString("R"));
                    } else if (val is Quaternion) {
                        id.Sections.GetSectionData(section).Keys.AddKey(key, ((Quaternion) val).ToString("R"));
                    } else
                        id.Sections.GetSectionData(section).Keys.AddKey(key, val.ToString());
                }
                else
                {
                    Debug.LogWarning("Null config variable " + section  + " " + key);
                }
            }
        }

        return id;
    }

    /// <summary>
    /// Picks every public field of every type in the executing assembly that is static, not const,
    /// and carries the Config attribute. Example: a public static int Lives marked Config in a
    /// class Game ends up as fieldsMap["Game"]["Lives"].
    /// </summary>
    public void UpdFields()
    {
        List<Pair> interm = new List<Pair>();

        interm =
            Assembly.GetExecutingAssembly().GetTypes().SelectMany(b => b.GetFields(),
                (b, fls) => new {cl = b, fls}).Where(a => a.fls.GetCustomAttributes(typeof(Config), false).Count(atr => atr.GetType() == typeof(Config)) > 0 && a.fls.IsStatic && !a.fls.IsLiteral).Select(a => new Pair(a.cl,a.fls)).ToList();
        fieldsMap = new Dictionary<string, Dictionary<string, FieldInfo>>();
        for (var i = 0; i < interm.Count; i++)
        {

            // Type.ToString gives the namespace-qualified name, which becomes the INI section
            // header.
            string key = interm[i].Key.ToString();
            if (!fieldsMap.ContainsKey(key))
            {
                var int2 = new Dictionary<string, FieldInfo>();
                int2.Add(interm[i].Value.Name, interm[i].Value);
                fieldsMap.Add(key, int2);
            }
            else
            {
                fieldsMap[key].Add(interm[i].Value.Name, interm[i].Value);
            }
        }


    }

    public void CreateConfigFiles(string fullName)
    {
        IniParserObj.WriteFile(fullName, GetIniData());
    }

    /// <summary>
    /// Each key is handled on its own. An unknown section or key, or a value that fails to parse,
    /// logs a warning and the loop goes on, leaving that field at its current value.
    /// </summary>
    public void LoadFromConfig(string fullName)
    {
        if (File.Exists(fullName))
        {
            Debug.Log("Loading " + fullName);
            IniData ld_id = IniParserObj.ReadFile(fullName);

            foreach (SectionData section in ld_id.Sections)
                foreach (KeyData key in section.Keys)
                {
                    if (fieldsMap.ContainsKey(section.SectionName))
                    {
                        if (fieldsMap[section.SectionName].ContainsKey(key.KeyName))
                        {
                            try
                            {
                                SetValue(fieldsMap[section.SectionName][key.KeyName], key.Value);
                            }
                            catch (Exception e)
                            {
                                Debug.LogWarning("AutoConfig: key: " + key.KeyName + " could not be read: " + e.Message);
                            }
                        }
                        else
                            Debug.LogWarning("AutoConfig: key: " + key.KeyName + " not found");
                    }
                    else
                        Debug.LogWarning("AutoConfig: section: " + section.SectionName + " not found");
                }
        }
        else {
            Debug.Log(fullName + " not found, will create.");
        }
    }

    /// <summary>
    /// Writes the parsed text into the static field and returns the field's value afterwards, which
    /// for an unmatched type is the old value. The integer and floating parsers here use the
    /// current culture, while the vector parsers below use the invariant culture.
    /// </summary>
    public static object SetValue(FieldInfo fInfo, string value)
    {
        Type fType = fInfo.FieldType;

        // Each type is checked on its own, and an unmatched type leaves the field unchanged. A
        // parse exception is thrown to the caller.
        if (fType == typeof(string))
            fInfo.SetValue(fInfo, value);
        if (fType == typeof(Int32))
            fInfo.SetValue(fInfo, Int32.Parse(value));
        if (fType == typeof(UInt32))
            fInfo.SetValue(fInfo, UInt32.Parse(value));
        if (fType == typeof(Int64))
            fInfo.SetValue(fInfo, Int64.Parse(value));
        if (fType == typeof(UInt64))
            fInfo.SetValue(fInfo, UInt64.Parse(value));
        if (fType == typeof(Single))
            fInfo.SetValue(fInfo, Single.Parse(value));
        if (fType == typeof(Double))
            fInfo.SetValue(fInfo, Double.Parse(value));
        // Accepts true or false text in any letter case. Otherwise the text must be an integer: 1
        // becomes true, 0 or -2 become false, and anything else throws.
        if (fType == typeof(Boolean))
        {
            Boolean res = false;
            if (Boolean.TryParse(value, out res)) // is valid?
            {
                fInfo.SetValue(fInfo, res);
            }
            else
                fInfo.SetValue(fInfo, Int32.Parse(value) > 0);
        }
        if (fType == typeof(Char))
            fInfo.SetValue(fInfo, Char.Parse(value));
        if (fType == typeof(Int16))
            fInfo.SetValue(fInfo, Int16.Parse(value));
        if (fType == typeof(UInt16))
            fInfo.SetValue(fInfo, UInt16.Parse(value));
        if (fType == typeof(Byte))
            fInfo.SetValue(fInfo, Byte.Parse(value));
        if (fType == typeof(SByte))
            fInfo.SetValue(fInfo, SByte.Parse(value));
        if (fType == typeof(Vector2))
            fInfo.SetValue(fInfo, ParsePrimitives.ParseVector2(value));
        if (fType == typeof(Vector3))
            fInfo.SetValue(fInfo, ParsePrimitives.ParseVector3(value));
        if (fType == typeof(Vector4))
            fInfo.SetValue(fInfo, ParsePrimitives.ParseVector4(value));
        if (fType == typeof(Quaternion))
            fInfo.SetValue(fInfo, ParsePrimitives.ParseQuaternion(value));
        if (fType == typeof(Color))
            fInfo.SetValue(fInfo, ColorExtensions.HexToColor(Convert.ToInt32(value,16)));


        return fInfo.GetValue(fInfo);
    }
}

/// <summary>
/// Parses the text that the vector and quaternion ToString calls in GetIniData produce, such as
/// "(1.5, -2, 0)". Parentheses are stripped, the rest is split on commas, and each piece is parsed
/// with the invariant culture, whose default styles allow the spaces after the commas.
/// </summary>
public class ParsePrimitives
{
    public static Vector2 ParseVector2(string str)
    {
        str = str.Replace("(", "");
        str = str.Replace(")", "");
        // The split count caps the pieces, so "(1, 2, 3)" given here leaves "2, 3" in the second
        // piece and its parse throws. Fewer commas than components leave the array short, and
        // indexing it throws.
        string[] spl = str.Split(new[] {','}, 2);
        return new Vector2(float.Parse(spl[0], CultureInfo.InvariantCulture), float.Parse(spl[1], CultureInfo.InvariantCulture));
    }

    public static Vector3 ParseVector3(string str)
    {
        str = str.Replace("(", "");
        str = str.Replace(")", "");
        string[] spl = str.Split(new[] {','}, 3);
        return new Vector3(float.Parse(spl[0], CultureInfo.InvariantCulture), float.Parse(spl[1], CultureInfo.InvariantCulture), float.Parse(spl[2], CultureInfo.InvariantCulture));
    }

    public static Vector4 ParseVector4(string str)
    {
        str = str.Replace("(", "");
        str = str.Replace(")", "");
        string[] spl = str.Split(new[] {','}, 4);
        return new Vector4(float.Parse(spl[0], CultureInfo.InvariantCulture), float.Parse(spl[1], CultureInfo.InvariantCulture), float.Parse(spl[2], CultureInfo.InvariantCulture), float.Parse(spl[3], CultureInfo.InvariantCulture));
    }


    public static Quaternion ParseQuaternion(string str) {
        str = str.Replace("(", "");
        str = str.Replace(")", "");
        string[] spl = str.Split(new[] { ',' }, 4);
        return new Quaternion(float.Parse(spl[0], CultureInfo.InvariantCulture), float.Parse(spl[1], CultureInfo.InvariantCulture), float.Parse(spl[2], CultureInfo.InvariantCulture), float.Parse(spl[3], CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Reads the RGBA(r, g, b, a) text form, stripping the prefix and the closing parenthesis
    /// before splitting on commas.
    /// </summary>
    public static Color ParseColor(string str)
    {
        str = str.Replace("RGBA(", "");
        str = str.Replace(")", "");
        string[] spl = str.Split(new[] { ',' }, 4);
        return new Color(float.Parse(spl[0], CultureInfo.InvariantCulture), float.Parse(spl[1], CultureInfo.InvariantCulture), float.Parse(spl[2], CultureInfo.InvariantCulture), float.Parse(spl[3], CultureInfo.InvariantCulture));
    }
}
