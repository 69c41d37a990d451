/*
 * Makes a navigation node in the scene with typed links to other nodes. On Start it probes the
 * ground layer with short raycasts to record whether it sits on ground or beside a wall.
 * GetActiveConnections returns its links, skipping those whose target is missing or inactive. Each
 * link carries movement parameters and a type, and the editor gizmos use the type's colour to draw
 * arrows from the node to its targets.
 */
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class Waypoint : MonoBehaviour
{
    [System.Serializable]
    public class Connection
    {
        /// <summary>
        /// Each type gets its own gizmo colour in GetColor; an unlisted value falls back to gray.
        /// </summary>
        public enum Type { Run, Stop, JumpFromStop, Jump, TapJump, JumpUp, Jets, Careful, BunnyHop, Crouch }
        public Waypoint waypoint;
        public Type type;

        public bool mustCollidePrecisely;

        public Transform runUpPoint;

        public float requiredJumpVelocity;

        public float timeoutSecs = 2.5f;
        public float jumpTimeModifier = 1f;

        public float carefulVelocity = 8f;
        public bool canUseJets = true;
        public bool canCrouchRoll = true;

        public Color GetColor()
        {
            float alpha = 1f;
            switch (type)
            {
                case Type.Run:
                    return new Color(0.8f, 0.8f, 0.8f, alpha);
                case Type.Stop:
                    return new Color(0.3f, 0.3f, 0.3f, alpha);
                case Type.JumpFromStop:
                    return new Color(0.6f, 0.2f, 0f, alpha);
                case Type.Jump:
                    return new Color(1f, 0f, 0f, alpha);
                case Type.TapJump:
                    return new Color(1f, 0.5f, 0f, alpha);
                case Type.JumpUp:
                    return new Color(1f, 1f, 0f, alpha);
                case Type.Jets:
                    return new Color(0.5f, 1f, 0f, alpha);
                case Type.Careful:
                    return new Color(0.6f, 0.6f, 0.5f, alpha);
                case Type.BunnyHop:
                    return new Color(1f, 0.3f, 0.5f, alpha);
                case Type.Crouch:
                    return new Color(0.8f, 1f, 0.2f, alpha);
                default:
                    return Color.gray;
            }
        }
    }

    public Color color = Color.green;
    public float radius = 1f;
    public RuntimeProperties p = new RuntimeProperties();
    public List<Connection> connections = new List<Connection>();
    [System.NonSerialized]
    public int refIndex;
    public string iconName;
    public LayerMask groundLayer;

    [System.NonSerialized]
    public bool recursiveCheck;

    [System.Serializable]
    public class RuntimeProperties
    {
        public bool grounded;
        public bool onwall;

        /// <summary>
        /// Equal only when both flags match and the runtime types are identical, so a subclass
        /// instance never equals a base one.
        /// </summary>
        public override bool Equals(object obj)
        {

            // If parameter is null return false.
            if (obj == null) {
                return false;
            }

            // If parameter cannot be cast to RuntimeProperties return false.
            if (GetType() != obj.GetType()) {
                return false;
            }

            RuntimeProperties p = (RuntimeProperties)obj;
            return (grounded == p.grounded) && (onwall == p.onwall);
        }

        public override int GetHashCode()
        {
            // Matches Equals: equal flag pairs give equal hashes.
            return grounded.GetHashCode() + onwall.GetHashCode();
        }
    }

    void Start()
    {
        float safetyMargin = 1.05f;

        // With radius 1, ground is looked for up to 2.1 below the centre, and walls up to 1.05 to
        // each side.
        RaycastHit2D hit = Physics2D.Raycast(transform.position, Vector2.down, radius * safetyMargin * 2f, groundLayer);
        p.grounded = hit.collider != null;

        hit = Physics2D.Raycast(transform.position, Vector2.right, radius * safetyMargin, groundLayer);
        p.onwall = hit.collider != null;

        hit = Physics2D.Raycast(transform.position, Vector2.left, radius * safetyMargin, groundLayer);
        // A hit on either side counts as a wall, hence the OR.
        p.onwall |= hit.collider != null;

        if (p.grounded) {
            color = Color.magenta;
        }
    }

    public Vector2 GetGroundPos()
    {
        // Casts from 2 radii above the centre over 4 radii, so with radius 1 it scans from y + 2
        // down to y - 2; with no hit the node's own position is returned. The hits go into the
        // shared PhysUtils.colResults buffer.
        if (Physics2D.RaycastNonAlloc(transform.position + new Vector3(0f, 2f * radius, 0f), Vector2.down, PhysUtils.colResults, radius * 4f, groundLayer) > 0) {
            return PhysUtils.colResults[0].point;
        }

        return transform.position;
    }

    public List<Connection> GetActiveConnections()
    {
        // A new list each call, so the path expanders can shuffle and remove entries without
        // touching connections.
        List<Connection> cons = new List<Connection>();

        foreach (var con in connections) {
            // Unity's bool check skips null or destroyed targets; activeSelf ignores whether a
            // parent is inactive.
            if (con.waypoint && con.waypoint.gameObject.activeSelf) {
                cons.Add(con);
            }
        }

        return cons;
    }

    private void OnDrawGizmos()
    {
        if (!WaypointManager.drawGizmos) {
            return;
        }

        Gizmos.color = gameObject.activeSelf ? color : Color.gray;
        Gizmos.DrawSphere(transform.position, radius);

        if (iconName != "") {
            Gizmos.DrawIcon(new Vector3(transform.position.x, transform.position.y + radius * 1.5f, transform.position.z), iconName, true);
        }

        if (WaypointManager.drawAllConnections) {
            // With drawAllConnections on, every node draws its links as if selected.
            OnDrawGizmosSelected();
        }
    }

    void OnDrawGizmosSelected()
    {
        GUIStyle textStyle = new GUIStyle();
        textStyle.normal.textColor = Color.white;
        textStyle.alignment = TextAnchor.UpperCenter;

        Gizmos.color = Color.white;
        Gizmos.DrawWireSphere(transform.position, radius);

        for (int i = 0; i < connections.Count; i++) {
            if (connections[i] != null) {
                Waypoint.Connection con = connections[i];

                if (con.waypoint == null) {
                    continue;
                }

                Vector3 conPos = con.waypoint.gameObject.transform.position;
                Vector3 heading = (conPos - transform.position).normalized;
                // Pulls the line end back to the target sphere's surface so the arrowhead sits on
                // its rim.
                conPos -= heading * con.waypoint.radius;

                Gizmos.color = con.GetColor();
                Gizmos.DrawWireSphere(con.waypoint.transform.position, con.waypoint.radius);

                Gizmos.DrawLine(transform.position, conPos);

                Vector3 direction = heading;

                // The two arrowhead strokes are the heading rotated 150 degrees each way about z,
                // forming a V that points along the link.
                direction = Quaternion.Euler(0, 0, 150) * heading;
                Gizmos.DrawLine(conPos, conPos + direction * WaypointManager.arrowSize);
                direction = Quaternion.Euler(0, 0, -150) * heading;
                Gizmos.DrawLine(conPos, conPos + direction * WaypointManager.arrowSize);
            }
        }
    }
}
