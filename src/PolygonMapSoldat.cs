/*
 * Reads a .pms polygon map file into an in-memory pms object and turns its triangles into Unity
 * scene objects. Load reads the header and polygons strictly in file order through
 * ReadPascalString and ByteToType, which request a fixed number of bytes per field so later fields
 * stay aligned. While reading, it widens the offset bounds from raw vertex coordinates and then
 * negates y. CreateProtoShape2DFromPMS and GetBounds walk the same polygon list with polygonCount
 * as the bound, one building a collidable ProtoShape2D per triangle and the other an axis-aligned
 * box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Loader of Soldat polygon map
/// </summary>
public static class PolygonMapSoldat
{
    // Cross platform structs
    public struct tagPMS_COLOR
    {
        /// <summary>
        /// Field order matches the byte order on disk, blue first, because ByteToType copies the
        /// four bytes straight into this struct.
        /// </summary>
        public byte blue, green, red, alpha;
    }

    public class tagPMS_POLYGON
    {
        public POLYTYPE polyType;
        /// <summary>
        /// Each polygon is a triangle: three vertices followed in the file by three perpendicular
        /// vectors.
        /// </summary>
        public tagPMS_VERTEX[] vertex = new tagPMS_VERTEX[3];
        public tagPMS_VECTOR[] perpendicular = new tagPMS_VECTOR[3];
    }

    public class tagPMS_SECTOR
    {
        public ushort polyCount;
        public List<ushort> polys = new List<ushort>();
    }

    public class tagPMS_PROP
    {
        public bool active;
        public byte filler1;
        public ushort style;
        public int width;
        public int height;
        public float x;
        public float y;
        public float rotation;
        public float scaleX;
        public float scaleY;
        public byte alpha;
        public tagPMS_COLOR color;
        public DRAWBEHIND level;
        public byte[] filler2 = new byte[3];
        public byte[] filler3 = new byte[3];
    }

    public class tagDOSTIME
    {
        public ushort second;
        public ushort minute;
        public ushort hour;
    }

    public class tagDOSDATE
    {
        public ushort day;
        public ushort month;
    }

    public class tagPMS_TIMESTAMP
    {
        public tagDOSTIME time = new tagDOSTIME();
        public tagDOSDATE date = new tagDOSDATE();
    }

    public class tagPMS_SCENERY
    {
        public byte nameLen;
        public string name;
        public tagPMS_TIMESTAMP timestamp;
    }

    public class tagPMS_COLLIDER
    {
        public bool activ;
        public float x;
        public float y;
        public float radius;
        public byte[] filler = new byte[3];
    }

    public class tagPMS_SPAWNPOINT
    {
        public bool active;
        public int x;
        public int y;
        public SPAWNTEAM team;
        public byte[] filler = new byte[3];
    }

    public class tagPMS_WAYPOINT
    {
        public bool active;
        public int id;
        public int x;
        public int y;
        public bool left;
        public bool right;
        public bool up;
        public bool down;
        public bool jet;
        public byte path;
        public SPECIALACTIONS specialAction;
        public byte c2;
        public byte c3;
        public int numConnections;
        public byte[] filler1 = new byte[3];
        public byte[] filler2 = new byte[3];
        public int[] connections = new int[20];
    }

    /// <summary>
    /// Filled by casting a single byte in Load, so declaration order fixes each code: ptNORMAL is 0
    /// and ptLAVA is 9.
    /// </summary>
    public enum POLYTYPE
    {
        ptNORMAL,
        ptONLY_BULLETS_COLLIDE,
        ptONLY_PLAYERS_COLLIDE,
        ptNO_COLLIDE,
        ptICE,
        ptDEADLY,
        ptBLOODY_DEADLY,
        ptHURTS,
        ptREGENERATES,
        ptLAVA
    } // type

    public enum SPAWNTEAM
    {
        stGENERAL,
        stALPHA,
        stBRAVO,
        stCHARLIE,
        stDELTA,
        stALPHA_FLAG, //CTF
        stBRAVO_FLAG, //CTF
        stGRENADES,
        stMEDKITS,
        stCLUSTERS,
        stVEST,
        stFLAMER,
        stBERSERKER,
        stPREDATOR,
        stYELLOW_FLAG,
        stRAMBO_BOW,
        stSTAT_GUN
    } // TSpawnPointTeam

    public enum SPECIALACTIONS
    {
        saNONE,
        saSTOP_AND_CAMP,
        saWAIT_1_SECOND,
        saWAIT_5_SECONDS,
        saWAIT_10_SECONDS,
        saWAIT_15_SECONDS,
        saWAIT_20_SECONDS
    }

    public enum DRAWBEHIND
    {
        dbBEHIND_ALL,
        dbBEHIND_MAP,
        dbBEHIND_NONE
    }

    /// <summary>
    /// Cast directly from a header byte, as is STEPSTYPE; a byte past the last member gives an
    /// unnamed enum value rather than an error.
    /// </summary>
    public enum WEATHERTYPE
    {
        wtNONE,
        wtRAIN,
        wtSANDSTORM,
        wtSNOW
    }

    public enum STEPSTYPE
    {
        stHARD_GROUND,
        stSOFT_GROUND,
        stNONE
    }

    public class pms
    {
        // Header
        public int version;
        /// <summary>
        /// Name and texture come from fixed-width, length-prefixed fields; an out-of-range length
        /// gives an empty string.
        /// </summary>
        public string name;
        public string texture;

        // Bounds
        public float leftoffs;
        /// <summary>
        /// The four offsets are not read from the file: Load grows them from raw, un-negated vertex
        /// coordinates, with topoffs holding the smallest y and bottomoffs the largest.
        /// </summary>
        public float rightoffs;
        public float topoffs;
        public float bottomoffs;

        // Color settings
        public tagPMS_COLOR bgColorTop;
        public tagPMS_COLOR bgColorBottom;

        public int jetAmount;
        public byte grenades;
        public byte medikits;
        public WEATHERTYPE weather;
        public STEPSTYPE steps;
        public int randID;

        /// <summary>
        /// Read from the file and used as the loop bound by Load, CreateProtoShape2DFromPMS and
        /// GetBounds, so it must not exceed polygon.Count.
        /// </summary>
        public int polygonCount;
        public int sectorDivisions;
        public int numSectors;
        public int propCount;
        public int sceneryCount;
        public int colliderCount;
        public int spawnpointCount;
        public int waypointCount;

        // Shape data
        public List<tagPMS_POLYGON> polygon = new List<tagPMS_POLYGON>();
        public List<tagPMS_SECTOR> sector = new List<tagPMS_SECTOR>();
        public List<tagPMS_PROP> prop = new List<tagPMS_PROP>();
        public List<tagPMS_SCENERY> scenery = new List<tagPMS_SCENERY>();
        public List<tagPMS_COLLIDER> collider = new List<tagPMS_COLLIDER>();
        public List<tagPMS_SPAWNPOINT> spawnpoint = new List<tagPMS_SPAWNPOINT>();
        public List<tagPMS_WAYPOINT> waypoint = new List<tagPMS_WAYPOINT>();
    }

    public struct tagPMS_VECTOR
    {
        public float x;
        public float y;
        public float z;
    }

    /// <summary>
    /// This is the regular vertex type, which is the only type in Soldat maps used for now.
    /// </summary>
    public struct tagPMS_VERTEX
    {
        /// <summary>
        /// Read through Marshal.SizeOf, so this struct takes 28 bytes: four floats, four color
        /// bytes, then two texture-coordinate floats; field order and types must follow the file.
        /// </summary>
        public float x;
        public float y;
        public float z;
        // all the types are using the 'rhw' only to align the byte startpoints to the correct pace.
        // it is not reliable at all in terms of Gravitations and such things.
        public float rhw;
        public tagPMS_COLOR color;
        public float tu;
        public float tv;
    }

    // Methods


    /// <summary>
    /// Convert byte data to a struct
    /// </summary>
    public static T ByteToType<T>(BinaryReader reader)
    {
        // Requests as many bytes as Marshal.SizeOf reports for T and reinterprets them in place,
        // so T's sequential layout must match the file exactly.
        byte[] bytes = reader.ReadBytes(Marshal.SizeOf(typeof(T)));

        // Pinning keeps the array still while its address goes to PtrToStructure; the handle is
        // freed right after the copy.
        GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        T theStructure = (T)Marshal.PtrToStructure(
            handle.AddrOfPinnedObject(), typeof(T));
        handle.Free();

        return theStructure;
    }

    public static string ReadPascalString(BinaryReader reader, int maxLength)
    {
        // The layout is one length byte followed by maxLength bytes that are consumed whatever the
        // length, keeping the reader aligned; the map name thus takes 1 + 38 = 39 bytes.
        byte length = reader.ReadByte();

        // Lengths of 128 or more, or above the field width, produce an empty string.
        if (length >= 128 || length > maxLength)
        {
            reader.ReadBytes(maxLength);
            return "";
        }
        else
        {
            byte[] str = reader.ReadBytes(maxLength);
            // The whole field is decoded and then cut to the stated length, dropping the padding
            // after the text.
            return System.Text.Encoding.UTF8.GetString(str).Substring(0, length);
        }
    }

    /// <summary>
    /// Load PMS file
    /// </summary>
    public static pms Load(string filename)
    {
        // FileShare.ReadWrite lets the map be opened while another process holds it open for
        // writing.
        using (BinaryReader reader = new BinaryReader(File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
        {
            pms p = new pms();
            // By the time polygonCount is read, the reader has consumed 92 bytes: 4 + 39 + 25 + 8
            // + 4 + 4 + 4 + 4.
            p.version = reader.ReadInt32();
            p.name = ReadPascalString(reader, 38);
            p.texture = ReadPascalString(reader, 24);

            p.bgColorTop = ByteToType<tagPMS_COLOR>(reader);
            p.bgColorBottom = ByteToType<tagPMS_COLOR>(reader);
            p.jetAmount = reader.ReadInt32();
            p.grenades = reader.ReadByte();
            p.medikits = reader.ReadByte();
            p.weather = (WEATHERTYPE)reader.ReadByte();
            p.steps = (STEPSTYPE)reader.ReadByte();

            p.randID = reader.ReadInt32();
            p.polygonCount = reader.ReadInt32();
            // Read polygons
            for (int i = 0; i < p.polygonCount; i++)
            {
                // Each polygon record is 121 bytes: three 28-byte vertices, three 12-byte vectors
                // and one type byte.
                tagPMS_POLYGON poly = new tagPMS_POLYGON();
                poly.vertex[0] = ByteToType<tagPMS_VERTEX>(reader);
                poly.vertex[1] = ByteToType<tagPMS_VERTEX>(reader);
                poly.vertex[2] = ByteToType<tagPMS_VERTEX>(reader);
                // Offsets are widened before the y flip, so they stay in file coordinates:
                // vertices with y 40 and -10 give bottomoffs 40 and topoffs -10. Then y is negated
                // so it points up in Unity.
                for (int j = 0; j < 3; j++)
                {
                    if (poly.vertex[j].x > p.rightoffs)
                        p.rightoffs = poly.vertex[j].x;
                    if (poly.vertex[j].x < p.leftoffs)
                        p.leftoffs = poly.vertex[j].x;
                    if (poly.vertex[j].y > p.bottomoffs)
                        p.bottomoffs = poly.vertex[j].y;
                    if (poly.vertex[j].y < p.topoffs)
                        p.topoffs = poly.vertex[j].y;
                    // Convert y coordinate
                    poly.vertex[j].y = -poly.vertex[j].y;
                }
                poly.perpendicular[0] = ByteToType<tagPMS_VECTOR>(reader);
                poly.perpendicular[1] = ByteToType<tagPMS_VECTOR>(reader);
                poly.perpendicular[2] = ByteToType<tagPMS_VECTOR>(reader);
                // The type byte follows the three vectors and is cast straight to POLYTYPE.
                poly.polyType = (POLYTYPE)reader.ReadByte(); // type: POLYTYPE;

                p.polygon.Add(poly);
            }
            // End read shapes
            return p;
        }
    }

    /// <summary>
    /// Create ProtoShapes from a PMS import
    /// </summary>
    public static void CreateProtoShape2DFromPMS(Transform parent, pms p, Material material, Vector2 offset, Vector2 scale)
    {
        // Read polygons
        for (int i = 0; i < p.polygonCount; i++)
        {
            // Indexes polygon up to polygonCount, which matches the list Load builds.
            tagPMS_POLYGON poly = p.polygon[i];
            // Create shape from the PMS polygon
            GameObject shapeObject = new GameObject("PMS" + i);
            // Each triangle becomes its own static child on the Platform layer with the Platform
            // tag. Its local transform is reset so the points below are relative to parent.
            shapeObject.isStatic = true;
            shapeObject.transform.parent = parent;
            shapeObject.transform.localPosition = Vector3.zero;
            shapeObject.transform.localRotation = Quaternion.identity;
            shapeObject.transform.localScale = Vector3.one;
            shapeObject.layer = (int)Layer.Platform; // World
            shapeObject.tag = "Platform";

            // Shape, collider, mesh collider
            ProtoShape2D p2d = shapeObject.AddComponent<ProtoShape2D>();
            // A static Rigidbody2D and a PolygonCollider2D give 2D collision, and a convex
            // MeshCollider on a child named Mesh gives a 3D collider alongside.
            Rigidbody2D body = shapeObject.AddComponent<Rigidbody2D>();
            body.bodyType = RigidbodyType2D.Static;
            PolygonCollider2D collider = shapeObject.AddComponent<PolygonCollider2D>();
            GameObject meshObject = new GameObject("Mesh") { transform = { parent = shapeObject.transform } };
            MeshCollider meshCollider = meshObject.AddComponent<MeshCollider>();
            meshCollider.convex = true;

            p2d.type = PS2DType.Polygon;
            p2d.colliderType = PS2DColliderType.Custom;
            p2d.cMeshOffset = 0f;
            p2d.cMeshDepth = 10f;

            p2d.color1 = Color.white;
            // The tint marks the collision type: bullets-only triangles are magenta, players-only
            // red and no-collide white, each at alpha 0.25; every other type is opaque white, and
            // color2 copies color1.
            switch (poly.polyType)
            {
                case POLYTYPE.ptONLY_BULLETS_COLLIDE: p2d.color1 = new Color(1f, 0f, 1f, 0.25f); break;
                case POLYTYPE.ptONLY_PLAYERS_COLLIDE: p2d.color1 = new Color(1f, 0f, 0f, 0.25f); break;
                case POLYTYPE.ptNO_COLLIDE: p2d.color1 = new Color(1f, 1f, 1f, 0.25f); break;
                default: p2d.color1 = Color.white; break;
            }
            p2d.color2 = p2d.color1;
            // Each point is vertex times scale plus offset, with y already negated by Load; vertex
            // (200, -50) with scale (0.01, 0.01) and offset (1, 2) becomes (3, 1.5).
            p2d.points.Add(new PS2DPoint(new Vector2(poly.vertex[0].x * scale.x + offset.x, poly.vertex[0].y * scale.y + offset.y), ""));
            p2d.points.Add(new PS2DPoint(new Vector2(poly.vertex[1].x * scale.x + offset.x, poly.vertex[1].y * scale.y + offset.y), ""));
            p2d.points.Add(new PS2DPoint(new Vector2(poly.vertex[2].x * scale.x + offset.x, poly.vertex[2].y * scale.y + offset.y), ""));

            // The mesh is built from the three points first; the fill then switches to Custom with
            // the given material, and material settings are refreshed both before and after.
            p2d.UpdateMesh();
            p2d.UpdateMaterialSettings();
            p2d.fillType = PS2DFillType.Custom;
            p2d.SetCustomMaterial(material);
            p2d.UpdateMaterialSettings();
        }
        // End read shapes

    }

    /// <summary>
    /// Works on the stored, already y-negated vertices, so unlike Load's offsets its y range is in
    /// Unity orientation. min and max start at opposite infinities, so the first vertex replaces
    /// both.
    /// </summary>
    public static Bounds GetBounds(PolygonMapSoldat.pms p)
    {
        Vector2 max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
        Vector2 min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);

        // Read polygons
        for (int i = 0; i < p.polygonCount; i++)
        {
            tagPMS_POLYGON poly = p.polygon[i];
            for (int j = 0; j < 3; j++)
            {
                if (poly.vertex[j].x > max.x)
                    max.x = poly.vertex[j].x;
                if (poly.vertex[j].y > max.y)
                    max.y = poly.vertex[j].y;
                if (poly.vertex[j].x < min.x)
                    min.x = poly.vertex[j].x;
                if (poly.vertex[j].y < min.y)
                    min.y = poly.vertex[j].y;
            }
        }
        Bounds b = new Bounds();
        b.SetMinMax(min.AsVector3(), max.AsVector3());
        return b;
    }
}
