/*
 * Reads the game's title and version from the executing assembly, and the executable's name from
 * the command line.
 */
using System;

public class SystemFunctions {
    static public string GetGameName() {
        // Needs an AssemblyTitle attribute on the assembly.
        return ((System.Reflection.AssemblyTitleAttribute)System.Attribute.GetCustomAttribute(System.Reflection.Assembly.GetExecutingAssembly(), typeof(System.Reflection.AssemblyTitleAttribute), false)).Title;
    }

    static public string GetFullVersion() {
        return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
    }

    static public string GetVersion() {
        string fullVersion = GetFullVersion();
        return fullVersion.Substring(0, fullVersion.LastIndexOf("."));
    }

    static public string GetExeFileName() {
        // Element 0 of the command line is the executable path.
        return System.Environment.GetCommandLineArgs()[0];
    }

    static public string GetExeNameWithoutPath() {
        return System.IO.Path.GetFileNameWithoutExtension(GetExeFileName());
    }
}
