using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;

/// <summary>
/// Integrity checks of a client, compared by the server in NewConnection: the MD5 of the game's own
/// files in the program folder, and the assemblies loaded beside the runtime's own.
/// </summary>
public static class Security {
    public enum OS : byte {
        Windows,
        Linux,
        Mac,
        Count
    }

    public class MD5Tuple {
        public OS system;
        public string file;
        public long MD5;    // the first eight bytes of the file's MD5
    }

    public static OS GetSystem() {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
            return OS.Windows;
        }
        return RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? OS.Mac : OS.Linux;
    }

    public static string GetSystemName() {
        return GetSystemName(GetSystem());
    }

    public static string GetSystemName(OS system) {
        return system.ToString();
    }

    /// <summary>The game's assemblies in the program folder, by name, with their MD5.</summary>
    public static List<MD5Tuple> GetProjectFilesMD5List(OS system) {
        var list = new List<MD5Tuple>();
        using (var md5 = System.Security.Cryptography.MD5.Create()) {
            foreach (string path in Directory.GetFiles(Application.dataPath, "*.dll").OrderBy(p => p, StringComparer.Ordinal)) {
                list.Add(new MD5Tuple {
                    system = system,
                    file = Path.GetFileName(path),
                    MD5 = BitConverter.ToInt64(md5.ComputeHash(File.ReadAllBytes(path)), 0)
                });
            }
        }
        return list;
    }

    public static bool HasMD5ListSameElements(List<MD5Tuple> a, List<MD5Tuple> b) {
        if (a == null || b == null || a.Count != b.Count) {
            return false;
        }
        var set = new HashSet<string>(a.Select(t => t.file + ":" + t.MD5));
        return b.All(t => set.Contains(t.file + ":" + t.MD5));
    }

    /// <summary>Loaded assemblies that are not the runtime's own: the game's and any injected one.</summary>
    public static List<string> GetAssembliesList() {
        string runtime = RuntimeEnvironment.GetRuntimeDirectory();
        return AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.Location) && !a.Location.StartsWith(runtime))
            .Select(a => a.GetName().Name)
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();
    }

    public static bool IsStringListSame(List<string> a, List<string> b) {
        return a != null && b != null && a.OrderBy(s => s, StringComparer.Ordinal).SequenceEqual(b.OrderBy(s => s, StringComparer.Ordinal));
    }

    static string GetChecksumsFile(OS system) {
        return Helper.GetFilenameInDataPath("files_" + GetSystemName(system) + ".md5");
    }

    /// <summary>Keeps the downloaded master list of a system for AppendEncryptedMD5sFromFile.</summary>
    public static void WriteChecksumsFileFromData(OS system, byte[] data) {
        if (data != null) {
            File.WriteAllBytes(GetChecksumsFile(system), data);
        }
    }

    /// <summary>
    /// The master lists are encrypted with a key that this copy of the game does not hold, so a list
    /// stays empty, as when its download fails, and clients checked against it are refused.
    /// </summary>
    public static void AppendEncryptedMD5sFromFile(List<MD5Tuple> list, OS system, string key) {
        if (File.Exists(GetChecksumsFile(system))) {
            Debug.LogWarning("Security: the " + GetSystemName(system) + " checksums can't be read");
        }
    }
}
