// Stand-in for the RuntimeGizmos asset's TransformGizmo: stand-in, a component that holds whether a
// transform is being dragged (never, as nothing is drawn to grab).
using UnityEngine;

namespace RuntimeGizmos {
    public class TransformGizmo : MonoBehaviour {
        public bool isTransforming;
    }
}
