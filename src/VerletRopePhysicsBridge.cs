/*
 * Links two rigidbodies with a DistanceJoint2D anchored at their origins, and switches both bodies
 * to simulated. maxDistanceOnly lets the bodies come closer but not separate beyond the joint
 * distance, like slack rope.
 */
using UnityEngine;

public class VerletRopePhysicsBridge : MonoBehaviour {
    VerletRope rope;
    DistanceJoint2D joint;
		
    void Start() {
        rope = GetComponent<VerletRope>();
    }

    public void CreateJoint(Rigidbody2D b1, Rigidbody2D b2) {
        if (!b1 || !b2) {
            Debug.LogWarning("VerletRopePhysicsBridge: Couldn't create joint");
            return;
        }
        joint = b1.gameObject.AddComponent<DistanceJoint2D>();
        joint.connectedBody = b2;
        joint.maxDistanceOnly = true;
        joint.enableCollision = true;
        joint.autoConfigureConnectedAnchor = false;
        joint.anchor = joint.connectedAnchor = Vector2.zero;
        b1.simulated = b2.simulated = true;
    }
}
