/// <summary>
/// 鼠标函数类型
/// </summary>
public enum MouseFunc_Type
{
    /// <summary>
    /// Values follow declared order, 0 to 6, spelled as Unity's mouse message names.
    /// </summary>
    OnMouseDown,
    OnMouseUp,
    OnMouseDrag,
    OnMouseEnter,
    OnMouseOver,
    OnMouseExit,
    OnMouseUpAsButton,
}
