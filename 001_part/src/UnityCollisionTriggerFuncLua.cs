/*
 * Turns Unity's physics messages into assignable delegates. Each 3D and 2D collision, trigger and
 * CharacterController hit message that Unity sends to this object is forwarded to a matching
 * public Action field. The AddOrRemove methods combine or remove handlers on those fields by enum
 * value. A message whose field has no handler does nothing. Handlers run in the order they were
 * added, and a handler added twice runs twice.
 */
using System;
using UnityEngine;

/// <summary>
/// 碰撞与触发器Lua函数
/// </summary>
public class UnityCollisionTriggerFuncLua : MonoBehaviour
{
    /// <summary>
    /// Multicast delegates. They are public, so they can also be assigned directly, which replaces
    /// every handler added through the AddOrRemove methods.
    /// </summary>
    public Action<Collision> onCollisionEnter;
    public Action<Collision> onCollisionStay;
    public Action<Collision> onCollisionExit;

    public Action<Collision2D> onCollisionEnter2D;
    public Action<Collision2D> onCollisionStay2D;
    public Action<Collision2D> onCollisionExit2D;

    public Action<Collider> onTriggerEnter;
    public Action<Collider> onTriggerStay;
    public Action<Collider> onTriggerExit;

    public Action<Collider2D> onTriggerEnter2D;
    public Action<Collider2D> onTriggerStay2D;
    public Action<Collider2D> onTriggerExit2D;

    /// <summary>
    /// Raised from OnControllerColliderHit, which Unity sends when a CharacterController on this
    /// object hits a collider while moving.
    /// </summary>
    public Action<ControllerColliderHit> onControllerColliderHit;


    

    void OnCollisionEnter(Collision collision)
    {
        onCollisionEnter?.Invoke(collision);
    }

    void OnCollisionStay(Collision collision)
    {
        // Unity sends Stay repeatedly while the contact lasts, so handlers here run many times for
        // one contact.
        onCollisionStay?.Invoke(collision);
    }

    void OnCollisionExit(Collision collision)
    {
        onCollisionExit?.Invoke(collision);
    }

    void OnCollisionEnter2D(Collision2D collision2D)
    {
        onCollisionEnter2D?.Invoke(collision2D);
    }

    void OnCollisionStay2D(Collision2D collision2D)
    {
        onCollisionStay2D?.Invoke(collision2D);
    }

    void OnCollisionExit2D(Collision2D collision2D)
    {
        onCollisionExit2D?.Invoke(collision2D);
    }

    void OnTriggerEnter(Collider collider)
    {
        // Trigger messages pass the other Collider, not a contact record, so handlers get no
        // contact points.
        onTriggerEnter?.Invoke(collider);
    }

    void OnTriggerStay(Collider collider)
    {
        onTriggerStay?.Invoke(collider);
    }

    void OnTriggerExit(Collider collider)
    {
        onTriggerExit?.Invoke(collider);
    }

    void OnTriggerEnter2D(Collider2D collider2D)
    {
        onTriggerEnter2D?.Invoke(collider2D);
    }

    void OnTriggerStay2D(Collider2D collider2D)
    {
        onTriggerStay2D?.Invoke(collider2D);
    }

    void OnTriggerExit2D(Collider2D collider2D)
    {
        onTriggerExit2D?.Invoke(collider2D);
    }

    void OnControllerColliderHit(ControllerColliderHit controllerColliderHit)
    {
        onControllerColliderHit?.Invoke(controllerColliderHit);
    }

    /// <summary>
    /// 添加或移除碰撞检测函数
    /// </summary>
    public void AddOrRemoveCollisionAction(CollisionTriggerFunc_Type collisionTriggerFunc_Type,
        Action<Collision> func,
        bool isAdd = true)
    {
        // Only the three 3D collision values are handled; any other enum value, such as a trigger
        // or 2D one, falls through the switch and changes nothing.
        switch (collisionTriggerFunc_Type)
        {
            case CollisionTriggerFunc_Type.OnCollisionEnter:
                // With isAdd false, removal goes by delegate equality: only a delegate equal to
                // one that was added is taken off, and removing one never added leaves the field
                // unchanged.
                if(isAdd)
                    onCollisionEnter += func;
                else
                    onCollisionEnter -= func;
                break;
            case CollisionTriggerFunc_Type.OnCollisionStay:
                if(isAdd)
                    onCollisionStay += func;
                else
                    onCollisionStay -= func;
                break;
            case CollisionTriggerFunc_Type.OnCollisionExit:
                if(isAdd)
                    onCollisionExit += func;
                else
                    onCollisionExit -= func;
                break;
        }
    }

    /// <summary>
    /// 添加或移除碰撞检测函数
    /// </summary>
    public void AddOrRemoveCollision2DAction(CollisionTriggerFunc_Type collisionTriggerFunc_Type,
        Action<Collision2D> func,
        bool isAdd = true)
    {
        // Only the 2D collision values are handled; passing a 3D value such as OnCollisionEnter
        // here does nothing.
        switch (collisionTriggerFunc_Type)
        {
            case CollisionTriggerFunc_Type.OnCollisionEnter2D:
                if (isAdd)
                    onCollisionEnter2D += func;
                else
                    onCollisionEnter2D -= func;
                break;
            case CollisionTriggerFunc_Type.OnCollisionStay2D:
                if (isAdd)
                    onCollisionStay2D += func;
                else
                    onCollisionStay2D -= func;
                break;
            case CollisionTriggerFunc_Type.OnCollisionExit2D:
                if (isAdd)
                    onCollisionExit2D += func;
                else
                    onCollisionExit2D -= func;
                break;
        }
    }


    /// <summary>
    /// 添加或移除碰撞检测函数
    /// </summary>
    public void AddOrRemoveTriggerAction(CollisionTriggerFunc_Type collisionTriggerFunc_Type,
        Action<Collider> func,
        bool isAdd = true)
    {
        // Only the 3D trigger values are handled; other values are ignored.
        switch (collisionTriggerFunc_Type)
        {
            case CollisionTriggerFunc_Type.OnTriggerEnter:
                if (isAdd)
                    onTriggerEnter += func;
                else
                    onTriggerEnter -= func;
                break;
            case CollisionTriggerFunc_Type.OnTriggerStay:
                if (isAdd)
                    onTriggerStay += func;
                else
                    onTriggerStay -= func;
                break;
            case CollisionTriggerFunc_Type.OnTriggerExit:
                if (isAdd)
                    onTriggerExit += func;
                else
                    onTriggerExit -= func;
                break;
        }
    }



    public void AddOrRemoveTrigger2DAction(CollisionTriggerFunc_Type collisionTriggerFunc_Type,
        Action<Collider2D> func,
        bool isAdd = true)
    {
        // Only the 2D trigger values are handled; the Collider2D handlers can't be reached through
        // the 3D trigger method.
        switch (collisionTriggerFunc_Type)
        {
            case CollisionTriggerFunc_Type.OnTriggerEnter2D:
                if (isAdd)
                    onTriggerEnter2D += func;
                else
                    onTriggerEnter2D -= func;
                break;
            case CollisionTriggerFunc_Type.OnTriggerStay2D:
                if (isAdd)
                    onTriggerStay2D += func;
                else
                    onTriggerStay2D -= func;
                break;
            case CollisionTriggerFunc_Type.OnTriggerExit2D:
                if (isAdd)
                    onTriggerExit2D += func;
                else
                    onTriggerExit2D -= func;
                break;
        }
    }

    /// <summary>
    /// 添加或移除碰撞检测函数
    /// </summary>
    public void AddOrRemoveControllerColliderHitAction(Action<ControllerColliderHit> func,
        bool isAdd = true)
    {
        // Takes no enum because there is only one hit message; removal follows the same equality
        // rule as the other methods.
        if (isAdd)
            onControllerColliderHit += func;
        else
            onControllerColliderHit -= func;
    }

}
