/// <summary>
/// 碰撞与触发器函数类型
/// </summary>
public enum CollisionTriggerFunc_Type
{
    /// <summary>
    /// Values follow declared order, 0 to 11: collision, 2D collision, trigger, 2D trigger, each as
    /// enter, stay, exit.
    /// </summary>
    OnCollisionEnter,
    OnCollisionStay,
    OnCollisionExit,
    OnCollisionEnter2D,
    OnCollisionStay2D,
    OnCollisionExit2D,
    OnTriggerEnter,
    OnTriggerStay,
    OnTriggerExit,
    OnTriggerEnter2D,
    OnTriggerStay2D,
    OnTriggerExit2D,
}
