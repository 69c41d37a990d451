/*
 * Touches each generic list, type and dictionary through Json.NET's AotHelper when the component
 * wakes. Ahead-of-time compiled builds then keep the generic code that serializing these types
 * needs.
 */
using Newtonsoft.Json.Utilities;
using static Serialization;
using UnityEngine;

public class AotTypeEnforcer : MonoBehaviour
{
    public void Awake()
    {
        AotHelper.EnsureList<int>();
        AotHelper.EnsureList<string>();
        AotHelper.EnsureList<VoxelMap3D.Path>();
        AotHelper.EnsureList<GameObject>();
        AotHelper.EnsureList<GeneratePrefabs.Generate>();
        AotHelper.EnsureList<TerrainGenerator.Layers>();
        AotHelper.EnsureList<GamesCycle.Game>();
        AotHelper.EnsureList<FilePrefs.StringItem>();
        AotHelper.EnsureList<FilePrefs.IntItem>();
        AotHelper.EnsureList<FilePrefs.FloatItem>();
        AotHelper.EnsureList<FilePrefs.BoolItem>();

        AotHelper.EnsureType<GamesCycle.Game>();
        // DictObject is reached through the static import of Serialization.
        AotHelper.EnsureType<DictObject>();
        AotHelper.EnsureList<DictObject>();
        AotHelper.EnsureDictionary<string, DictObject>();
    }
}
