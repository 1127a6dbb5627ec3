/// <summary>
/// 生命周期函数类型
/// </summary>
public enum LifeFunc_Type
{
    Start,
    Update,
    LateUpdate,
    FixedUpdate,
    Enable,
    Disable,
    Destroy,
}
