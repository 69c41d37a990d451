// Stand-in for the SickDev command system (SickDev.CommandSystem): replacement. A command wraps a method; a typed
// line is split into a name and arguments (double quotes keep spaces), the arguments are converted to the
// method's parameter types and the command with that name and argument count runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SickDev.CommandSystem {
    public abstract class Command {
        readonly Delegate method;
        public string name;
        public readonly Type[] parameterTypes;

        protected Command(Delegate method) {
            this.method = method;
            name = method.Method.Name;
            parameterTypes = method.Method.GetParameters().Select(p => p.ParameterType).ToArray();
        }

        // Converts the typed arguments to the parameter types; false when the count or a value does not fit.
        public bool TryConvert(IList<string> args, out object[] values) {
            values = new object[args.Count];
            if (args.Count != parameterTypes.Length) return false;
            for (int i = 0; i < args.Count; i++) {
                if (!TryConvert(args[i], parameterTypes[i], out values[i])) return false;
            }
            return true;
        }

        static bool TryConvert(string text, Type type, out object value) {
            value = null;
            try {
                if (type == typeof(string)) value = text;
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else if (type == typeof(bool) && (text == "1" || text == "0")) value = text == "1";
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            } catch (Exception) {
                return false;
            }
        }

        public object Execute(object[] values) {
            return method.DynamicInvoke(values);
        }

        // Splits a line at spaces outside double quotes.
        public static List<string> Split(string line) {
            List<string> parts = new List<string>();
            StringBuilder part = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line ?? "") {
                if (c == '"') {
                    quoted = !quoted;
                    any = true;
                } else if (char.IsWhiteSpace(c) && !quoted) {
                    if (any) parts.Add(part.ToString());
                    part.Clear();
                    any = false;
                } else {
                    part.Append(c);
                    any = true;
                }
            }
            if (any) parts.Add(part.ToString());
            return parts;
        }
    }

    public class ActionCommand : Command {
        public ActionCommand(Action method) : base(method) { }
    }

    public class ActionCommand<T1> : Command {
        public ActionCommand(Action<T1> method) : base(method) { }
    }

    public class ActionCommand<T1, T2> : Command {
        public ActionCommand(Action<T1, T2> method) : base(method) { }
    }

    public class ActionCommand<T1, T2, T3> : Command {
        public ActionCommand(Action<T1, T2, T3> method) : base(method) { }
    }
}
