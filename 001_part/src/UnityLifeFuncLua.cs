/*
 * Forwards the Unity lifecycle messages of its GameObject to public Action fields that
 * AddOrRemoveLifeAction fills by LifeFunc_Type. This lets code without a MonoBehaviour of its own
 * run on Start, the update loops, enable, disable and destroy. On destroy, the destroy handlers
 * run once and then every field is cleared.
 */
using System;
using UnityEngine;

/// <summary>
/// 生命周期函数Lua脚本
/// </summary>
public class UnityLifeFuncLua : MonoBehaviour
{
    public Action onStart;
    public Action onUpdate;
    public Action onFixedUpdate;
    public Action onLateUpdate;
    public Action onEnable;
    public Action onDisable;
    public Action onDestory;

    void Start()
    {
        onStart?.Invoke();
    }

    // Update is called once per frame
    void Update()
    {
        onUpdate?.Invoke();
    }

    private void FixedUpdate()
    {
        // FixedUpdate follows the physics step, so it can run zero or several times in one frame.
        onFixedUpdate?.Invoke();
    }

    private void LateUpdate()
    {
        onLateUpdate?.Invoke();
    }

    private void OnEnable()
    {
        // AddComponent runs OnEnable at once, so an onEnable handler added after the component is
        // created misses that first call, while an onStart handler added in the same frame still
        // runs.
        onEnable?.Invoke();
    }

    private void OnDisable()
    {
        onDisable?.Invoke();
    }

    private void OnDestroy()
    {
        // The handlers run before the fields are cleared; clearing drops this destroyed
        // component's references to every handler so it does not keep them alive.
        onDestory?.Invoke();
        onStart = null;
        onUpdate = null;
        onFixedUpdate = null;
        onLateUpdate = null;
        onEnable = null;
        onDisable = null;
        onDestory = null;
    }

    /// <summary>
    /// 添加或者移除生命周期相关函数
    /// </summary>
    /// <param name="lifeType"></param>
    /// <param name="func"></param>
    /// <param name="isAdd"></param>
    public void AddOrRemoveLifeAction(LifeFunc_Type lifeType,
        Action func,
        bool isAdd = true)
    {
        // Removal goes by delegate equality, so a handler added twice must be removed twice.
        switch(lifeType)
        {
            case LifeFunc_Type.Start:
                if(isAdd)
                    onStart += func;
                else
                    onStart -= func;
                break;
            case LifeFunc_Type.Update:
                if(isAdd)
                    onUpdate += func;
                else
                    onUpdate -= func;
                break;
            case LifeFunc_Type.LateUpdate:
                if (isAdd)
                    onLateUpdate += func;
                else
                    onLateUpdate -= func;
                break;
            case LifeFunc_Type.FixedUpdate:
                if (isAdd)
                    onFixedUpdate += func;
                else
                    onFixedUpdate -= func;
                break;
            case LifeFunc_Type.Enable:
                if (isAdd)
                    onEnable += func;
                else
                    onEnable -= func;
                break;
            case LifeFunc_Type.Disable:
                if (isAdd)
                    onDisable += func;
                else
                    onDisable -= func;
                break;
            case LifeFunc_Type.Destroy:
                if (isAdd)
                    onDestory += func;
                else
                    onDestory -= func;
                break;
        }
    }
}
