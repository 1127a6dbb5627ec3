/*
 * Forwards Unity's mouse messages for this object to private Action fields, which can only be
 * changed through AddOrRemoveMouseAction by MouseFunc_Type. Unity sends these messages only to
 * objects with a collider under the mouse, so the component does nothing without one. A message
 * with no handler does nothing.
 */
using System;
using UnityEngine;

/// <summary>
/// 鼠标脚本
/// </summary>
public class UnityMouseFuncLua : MonoBehaviour
{
    /// <summary>
    /// These fields are private, so unlike in the other forwarders they can't be assigned directly,
    /// and existing handlers can't be replaced in one step.
    /// </summary>
    private Action onMouseDown;
    private Action onMouseUp;
    private Action onMouseDrag;
    private Action onMouseEnter;
    private Action onMouseOver;
    private Action onMouseExit;
    private Action onMouseUpAsButton;

    private void OnMouseDown()
    {
        onMouseDown?.Invoke();
    }

    private void OnMouseUp()
    {
        onMouseUp?.Invoke();
    }

    private void OnMouseDrag()
    {
        // Drag is sent every frame while the button stays held after pressing on this collider,
        // even after the mouse leaves it.
        onMouseDrag?.Invoke();
    }

    private void OnMouseEnter()
    {
        onMouseEnter?.Invoke();
    }

    private void OnMouseOver()
    {
        // Over is sent every frame the mouse stays over the collider, between Enter and Exit.
        onMouseOver?.Invoke();
    }

    private void OnMouseExit()
    {
        onMouseExit?.Invoke();
    }

    private void OnMouseUpAsButton()
    {
        // UpAsButton fires only when the button is released over the same collider it was pressed
        // on; OnMouseUp fires on release anywhere.
        onMouseUpAsButton?.Invoke();
    }

    /// <summary>
    /// 添加或移除鼠标相关函数
    /// </summary>
    /// <param name="mouseFunc_Type"></param>
    /// <param name="func"></param>
    /// <param name="isAdd"></param>
    public void AddOrRemoveMouseAction(MouseFunc_Type mouseFunc_Type,
        Action func,
        bool isAdd = true)
    {
        switch (mouseFunc_Type)
        {
            case MouseFunc_Type.OnMouseDown:
                if (isAdd)
                    onMouseDown += func;
                else
                    onMouseDown -= func;
                break;
            case MouseFunc_Type.OnMouseUp:
                if (isAdd)
                    onMouseUp += func;
                else
                    onMouseUp -= func;
                break;
            case MouseFunc_Type.OnMouseDrag:
                if (isAdd)
                    onMouseDrag += func;
                else
                    onMouseDrag -= func;
                break;
            case MouseFunc_Type.OnMouseEnter:
                if (isAdd)
                    onMouseEnter += func;
                else
                    onMouseEnter -= func;
                break;
            case MouseFunc_Type.OnMouseOver:
                if (isAdd)
                    onMouseOver += func;
                else
                    onMouseOver -= func;
                break;
            case MouseFunc_Type.OnMouseExit:
                if (isAdd)
                    onMouseExit += func;
                else
                    onMouseExit -= func;
                break;
            case MouseFunc_Type.OnMouseUpAsButton:
                if (isAdd)
                    onMouseUpAsButton += func;
                else
                    onMouseUpAsButton -= func;
                break;
        }
    }
}
