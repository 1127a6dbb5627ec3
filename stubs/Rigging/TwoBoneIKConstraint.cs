// Stand-in for Unity's Animation Rigging package (UnityEngine.Animations.Rigging): the two-bone IK
// constraint component and its data, of which the game sets the target position weight.
namespace UnityEngine.Animations.Rigging
{
    public partial struct TwoBoneIKConstraintData
    {
        public float targetPositionWeight { get; set; }
    }

    public partial class TwoBoneIKConstraint : MonoBehaviour
    {
        TwoBoneIKConstraintData m_Data;

        // A reference to the data, as in the package, so its fields can be set in place.
        public ref TwoBoneIKConstraintData data => ref m_Data;
    }
}
