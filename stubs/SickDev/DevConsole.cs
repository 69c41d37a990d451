// Stand-in for the SickDev developer console (SickDev.DevConsole): replacement without a window. It holds the
// registered commands and runs typed lines; it is never open since nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SickDev.CommandSystem;
using UnityEngine;

namespace SickDev.DevConsole {
    public class DevConsole {
        static DevConsole instance;
        public static DevConsole singleton { get { return instance ?? (instance = new DevConsole()); } }

        readonly List<Command> commands = new List<Command>();

        public bool isOpen { get { return false; } }

        // A command with the same name and parameter types replaces the one added before.
        public void AddCommand(Command command) {
            commands.RemoveAll(c => Same(c.name, command.name) && c.parameterTypes.SequenceEqual(command.parameterTypes));
            commands.Add(command);
        }

        // Runs the line if it names a command with that many fitting arguments. Returns the command line that ran
        // (name and arguments), or null when the line is not a command.
        public string ExecuteIfCommand(string line) {
            List<string> parts = Command.Split(line);
            if (parts.Count == 0) return null;
            List<string> args = parts.GetRange(1, parts.Count - 1);
            foreach (Command command in commands.ToArray()) {
                if (!Same(command.name, parts[0]) || !command.TryConvert(args, out object[] values)) continue;
                try {
                    command.Execute(values);
                } catch (TargetInvocationException e) {
                    Debug.LogException(e.InnerException ?? e);
                }
                return string.Join(" ", new[] { command.name }.Concat(args));
            }
            return null;
        }

        static bool Same(string a, string b) {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
