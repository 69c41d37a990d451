// Stand-in for the RuntimeInspector asset's RuntimeInspectorUtils: replacement of the helpers the game
// calls (title case, destroyed-object test, tint, the variables an inspector would show).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace RuntimeInspectorNamespace {
    public static class RuntimeInspectorUtils {
        // "maxHealth" / "max_health" -> "Max Health".
        public static string ToTitleCase(string str) {
            if (string.IsNullOrEmpty(str)) return str;
            var sb = new StringBuilder(str.Length + 8);
            bool newWord = true;
            for (int i = 0; i < str.Length; i++) {
                char c = str[i];
                if (c == '_' || c == ' ') {
                    newWord = true;
                    continue;
                }
                bool boundary = i > 0 && char.IsUpper(c) && (char.IsLower(str[i - 1]) || char.IsDigit(str[i - 1])
                    || (i + 1 < str.Length && char.IsLower(str[i + 1]) && char.IsUpper(str[i - 1])));
                if ((newWord || boundary) && sb.Length > 0) sb.Append(' ');
                sb.Append(newWord || boundary ? char.ToUpperInvariant(c) : c);
                newWord = false;
            }
            return sb.ToString();
        }

        // True for null and for a destroyed engine object.
        public static bool IsNull(object obj) {
            if (obj == null) return true;
            var o = obj as UnityEngine.Object;
            return !ReferenceEquals(o, null) && o == null;
        }

        // Moves a colour by amount towards black when it is light, towards white when it is dark.
        public static Color Tint(Color color, float amount) {
            float lum = 0.299f * color.r + 0.587f * color.g + 0.114f * color.b;
            float d = lum > 0.5f ? -amount : amount;
            return new Color(Mathf.Clamp01(color.r + d), Mathf.Clamp01(color.g + d), Mathf.Clamp01(color.b + d), color.a);
        }

        // Instance fields and properties of the type and its bases.
        public static IEnumerable<MemberInfo> GetAllVariables(Type type) {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (var f in type.GetFields(flags)) yield return f;
            foreach (var p in type.GetProperties(flags)) yield return p;
        }

        // What a serializing inspector shows: public or [SerializeField] fields not hidden nor
        // [NonSerialized]; public read/write properties only in debug mode.
        public static bool ShouldExposeInInspector(MemberInfo member, bool debugMode) {
            if (member.IsDefined(typeof(HideInInspector), true) || member.IsDefined(typeof(ObsoleteAttribute), true))
                return false;
            var field = member as FieldInfo;
            if (field != null) {
                if (field.IsInitOnly || field.IsLiteral || field.IsDefined(typeof(NonSerializedAttribute), false)) return false;
                return field.IsPublic || field.IsDefined(typeof(SerializeField), true) || debugMode;
            }
            var prop = member as PropertyInfo;
            if (prop != null && debugMode)
                return prop.CanRead && prop.CanWrite && prop.GetIndexParameters().Length == 0
                    && prop.GetGetMethod() != null && prop.GetSetMethod() != null;
            return false;
        }
    }
}
