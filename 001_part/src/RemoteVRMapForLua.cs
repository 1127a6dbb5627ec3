/*
 * Wraps one IK target transform so that its position and rotation can be set in a single call.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using Cinemachine;
using System.Net.NetworkInformation;
using UniVRM10;
using System;

[Serializable]
//IK点信息
public class RemoteVRMapForLua{
    public Transform ikTarget;
    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.ikTarget.SetPositionAndRotation(position, rotation);
    }
}
