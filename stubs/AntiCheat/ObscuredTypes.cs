// Stand-in for CodeStage Anti-Cheat Toolkit's obscured types (CodeStage.AntiCheat.ObscuredTypes): stand-in, each
// type holds its plain value (no encryption); JSON reads and writes them as the plain value.
using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace CodeStage.AntiCheat.ObscuredTypes {
    // Plain-value JSON for the obscured types. A converter for the type that the serializer was given wins.
    public class ObscuredJsonConverter : JsonConverter {
        public override bool CanConvert(Type t) {
            return t == typeof(ObscuredFloat) || t == typeof(ObscuredInt) || t == typeof(ObscuredBool) || t == typeof(ObscuredVector2);
        }

        static JsonConverter Given(JsonSerializer s, Type t) {
            foreach (JsonConverter c in s.Converters)
                if (!(c is ObscuredJsonConverter) && c.CanConvert(t)) return c;
            return null;
        }

        public override void WriteJson(JsonWriter w, object value, JsonSerializer s) {
            JsonConverter c = Given(s, value.GetType());
            if (c != null) { c.WriteJson(w, value, s); return; }
            switch (value) {
                case ObscuredFloat f: w.WriteValue(f.GetDecrypted()); break;
                case ObscuredInt i: w.WriteValue(i.GetDecrypted()); break;
                case ObscuredBool b: w.WriteValue(b.GetDecrypted()); break;
                case ObscuredVector2 v:
                    w.WriteStartObject();
                    w.WritePropertyName("x"); w.WriteValue(v.x);
                    w.WritePropertyName("y"); w.WriteValue(v.y);
                    w.WriteEndObject();
                    break;
            }
        }

        public override object ReadJson(JsonReader r, Type t, object existing, JsonSerializer s) {
            JsonConverter c = Given(s, t);
            if (c != null) return c.ReadJson(r, t, existing, s);
            if (t == typeof(ObscuredVector2)) {
                JObject o = JObject.Load(r);
                return new ObscuredVector2((float)o["x"], (float)o["y"]);
            }
            object v = r.Value;
            if (t == typeof(ObscuredFloat)) return (ObscuredFloat)Convert.ToSingle(v, CultureInfo.InvariantCulture);
            if (t == typeof(ObscuredInt)) return (ObscuredInt)Convert.ToInt32(v, CultureInfo.InvariantCulture);
            return (ObscuredBool)Convert.ToBoolean(v, CultureInfo.InvariantCulture);
        }
    }

    [Serializable, JsonConverter(typeof(ObscuredJsonConverter))]
    public struct ObscuredFloat : IEquatable<ObscuredFloat>, IComparable<ObscuredFloat>, IFormattable {
        [SerializeField] private float value;

        public ObscuredFloat(float value) { this.value = value; }
        public float GetDecrypted() { return value; }
        /// <summary>
        /// The body is empty here, while in the Anti-Cheat Toolkit this call picks a new random key
        /// and re-encrypts the stored value; since this stub keeps the value plain, there is
        /// nothing to re-encrypt.
        /// </summary>
        public void RandomizeCryptoKey() { }

        public static implicit operator ObscuredFloat(float v) { return new ObscuredFloat(v); }
        public static implicit operator float(ObscuredFloat o) { return o.value; }
        public static ObscuredFloat operator ++(ObscuredFloat o) { return new ObscuredFloat(o.value + 1); }
        public static ObscuredFloat operator --(ObscuredFloat o) { return new ObscuredFloat(o.value - 1); }

        public bool Equals(ObscuredFloat other) { return value.Equals(other.value); }
        public override bool Equals(object obj) { return obj is ObscuredFloat o && Equals(o); }
        public override int GetHashCode() { return value.GetHashCode(); }
        public int CompareTo(ObscuredFloat other) { return value.CompareTo(other.value); }
        public override string ToString() { return value.ToString(); }
        public string ToString(string format) { return value.ToString(format); }
        public string ToString(string format, IFormatProvider provider) { return value.ToString(format, provider); }
    }

    [Serializable, JsonConverter(typeof(ObscuredJsonConverter))]
    public struct ObscuredInt : IEquatable<ObscuredInt>, IComparable<ObscuredInt>, IFormattable {
        [SerializeField] private int value;

        public ObscuredInt(int value) { this.value = value; }
        public int GetDecrypted() { return value; }
        /// <summary>
        /// Empty for the same reason as in ObscuredFloat: the toolkit re-encrypts with a fresh key,
        /// but this stub does nothing.
        /// </summary>
        public void RandomizeCryptoKey() { }

        public static implicit operator ObscuredInt(int v) { return new ObscuredInt(v); }
        public static implicit operator int(ObscuredInt o) { return o.value; }
        public static ObscuredInt operator ++(ObscuredInt o) { return new ObscuredInt(o.value + 1); }
        public static ObscuredInt operator --(ObscuredInt o) { return new ObscuredInt(o.value - 1); }

        public bool Equals(ObscuredInt other) { return value == other.value; }
        public override bool Equals(object obj) { return obj is ObscuredInt o && Equals(o); }
        public override int GetHashCode() { return value.GetHashCode(); }
        public int CompareTo(ObscuredInt other) { return value.CompareTo(other.value); }
        public override string ToString() { return value.ToString(); }
        public string ToString(string format) { return value.ToString(format); }
        public string ToString(string format, IFormatProvider provider) { return value.ToString(format, provider); }
    }

    [Serializable, JsonConverter(typeof(ObscuredJsonConverter))]
    public struct ObscuredBool : IEquatable<ObscuredBool> {
        [SerializeField] private bool value;

        public ObscuredBool(bool value) { this.value = value; }
        public bool GetDecrypted() { return value; }
        public void RandomizeCryptoKey() { }

        public static implicit operator ObscuredBool(bool v) { return new ObscuredBool(v); }
        public static implicit operator bool(ObscuredBool o) { return o.value; }

        public bool Equals(ObscuredBool other) { return value == other.value; }
        public override bool Equals(object obj) { return obj is ObscuredBool o && Equals(o); }
        public override int GetHashCode() { return value.GetHashCode(); }
        public override string ToString() { return value.ToString(); }
    }

    [Serializable, JsonConverter(typeof(ObscuredJsonConverter))]
    public struct ObscuredVector2 : IEquatable<ObscuredVector2> {
        [SerializeField] private Vector2 value;

        public ObscuredVector2(float x, float y) { value = new Vector2(x, y); }
        public ObscuredVector2(Vector2 value) { this.value = value; }
        public float x { get { return value.x; } set { this.value.x = value; } }
        public float y { get { return value.y; } set { this.value.y = value; } }
        public Vector2 GetDecrypted() { return value; }
        public void RandomizeCryptoKey() { }

        public static implicit operator ObscuredVector2(Vector2 v) { return new ObscuredVector2(v); }
        public static implicit operator Vector2(ObscuredVector2 o) { return o.value; }
        public static implicit operator Vector3(ObscuredVector2 o) { return o.value; }

        public bool Equals(ObscuredVector2 other) { return value.Equals(other.value); }
        public override bool Equals(object obj) { return obj is ObscuredVector2 o && Equals(o); }
        public override int GetHashCode() { return value.GetHashCode(); }
        public override string ToString() { return value.ToString(); }
    }
}
