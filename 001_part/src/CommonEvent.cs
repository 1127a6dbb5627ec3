/*
 * Resolves eventCode from eventCodeName before registering, and does nothing on messages.
 */
using UnityEngine;

public class CommonEvent : BaseEvent
{
    protected override void MyAwake()
    {
        AddEventCodeDict(eventCodeName);
        base.MyAwake();
    }

    public override void OnEvent(EventData eventData)
    {
    }
}
