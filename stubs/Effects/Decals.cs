// Stand-in for kTools.Decals (DecalSystem, Decal, ScriptableDecal): stand-in, decals are pooled objects
// with a Projector that hold their placement; nothing is projected.
using System.Collections.Generic;
using UnityEngine;

namespace kTools.Decals {
    public class ScriptableDecal : ScriptableObject { }

    public class Decal : MonoBehaviour {
        public Vector3 direction;
        public Vector3 scale = Vector3.one;

        public void SetTransform(Vector3 position, Vector3 direction, Vector3 scale) {
            transform.position = position;
            this.direction = direction;
            this.scale = scale;
        }
    }

    public static class DecalSystem {
        public static int MaxDecals = 64;
        static readonly List<Decal> decals = new List<Decal>();
        static int next;

        // A decal placed at position facing direction; the oldest is reused once MaxDecals exist.
        public static Decal GetDecal(Vector3 position, Vector3 direction, Vector3 scale, ScriptableDecal decalData) {
            decals.RemoveAll(d => !d);
            Decal decal;
            if (decals.Count < MaxDecals) {
                var go = new GameObject("Decal");
                go.AddComponent<Projector>();
                decal = go.AddComponent<Decal>();
                decals.Add(decal);
            } else {
                decal = decals[next++ % decals.Count];
            }
            decal.SetTransform(position, direction, scale);
            return decal;
        }
    }
}
