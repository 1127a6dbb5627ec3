using System;
using System.Collections.Generic;
using UnityEngine;

public class LuaCallMono : MonoBehaviour
{
    public Dictionary<string, Action> animationClipEventDict = new Dictionary<string, Action>();

    // Start is called before the first frame update
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
    }

    /// <summary>
    /// 添加或者移除动画片段函数事件
    /// </summary>
    /// <param name="eventName"></param>
    /// <param name="action"></param>
    /// <param name="isAdd"></param>
    public void AddOrRemoveAnimationClipEvent(string eventName, Action action, bool isAdd = true)
    {
        // Dictionary.Add throws on a duplicate name. Remove of an unknown name does nothing.
        if (isAdd)
            animationClipEventDict.Add(eventName, action);
        else
            animationClipEventDict.Remove(eventName);
    }

    /// <summary>
    /// 执行某个动画片段事件
    /// </summary>
    /// <param name="eventName"></param>
    public void ExecuteAnimationEvent(string eventName)
    {
        // An unknown name throws KeyNotFoundException. A name stored with a null action does
        // nothing.
        Action action = animationClipEventDict[eventName];
        action?.Invoke();
    }

}
