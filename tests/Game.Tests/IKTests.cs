/*
 * Builds a minimal binary VRM file holding four leg bones and loads it through FileManager as the
 * game does. The test places two collider boxes, only one on the Ground layer. It wires
 * RemoteIKTargetFollowForLua to the model's animator, three hand and head targets, two leg
 * constraints and their targets, then calls Init. Head, hand and finger data are fed in and one
 * frame runs. It checks the read-back pose, the target transforms and the leg weights, then runs
 * frames until the body's yaw reaches the head's 90°.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using Xunit;

public class IKTests
{
    /// <summary>
    /// Position places the box and localScale gives its size. The step at x 0.3, size 0.5, spans x
    /// 0.05 to 0.55 if position is its center.
    /// </summary>
    static GameObject Box(string name, Vector3 at, Vector3 size, int layer)
    {
        var go = new GameObject(name, typeof(Collider)) { layer = layer };
        go.transform.position = at;
        go.transform.localScale = size;
        return go;
    }

    // A VRM 1.0 file: one node a leg bone, at these places in glTF's right-handed space, named as VRM
    // models name them, and the humanoid extension that maps the bones to the nodes.
    static string Vrm()
    {
        string json = @"{'asset': {'version': '2.0'}, 'extensionsUsed': ['VRMC_vrm'], 'scene': 0, 'scenes': [{'nodes': [0, 1, 2, 3]}],
            'nodes': [{'name': 'J_Bip_L_UpperLeg', 'translation': [0.1, 0.9, 0]}, {'name': 'J_Bip_L_Foot', 'translation': [0.1, 0.1, 0]},
                      {'name': 'J_Bip_R_UpperLeg', 'translation': [-0.1, 0.9, 0]}, {'name': 'J_Bip_R_Foot', 'translation': [-0.1, 0.1, 0]}],
            'extensions': {'VRMC_vrm': {'humanoid': {'humanBones': {'leftUpperLeg': {'node': 0}, 'leftFoot': {'node': 1},
                                                                    'rightUpperLeg': {'node': 2}, 'rightFoot': {'node': 3}}}}}}".Replace('\'', '"');
        // Pads the JSON with spaces to a multiple of 4 bytes, e.g. 601 characters become (601 + 3)
        // / 4 * 4 = 604. The text is all ASCII, so characters and UTF-8 bytes match.
        byte[] chunk = Encoding.UTF8.GetBytes(json.PadRight((json.Length + 3) / 4 * 4));
        string path = Path.Combine(Path.GetTempPath(), "Remote" + Guid.NewGuid().ToString("N") + ".vrm");
        // Five ints of 4 bytes each precede the chunk: the file header (first constant, version 2,
        // total length) and the chunk header (chunk length, second constant). That is why the
        // total is 20 + chunk.Length.
        File.WriteAllBytes(path, new[] { 0x46546C67, 2, 20 + chunk.Length, chunk.Length, 0x4E4F534A }.SelectMany(BitConverter.GetBytes).Concat(chunk).ToArray());
        return path;
    }

    // Head, hands and finger muscles received for a remote avatar (a VRM loaded as the game loads
    // one) are applied in LateUpdate, the legs reaching for the "Ground" layer only.
    [Fact]
    public void RemoteAvatarFollowsHeadHandsMusclesAndGround()
    {
        Player.Reset();
        // The loaded model is read back from the static vrmObj.
        FileManager.OpenExistVrmFileWithPath(Vrm());
        GameObject body = FileManager.vrmObj;
        var animator = body.GetComponent<Animator>();
        Box("Floor", new Vector3(0, -0.5f, 0), new Vector3(10, 1, 10), 0);                  // not Ground: ignored
        Box("Step", new Vector3(0.3f, 0.25f, 0), new Vector3(0.5f, 0.5f, 1), LayerMask.NameToLayer("Ground"));
        var ik = body.AddComponent<RemoteIKTargetFollowForLua>();
        ik.animator = animator;
        ik.head = new RemoteVRMapForLua { ikTarget = new GameObject("HeadTarget").transform };
        ik.leftHand = new RemoteVRMapForLua { ikTarget = new GameObject("LeftHandTarget").transform };
        ik.rightHand = new RemoteVRMapForLua { ikTarget = new GameObject("RightHandTarget").transform };
        ik.leftLegIK = new GameObject("LeftLegIK").AddComponent<TwoBoneIKConstraint>();
        ik.rightLegIK = new GameObject("RightLegIK").AddComponent<TwoBoneIKConstraint>();
        ik.leftLegIKTarget = new GameObject("LeftLegTarget").transform;
        ik.rightLegIKTarget = new GameObject("RightLegTarget").transform;
        ik.headBodyPositionOffset = new Vector3(0, -1.6f, 0);
        // Init runs after every field it may read has been assigned.
        ik.Init();

        ik.ApplyHeadTargetTransform(new Vector3(0, 1.6f, 0), new Vector3(10, 90, 0));
        ik.ApplyHandsTargetTransform(new Vector3(-0.4f, 1.2f, 0.2f), new Vector3(0, 30, 0), new Vector3(0.4f, 1.2f, 0.2f), Vector3.zero);
        ik.ApplyHandMuscles(Enumerable.Range(0, 40).Select(i => (float)i).ToArray());
        // An array of 39 values is ignored, so the 40 values sent before stay in effect.
        ik.ApplyHandMuscles(new float[39]);                                                  // not 40 values: dropped
        // One frame runs LateUpdate, where the received values are applied.
        Player.Frame();

        var pose = new HumanPose();
        // The human pose is read back from the avatar to check the muscles actually set on the
        // body.
        new HumanPoseHandler(animator.avatar, body.transform).GetHumanPose(ref pose);
        Assert.Equal(0f, pose.muscles[54]);
        Assert.Equal(0.39f, pose.muscles[94], 5);
        float yaw = body.transform.eulerAngles.y;
        Assert.InRange(yaw, 1f, 30f);                                                         // eased, not turned at once
        Assert.Equal(0f, body.transform.eulerAngles.x, 3);
        Assert.Equal(new Vector3(0, 1.6f, 0), ik.head.ikTarget.position);
        Assert.True(Quaternion.Euler(10, 90, 0) == ik.head.ikTarget.rotation);
        Assert.True(Quaternion.Euler(0, 30, 0) * Quaternion.Euler(0, 0, -180) == ik.leftHand.ikTarget.rotation);
        // Only the right leg ends over the Ground-layer step, so the loader's conversion must
        // place the right foot at positive x.
        Assert.Equal(0f, ik.leftLegIK.data.targetPositionWeight);                              // no ground under the left leg
        Assert.Equal(0f, ik.leftLegIKTarget.position.y);
        Assert.Equal(0.9f, ik.rightLegIK.data.targetPositionWeight);                           // (1 - 0.4) * 2, capped at 0.9
        Assert.Equal(0.7f, ik.rightLegIKTarget.position.y, 4);
        // Up to 5 seconds of frames for the eased yaw to pass 89°.
        Assert.True(Player.RunUntil(() => body.transform.eulerAngles.y > 89f, 5f));
    }
}
