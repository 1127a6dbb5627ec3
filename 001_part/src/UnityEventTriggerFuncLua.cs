/*
 * Lets code attach handlers to an object's uGUI EventSystem events. It derives from EventTrigger
 * and overrides every handler method so that each one forwards its event data to a public Action
 * field. Three AddOrRemove methods, grouped by the kind of event data, combine or remove handlers
 * on those fields by EventTriggerType. The overrides don't call the base methods, so entries set
 * up in EventTrigger's own triggers list are not run. An event with no handler does nothing.
 */
using System;
using UnityEngine.EventSystems;

/// <summary>
/// 事件触发器Lua函数
/// </summary>
public class UnityEventTriggerFuncLua : EventTrigger
{
    /// <summary>
    /// Seventeen multicast fields, one for each EventTriggerType handled below. They are public, so
    /// assigning one directly replaces the handlers added to it.
    /// </summary>
    public Action<PointerEventData> onPointerEnter;
    public Action<PointerEventData> onPointerExit;
    public Action<PointerEventData> onPointerDown;
    public Action<PointerEventData> onPointerUp;
    public Action<PointerEventData> onPointerClick;
    public Action<PointerEventData> onDrag;
    public Action<PointerEventData> onDrop;
    public Action<PointerEventData> onScroll;
    /// <summary>
    /// These take BaseEventData because the matching EventSystem events carry no pointer data.
    /// </summary>
    public Action<BaseEventData> onUpdateSelected;
    public Action<BaseEventData> onSelect;
    public Action<BaseEventData> onDeselect;
    /// <summary>
    /// Move is the only event with AxisEventData, so it has its own AddOrRemove method.
    /// </summary>
    public Action<AxisEventData> onMove;
    public Action<PointerEventData> onInitializePotentialDrag;
    public Action<PointerEventData> onBeginDrag;
    public Action<PointerEventData> onEndDrag;
    public Action<BaseEventData> onSubmit;
    public Action<BaseEventData> onCancel;

    /// <summary>
    /// EventTrigger implements every handler interface, so the EventSystem treats this object as a
    /// target for each of these events even when no handler is set. As a result, drag and scroll
    /// events stop at this object instead of reaching a parent handler.
    /// </summary>
    public override void OnPointerEnter(PointerEventData pointerEventData)
    {
        onPointerEnter?.Invoke(pointerEventData);
    }

    public override void OnPointerExit(PointerEventData pointerEventData)
    {
        onPointerExit?.Invoke(pointerEventData);
    }

    public override void OnPointerDown(PointerEventData pointerEventData)
    {
        onPointerDown?.Invoke(pointerEventData);
    }

    public override void OnPointerUp(PointerEventData pointerEventData)
    {
        onPointerUp?.Invoke(pointerEventData);
    }

    public override void OnPointerClick(PointerEventData pointerEventData)
    {
        onPointerClick?.Invoke(pointerEventData);
    }

    /// <summary>
    /// Drag fires each time the pointer moves during a drag, after BeginDrag and before EndDrag.
    /// </summary>
    public override void OnDrag(PointerEventData pointerEventData)
    {
        onDrag?.Invoke(pointerEventData);
    }

    public override void OnDrop(PointerEventData pointerEventData)
    {
        onDrop?.Invoke(pointerEventData);
    }

    public override void OnScroll(PointerEventData pointerEventData)
    {
        onScroll?.Invoke(pointerEventData);
    }

    /// <summary>
    /// UpdateSelected fires every frame while this object is the selected one.
    /// </summary>
    public override void OnUpdateSelected(BaseEventData baseEventData)
    {
        onUpdateSelected?.Invoke(baseEventData);
    }

    public override void OnSelect(BaseEventData baseEventData)
    {
        onSelect?.Invoke(baseEventData);
    }

    public override void OnDeselect(BaseEventData baseEventData)
    {
        onDeselect?.Invoke(baseEventData);
    }

    /// <summary>
    /// Move carries the navigation direction in AxisEventData and is sent to the selected object.
    /// </summary>
    public override void OnMove(AxisEventData axisEventData)
    {
        onMove?.Invoke(axisEventData);
    }

    /// <summary>
    /// InitializePotentialDrag fires on a press over a drag target, before any movement, and may
    /// fire without a BeginDrag following it.
    /// </summary>
    public override void OnInitializePotentialDrag(PointerEventData pointerEventData)
    {
        onInitializePotentialDrag?.Invoke(pointerEventData);
    }
    public override void OnBeginDrag(PointerEventData pointerEventData)
    {
        onBeginDrag?.Invoke(pointerEventData);
    }
    public override void OnEndDrag(PointerEventData pointerEventData)
    {
        onEndDrag?.Invoke(pointerEventData);
    }
    /// <summary>
    /// Submit and Cancel go to the selected object, driven by the input module's submit and cancel
    /// buttons.
    /// </summary>
    public override void OnSubmit(BaseEventData baseEventData)
    {
        onSubmit?.Invoke(baseEventData);
    }
    public override void OnCancel(BaseEventData baseEventData)
    {
        onCancel?.Invoke(baseEventData);
    }

    /// <summary>
    /// 添加或移除事件触发器接口函数
    /// </summary>
    /// <param name="eventTriggerType"></param>
    /// <param name="pointerEventData"></param>
    /// <param name="isAdd"></param>
    public void AddOrRemoveEventTriggerActionWithPointerEventData(EventTriggerType eventTriggerType,
        Action<PointerEventData> pointerEventData,
        bool isAdd = true)
    {
        // Eleven pointer event types are handled; a BaseEventData or Move type passed here falls
        // through and changes nothing.
        switch (eventTriggerType)
        {
            case EventTriggerType.PointerEnter:
                // Removal goes by delegate equality; removing a delegate that was never added
                // leaves the field unchanged.
                if(isAdd)
                    onPointerEnter += pointerEventData;
                else
                    onPointerEnter -= pointerEventData;
                break;
            case EventTriggerType.PointerExit:
                if (isAdd)
                    onPointerExit += pointerEventData;
                else
                    onPointerExit -= pointerEventData;
                break;
            case EventTriggerType.PointerDown:
                if (isAdd)
                    onPointerDown += pointerEventData;
                else
                    onPointerDown -= pointerEventData;
                break;
            case EventTriggerType.PointerUp:
                if (isAdd)
                    onPointerUp += pointerEventData;
                else
                    onPointerUp -= pointerEventData;
                break;
            case EventTriggerType.PointerClick:
                if (isAdd)
                    onPointerClick += pointerEventData;
                else
                    onPointerClick -= pointerEventData;
                break;
            case EventTriggerType.Drag:
                if(isAdd)
                    onDrag += pointerEventData;
                else
                    onDrag -= pointerEventData; 
                break;
            case EventTriggerType.Drop:
                if (isAdd)
                    onDrop += pointerEventData;
                else
                    onDrop -= pointerEventData;
                break;
            case EventTriggerType.Scroll:
                if (isAdd)
                    onScroll += pointerEventData;
                else
                    onScroll -= pointerEventData;
                break;
            case EventTriggerType.InitializePotentialDrag:
                if (isAdd)
                    onInitializePotentialDrag += pointerEventData;
                else
                    onInitializePotentialDrag -= pointerEventData;
                break;
            case EventTriggerType.BeginDrag:
                if (isAdd)
                    onBeginDrag += pointerEventData;
                else
                    onBeginDrag -= pointerEventData;
                break;
            case EventTriggerType.EndDrag:
                if (isAdd)
                    onEndDrag += pointerEventData;
                else
                    onEndDrag -= pointerEventData;
                break;
        }
    }

    /// <summary>
    ///添加或移除事件触发器接口函数
    /// </summary>
    /// <param name="eventTriggerType"></param>
    /// <param name="baseEventData"></param>
    /// <param name="isAdd"></param>
    public void AddOrRemoveEventTriggerActionWithBaseEventData(EventTriggerType eventTriggerType,
        Action<BaseEventData> baseEventData,
        bool isAdd = true)
    {
        // Five selection and navigation types are handled here; pointer and Move types are
        // ignored.
        switch (eventTriggerType)
        {
            case EventTriggerType.UpdateSelected:
                if (isAdd)
                    onUpdateSelected += baseEventData;
                else
                    onUpdateSelected -= baseEventData;
                break;
            case EventTriggerType.Select:
                if (isAdd)
                    onSelect += baseEventData;
                else
                    onSelect -= baseEventData;
                break;
            case EventTriggerType.Deselect:
                if (isAdd)
                    onDeselect += baseEventData;
                else
                    onDeselect -= baseEventData;
                break;
            case EventTriggerType.Submit:
                if (isAdd)
                    onSubmit += baseEventData;
                else
                    onSubmit -= baseEventData;
                break;
            case EventTriggerType.Cancel:
                if (isAdd)
                    onCancel += baseEventData;
                else
                    onCancel -= baseEventData;
                break;
        }
    }


    /// <summary>
    /// 添加或移除事件触发器接口函数
    /// </summary>
    /// <param name="eventTriggerType"></param>
    /// <param name="axisEventData"></param>
    /// <param name="isAdd"></param>
    public void AddOrRemoveEventTriggerActionWithAxisEventData(EventTriggerType eventTriggerType,
        Action<AxisEventData> axisEventData,
        bool isAdd = true)
    {
        // Only Move is handled; every other value is ignored.
        switch(eventTriggerType)
        {
            case EventTriggerType.Move:
                if (isAdd)
                    onMove += axisEventData;
                else
                    onMove -= axisEventData;
                break;
        }
    }
}
