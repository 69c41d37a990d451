// Stand-in for the Unity engine's renderers, materials and meshes (Renderer, SpriteRenderer, MeshRenderer,
// SkinnedMeshRenderer, LineRenderer, TrailRenderer, MeshFilter, Mesh, Material, MaterialPropertyBlock, Shader,
// RenderTexture): stand-in, holds what the game sets and draws nothing.
using System.Collections.Generic;

namespace UnityEngine {
    public class Renderer : Component {
        public bool enabled = true;
        // Held as an array that is replaced, never written in place (clones may share it).
        Material[] mats = new Material[0];
        bool instanced;
        MaterialPropertyBlock block = new MaterialPropertyBlock();

        /// <summary>
        /// Here this is only enabled and active in the hierarchy, while Unity's isVisible is true
        /// only when the renderer is visible in some camera.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;

        // World-space box around what this renderer shows: its local bounds through the transform.
        public Bounds bounds {
            get {
                Bounds local = LocalBounds();
                Vector3 min = local.min, max = local.max;
                Bounds world = new Bounds(transform.TransformPoint(min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
                return world;
            }
        }

        internal virtual Bounds LocalBounds() {
            MeshFilter f = GetComponent<MeshFilter>();
            return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }

        public Material[] sharedMaterials {
            get => (Material[])mats.Clone();
            set => mats = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public Material sharedMaterial {
            get => mats.Length > 0 ? mats[0] : null;
            set { Material[] m = mats.Length > 0 ? (Material[])mats.Clone() : new Material[1]; m[0] = value; mats = m; }
        }

        // As in the engine: reading material(s) gives this renderer its own copies of the shared materials.
        void Instance() {
            if (instanced) return;
            instanced = true;
            Material[] m = new Material[mats.Length];
            for (int i = 0; i < m.Length; i++) m[i] = mats[i] != null ? new Material(mats[i]) : null;
            mats = m;
        }

        public Material[] materials {
            get { Instance(); return sharedMaterials; }
            set { sharedMaterials = value; instanced = true; }
        }

        public Material material {
            get {
                Instance();
                if (mats.Length == 0 || mats[0] == null) sharedMaterial = new Material((Shader)null);
                return mats[0];
            }
            set { sharedMaterial = value; instanced = true; }
        }

        /// <summary>
        /// A null block throws here when its values are copied, while Unity treats null as clearing
        /// the renderer's block.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) { block = new MaterialPropertyBlock(); block.CopyFrom(properties); }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.Clear(); dest.CopyFrom(block); }
    }

    public class SpriteRenderer : Renderer {
        public Sprite sprite;
        public Color color = Color.white;
        public bool flipX;
        internal override Bounds LocalBounds() => sprite != null ? sprite.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public class MeshRenderer : Renderer {}

    public class SkinnedMeshRenderer : Renderer {
        public Mesh sharedMesh;
        internal override Bounds LocalBounds() => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        /// <summary>
        /// Copies the shared mesh's vertices and triangles as they are, while Unity bakes the
        /// current skinned pose into the mesh.
        /// </summary>
        public void BakeMesh(Mesh mesh) {
            mesh.Clear();
            if (sharedMesh == null) return;
            mesh.vertices = sharedMesh.vertices;
            mesh.triangles = sharedMesh.triangles;
        }
    }

    public class LineRenderer : Renderer {
        List<Vector3> points = new List<Vector3>();
        public float widthMultiplier = 1f;
        public Color startColor = Color.white, endColor = Color.white;

        public int positionCount {
            get => points.Count;
            set { points = new List<Vector3>(points); while (points.Count < value) points.Add(Vector3.zero); if (points.Count > value) points.RemoveRange(value, points.Count - value); }
        }
        public void SetPosition(int index, Vector3 position) { points = new List<Vector3>(points); points[index] = position; }
        public void SetPositions(Vector3[] positions) { points = new List<Vector3>(points); for (int i = 0; i < positions.Length && i < points.Count; i++) points[i] = positions[i]; }
    }

    public class TrailRenderer : Renderer {
        List<Vector3> points = new List<Vector3>();
        public float time = 5f;
        public bool emitting = true;
        public float widthMultiplier = 1f;
        public Color startColor = Color.white;
        public Gradient colorGradient = new Gradient();

        public int positionCount => points.Count;
        public void Clear() { points = new List<Vector3>(); }
        public void AddPosition(Vector3 position) { points = new List<Vector3>(points) { position }; }
    }

    public class MeshFilter : Component {
        public Mesh sharedMesh;
        bool instanced;

        // As in the engine: reading mesh gives this filter its own copy of the shared mesh.
        public Mesh mesh {
            get {
                if (!instanced) { instanced = true; sharedMesh = sharedMesh != null ? sharedMesh.Copy() : new Mesh(); }
                return sharedMesh;
            }
            set { sharedMesh = value; instanced = true; }
        }
    }

    public class Mesh : Object {
        Vector3[] verts = new Vector3[0];
        int[] tris = new int[0];

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public int[] triangles { get => (int[])tris.Clone(); set => tris = value == null ? new int[0] : (int[])value.Clone(); }
        public Bounds bounds {
            get {
                if (verts.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
                Bounds b = new Bounds(verts[0], Vector3.zero);
                foreach (Vector3 v in verts) b.Encapsulate(v);
                return b;
            }
        }
        /// <summary>
        /// The submesh index is ignored and the whole triangle list comes back, while Unity returns
        /// only that submesh's indices.
        /// </summary>
        public int[] GetIndices(int submesh) => triangles;
        public void RecalculateBounds() {} // bounds are always computed from the vertices
        public void Clear() { verts = new Vector3[0]; tris = new int[0]; }
        internal Mesh Copy() => new Mesh { name = name, verts = verts, tris = tris };
    }

    public class Shader : Object {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        /// <summary>
        /// Any name gives a shader here, one cached object per name, while Unity returns null for a
        /// shader it cannot find.
        /// </summary>
        public static Shader Find(string name) {
            if (!found.TryGetValue(name, out Shader s)) found[name] = s = new Shader { name = name };
            return s;
        }
    }

    // Named shader properties held in a dictionary.
    public class MaterialPropertyBlock {
        internal Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetFloat(string name, float value) { values[name] = value; }
        public void SetColor(string name, Color value) { values[name] = value; }
        public void SetTexture(string name, Texture value) { values[name] = value; }
        public void Clear() { values.Clear(); }
        internal void CopyFrom(MaterialPropertyBlock other) { foreach (var kv in other.values) values[kv.Key] = kv.Value; }
    }

    public class Material : Object {
        public Shader shader;
        Dictionary<string, object> values = new Dictionary<string, object>();
        HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) {
            name = source.name;
            shader = source.shader;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public void SetColor(string name, Color value) { values[name] = value; }
        public Color GetColor(string name) => values.TryGetValue(name, out object v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) { values[name] = value; }
        public void SetTexture(string name, Texture value) { values[name] = value; }
        public Texture GetTexture(string name) => values.TryGetValue(name, out object v) ? v as Texture : null;
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
    }

    public class RenderTexture : Texture {
        int w, h;
        public int depth;
        public int antiAliasing = 1;
        public static RenderTexture active;

        public RenderTexture(int width, int height, int depth) { w = width; h = height; this.depth = depth; }
        public override int width { get => w; set => w = value; }
        public override int height { get => h; set => h = value; }
        /// <summary>
        /// Allocates nothing and always returns true, and Release frees nothing, while Unity's
        /// Create makes the texture on the GPU and returns false if that fails.
        /// </summary>
        public bool Create() => true;
        public void Release() {}
    }
}
