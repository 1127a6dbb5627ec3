/*
 * Drives an avatar from remote tracking data. The Apply methods store head and hand poses and 40
 * hand-muscle values, and LateUpdate applies them every frame once Init has run. LateUpdate reads
 * the animated human pose, aligns its body with this transform, overwrites the hand muscles and
 * writes the pose back. It then moves the root under the head, turns it toward the head's yaw,
 * places the head and hand targets, and sets foot IK by raycasting down to the Ground layer.
 */
using UnityEngine;
using UnityEngine.Animations.Rigging;

public class RemoteIKTargetFollowForLua : MonoBehaviour
{
    public RemoteVRMapForLua head;

    public RemoteVRMapForLua leftHand;

    public RemoteVRMapForLua rightHand;

    public Animator animator;

    public TwoBoneIKConstraint leftLegIK;

    public TwoBoneIKConstraint rightLegIK;

    public Transform leftLegIKTarget;

    public Transform rightLegIKTarget;

    public LayerMask terrainLayer;

    private Transform leftUpperLegTransform;

    private Transform rightUpperLegTransform;

    private float initialLeftUpperLegHeight;

    private float initialRightUpperLegHeight;

    private Transform leftFootTransform;

    private Transform rightFootTransform;

    [Range(0f, 1f)]
    public float turnSmoothness = 0.1f;

    public Vector3 headPos = Vector3.zero;

    public Vector3 headRot = Vector3.zero;

    public Vector3 headBodyPositionOffset = Vector3.zero;

    public Vector3 leftHandPos = Vector3.zero;

    public Vector3 rightHandPos = Vector3.zero;

    public Vector3 leftHandRot = Vector3.zero;

    public Vector3 rightHandRot = Vector3.zero;

    /// <summary>
    /// Multiplied on the right of the received rotation, so the offset turns about the hand's own
    /// axes.
    /// </summary>
    public Vector3 leftHandRotationOffset = new Vector3(0f, 0f, -180f);

    public Vector3 rightHandRotationOffset = new Vector3(0f, -180f, 0f);

    public float maxIKWeight = 0.9f;

    /// <summary>
    /// Lengthens each leg ray, and lifts the foot target above the ground hit.
    /// </summary>
    public float footGroundOffset = 0.2f;

    // 从客户端接收的手部肌肉数据
    public float[] receivedHandMuscles = new float[40]; // 因为是左右手各20个索引，所以40个索引

    // 骨骼数据
    private HumanPoseHandler poseHandler;

    private HumanPose humanPose;

    // 是否初始化
    private bool hasInitialized = false;

    public void Init()
    {
        leftUpperLegTransform = animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
        rightUpperLegTransform = animator.GetBoneTransform(HumanBodyBones.RightUpperLeg);
        leftFootTransform = animator.GetBoneTransform(HumanBodyBones.LeftFoot);
        rightFootTransform = animator.GetBoneTransform(HumanBodyBones.RightFoot);

        // The vertical hip-to-foot distance at Init plus the offset, for example 0.8 + 0.2 = 1.0.
        // It is used both as the ray length and as the reference for the IK weight.
        initialLeftUpperLegHeight = Mathf.Abs(leftUpperLegTransform.position.y - leftFootTransform.position.y) + footGroundOffset;
        initialRightUpperLegHeight = Mathf.Abs(rightUpperLegTransform.position.y - rightFootTransform.position.y) + footGroundOffset;

        terrainLayer = 1 << LayerMask.NameToLayer("Ground");

        poseHandler = new HumanPoseHandler(animator.avatar, animator.transform);
        humanPose = new HumanPose();

        hasInitialized = true;
    }

    // 应用传来的头部位置和旋转
    public void ApplyHeadTargetTransform(Vector3 headPos, Vector3 headRot)
    {
        this.headPos = headPos;
        this.headRot = headRot;
    }

    // 应用传来的手部位置和旋转
    public void ApplyHandsTargetTransform(Vector3 leftHandPos, Vector3 leftHandRot, Vector3 rightHandPos, Vector3 rightHandRot)
    {
        this.leftHandPos = leftHandPos;
        this.leftHandRot = leftHandRot;

        this.rightHandPos = rightHandPos;
        this.rightHandRot = rightHandRot;
    }

    // 应用手部肌肉数据（在服务端各处任意接收到数据时都将修改）
    public void ApplyHandMuscles(float[] handMuscles)
    {
        // A call before Init, or an array of any other length, is ignored and the previous values
        // are kept.
        if (poseHandler == null || handMuscles == null || handMuscles.Length != 40)
        {
            return;
        }

        System.Array.Copy(handMuscles, receivedHandMuscles, 40);
    }

    private void UpdateHead(Vector3 position, Vector3 rotation)
    {
        if (!animator)
            return;

        // 绑定坐标不一樣，脖子部分向前走，需要补一个偏移
        transform.position = position + headBodyPositionOffset;

        // Only yaw follows the head, while pitch and roll keep their current values. Each frame
        // covers roughly turnSmoothness of the remaining turn, so 0.1 means about a tenth.
        transform.rotation = Quaternion.Lerp(transform.rotation, Quaternion.Euler(transform.eulerAngles.x, rotation.y, transform.eulerAngles.z), turnSmoothness);
        head.SetPositionAndRotation(position, Quaternion.Euler(rotation));

        UpdateLegIK();
    }

    private void UpdateLeftHand(Vector3 position, Vector3 rotation)
    {
        leftHand.SetPositionAndRotation(position, Quaternion.Euler(rotation) * Quaternion.Euler(leftHandRotationOffset));
    }

    private void UpdateRightHand(Vector3 position, Vector3 rotation)
    {
        rightHand.SetPositionAndRotation(position, Quaternion.Euler(rotation) * Quaternion.Euler(rightHandRotationOffset));
    }

    private void UpdateLegIK()
    {
        float leftUpperLegHeight, rightUpperLegHeight;

        RaycastHit leftHit;
        // Cast straight down from the hip, no farther than the reference length, and hits only
        // Ground colliders.
        bool leftGrounded = Physics.Raycast(leftUpperLegTransform.position, Vector3.down, out leftHit, initialLeftUpperLegHeight, terrainLayer.value);

        RaycastHit rightHit;
        bool rightGrounded = Physics.Raycast(rightUpperLegTransform.position, Vector3.down, out rightHit, initialRightUpperLegHeight, terrainLayer.value);

        leftUpperLegHeight = leftGrounded ? leftHit.distance : initialLeftUpperLegHeight;
        rightUpperLegHeight = rightGrounded ? rightHit.distance : initialRightUpperLegHeight;

        // The weight grows as the ground gets closer than the reference. With a reference of 1.0
        // and a hit at 0.7, (1.0-0.7)/1.0 = 0.3, doubled to 0.6. No hit gives 0. The clamp comes
        // before the doubling, so the value can reach 2 before the cap.
        float leftIKWeight = Mathf.Clamp01((initialLeftUpperLegHeight - leftUpperLegHeight) / initialLeftUpperLegHeight) * 2f;
        float rightIKWeight = Mathf.Clamp01((initialRightUpperLegHeight - rightUpperLegHeight) / initialRightUpperLegHeight) * 2f;

        // 应用最大权重限制
        leftIKWeight = Mathf.Min(leftIKWeight, maxIKWeight);
        rightIKWeight = Mathf.Min(rightIKWeight, maxIKWeight);

        // 根据脚的位置调整 IK 目标一起一伏变化
        leftLegIKTarget.position = new Vector3(leftFootTransform.position.x, leftGrounded ? leftHit.point.y + footGroundOffset : 0, leftFootTransform.position.z); // 调整Y轴位置为地面高度加偏移量
        // Without a hit the target's height is 0, which has no effect because that leg's weight is
        // then 0.
        rightLegIKTarget.position = new Vector3(rightFootTransform.position.x, rightGrounded ? rightHit.point.y + footGroundOffset : 0, rightFootTransform.position.z);

        // 应用自然变化的权重，底部附近最明显，顶部附近最不明显
        leftLegIK.data.targetPositionWeight = leftIKWeight;
        rightLegIK.data.targetPositionWeight = rightIKWeight;
    }

    private void LateUpdate()
    {
        if (!hasInitialized || poseHandler == null)
        {
            return;
        }

        // Fetching first keeps every muscle outside the hand range as animated.
        poseHandler.GetHumanPose(ref humanPose);

        // 更新本地人形姿态的身体位置和旋转，使其与其父变换相对应
        // 调整输入坐标，使它们相对于人体姿势处理程序的变换位置，确保位置计算与触发它的角色对齐
        // HumanPose body position and rotation are expressed relative to the animator's transform.
        humanPose.bodyPosition = animator.transform.InverseTransformPoint(transform.position);
        humanPose.bodyRotation = Quaternion.Inverse(animator.transform.rotation) * transform.rotation;

        // 动画师一旦更新了骨骼姿态，我们就必须覆盖它
        for (int i = 0; i < 40; i++)
        {
            // handMuscles 的值： -100 0 100
            // humanPose.muscles 的值： -1 0 1
            humanPose.muscles[55 + i] = receivedHandMuscles[i] / 100; // 55 + i是为了确保手部肌肉从正确的位置开始更新，而不是表示一个固定的坐标。
        }

        // Muscles 55 to 94 are the 40 finger muscles at the end of Unity's 95-muscle list, and
        // they now hold the received values scaled from -100..100 to -1..1, so 50 becomes 0.5.
        // Writing the pose back happens before the targets below are placed.
        poseHandler.SetHumanPose(ref humanPose);


        // The stored values persist between Apply calls, so the targets hold their last pose when
        // no data arrives.
        UpdateHead(headPos, headRot);

        UpdateLeftHand(leftHandPos, leftHandRot);

        UpdateRightHand(rightHandPos, rightHandRot);
    }

    // The pose handler holds native memory until it is disposed.
    private void OnDestroy()
    {
        poseHandler?.Dispose();
    }
}
