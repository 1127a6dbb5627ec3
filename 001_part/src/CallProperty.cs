/*
 * Configures xLua for the C#/Lua boundary. The first list names the delegate and interface types
 * that Lua functions can be turned into when C# calls into Lua, including Action<int, int>, the
 * type of AgoraController.onAudioVolumeIndication. The second names the Unity and library types
 * that Lua scripts are allowed to call into.
 */
using System;
using System.Collections.Generic;
using XLua;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine;

public static class CallProperty
{
    /// <summary>
    /// A Lua function can be stored in a C# delegate only if that delegate's type appears in this
    /// list.
    /// </summary>
    [CSharpCallLua]
    public static List<Type> csharpCallLuaList = new List<Type>()
    {
        typeof(UnityEngine.Events.UnityAction<float>),
        typeof(UnityEngine.Events.UnityAction<bool>),
        typeof(UnityEngine.Events.UnityAction<int>),
        typeof(UnityEngine.Events.UnityAction<string>),
        typeof(UnityEngine.Events.UnityAction<System.Object>),
        typeof(UnityEngine.Events.UnityAction<System.Int32?>),
        //System.Action
        typeof(System.Action<float>),
        typeof(System.Action<bool>),
        typeof(System.Action<int>),
        typeof(System.Action<string>),
        typeof(System.Action<System.Object>),
        typeof(System.Action<UnityEngine.Networking.UnityWebRequest, System.Int32>),
        typeof(System.Action<UnityEngine.GameObject, System.Int32>),
        //System.Func
        typeof(System.Func<float>),
        typeof(System.Func<bool>),
        typeof(System.Func<int>),
        typeof(System.Func<string>),
        typeof(System.Func<System.Object>), 
        typeof(System.Collections.IEnumerator),
        //自定义
        typeof(System.Action<int, int>), //onAudioVolumeIndication
    };

    /// <summary>
    /// Each type listed here gets Lua bindings, so Lua code can create it and call its members.
    /// </summary>
    [LuaCallCSharp]
    public static List<Type> luaCallCSharpList = new List<Type>()
    {
        typeof(UnityEngine.GameObject),
        typeof(UnityEngine.Rigidbody),
        typeof(UnityEngine.UI.Image),
        typeof(UnityEngine.UI.Button),
        typeof(UnityEngine.UI.Toggle),
        typeof(UnityEngine.U2D.SpriteAtlas),
        typeof(UnityEngine.Animator),
        typeof(UnityEngine.Animation),
        typeof(UnityEngine.CharacterController),
        typeof(UnityEngine.Transform),
        typeof(UnityEngine.LayerMask),
        typeof(UnityEngine.Vector3),
        typeof(Cinemachine.CinemachineFreeLook),
        typeof(UnityEngine.Cursor),
        typeof(UnityEngine.Physics),
        typeof(UnityEngine.Mathf),
        typeof(UnityEngine.Quaternion),
        typeof(UnityEngine.Time),
        typeof(UnityEngine.Collider),
        typeof(UnityEngine.WaitForSeconds),
        typeof(UnityEngine.WaitForFixedUpdate),
        typeof(UnityEngine.WaitForEndOfFrame),
        typeof(UnityEngine.WaitForSecondsRealtime),
        typeof(System.Collections.IEnumerator),
        typeof(UnityEngine.RectTransform),
        typeof(LeanTween),
        typeof(UnityEngine.Ray),
        typeof(UnityEngine.RaycastHit),
        typeof(UnityEngine.AssetBundle),
        typeof(UnityEngine.UI.InputField),
    };
}
