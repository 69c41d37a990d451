/*
 * Newtonsoft.Json converters for settings values. GenericJsonConverter<T> sends the untyped read
 * and write calls to typed overloads that subclasses replace. DecimalConverter writes decimal,
 * float and double with invariant formatting and at least one fractional digit. Colours are stored
 * as RGBA hex without "#". The Obscured types are written as their plain values and read back
 * through a cast. SimpleVector2 offers static helpers that write and read a Vector2 as an object
 * with x and y rounded to four places.
 */
using UnityEngine;
using System;
using System.Globalization;
using UnityEngine.Rendering;
using Beebyte.Obfuscator;
using CodeStage.AntiCheat.ObscuredTypes;
using Newtonsoft.Json;


public class GenericJsonConverter<T> : JsonConverter
{
    public override bool CanConvert(Type objectType)
    {
        // Only the exact type matches, so subclasses and Nullable<T> are not handled.
        return objectType == typeof(T);
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        WriteJson(writer, (T)value, serializer);
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        // Passes the existing value through only when there is one, otherwise default(T) with
        // hasExistingValue false.
        if (existingValue != null)
            return ReadJson(reader, objectType, (T)existingValue, true, serializer);
        else
            return ReadJson(reader, objectType, default(T), false, serializer);
    }

    /// <summary>
    /// Writes nothing unless a subclass overrides it.
    /// </summary>
    public virtual void WriteJson(JsonWriter writer, T value, JsonSerializer serializer)
    {
    }

    public virtual T ReadJson(JsonReader reader, Type objectType, T existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        var res = ReadJson(reader, objectType, existingValue, serializer);
        if (res != null)
        {
            return (T)res;
        }
        return default(T);
    }
}

class DecimalConverter : JsonConverter
{

    public static bool IsDecimal(Type objectType)
    {
        // Covers float and double as well as decimal.
        return (objectType == typeof(decimal) || objectType == typeof(float) || objectType == typeof(double));
    }

    public override bool CanConvert(Type objectType)
    {
        return IsDecimal(objectType);
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        if (objectType == typeof(decimal))
        {
            // reader.Value is converted as-is. A JSON integer such as 3 becomes 3m.
            return Convert.ToDecimal(reader.Value);
        }
        if (objectType == typeof(double))
        {
            return Convert.ToDouble(reader.Value);
        }
        // Any other type that reaches here is read as a float.
        return Convert.ToSingle(reader.Value);
    }

    override public void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        if (value.GetType() == typeof(decimal))
        {
            // The formats use the invariant culture, so the decimal separator is always a dot.
            writer.WriteRawValue(((decimal)value).ToString("0.0##", CultureInfo.InvariantCulture));
        }
        else if (value.GetType() == typeof(float))
        {
            // "0.0##" keeps one to three decimals, so 2f writes 2.0 and 1.23456f writes 1.235.
            writer.WriteRawValue(((float)value).ToString("0.0##", CultureInfo.InvariantCulture));
        }
        else if (value.GetType() == typeof(double))
        {
            writer.WriteRawValue(((double)value).ToString("0.0##", CultureInfo.InvariantCulture));
        }
    }
}

public class ColorConverter : GenericJsonConverter<Color>
{

    override public void WriteJson(JsonWriter writer, Color value, JsonSerializer serializer)
    {
        // Writes eight hex digits without "#", for example red writes FF0000FF.
        writer.WriteValue(ColorUtility.ToHtmlStringRGBA(value));
    }

    override public Color ReadJson(JsonReader reader, Type objectType, Color existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        Color color;
        // Adds back the "#" that WriteJson leaves off. The result of TryParseHtmlString is
        // ignored.
        ColorUtility.TryParseHtmlString("#"+(string)reader.Value, out color);
        return color;
    }
}

public class ObscuredIntConverter : GenericJsonConverter<ObscuredInt>
{
    override public void WriteJson(JsonWriter writer, ObscuredInt value, JsonSerializer serializer)
    {
        // The plain value from GetDecrypted is written.
        writer.WriteValue(value.GetDecrypted());
    }

    override public ObscuredInt ReadJson(JsonReader reader, Type objectType, ObscuredInt existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        return (ObscuredInt)Convert.ToInt32(reader.Value);
    }
}

public class ObscuredFloatConverter : GenericJsonConverter<ObscuredFloat>
{
    override public void WriteJson(JsonWriter writer, ObscuredFloat value, JsonSerializer serializer)
    {
        // Rounded to four places, so 0.123456 writes 0.1235.
        writer.WriteValue(Math.Round(value.GetDecrypted(),4));
    }

    override public ObscuredFloat ReadJson(JsonReader reader, Type objectType, ObscuredFloat existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        // The plain float read from the file is cast back to ObscuredFloat.
        return (ObscuredFloat)Convert.ToSingle(reader.Value);
    }
}

public class ObscuredBoolConverter : GenericJsonConverter<ObscuredBool>
{
    override public void WriteJson(JsonWriter writer, ObscuredBool value, JsonSerializer serializer)
    {
        writer.WriteValue(value.GetDecrypted());
    }

    override public ObscuredBool ReadJson(JsonReader reader, Type objectType, ObscuredBool existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        return (ObscuredBool)Convert.ToBoolean(reader.Value);
    }
}

public struct SimpleVector2
{
    [SkipRename]
    public float x;
    [SkipRename]
    public float y;

    public static void WriteJson(JsonWriter writer, Vector2 value, JsonSerializer serializer) {
        var vector = (Vector2)value;
        writer.WriteStartObject();
        writer.WritePropertyName("x");
        // Rounded to four places, like the float converter.
        writer.WriteValue(Math.Round(vector.x,4));
        writer.WritePropertyName("y");
        writer.WriteValue(Math.Round(vector.y, 4));

        writer.WriteEndObject();
    }

    public static Vector2 ReadJson(JsonReader reader, JsonSerializer serializer)
    {
        // The token is read generically, turned back into text and parsed again into x and y.
        SimpleVector2 js = JsonConvert.DeserializeObject<SimpleVector2>(serializer.Deserialize(reader).ToString());
        return new Vector2(js.x, js.y);
    }
}
