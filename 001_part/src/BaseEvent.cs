/*
 * Lets a component receive network messages by a one-byte event code. MyAwake registers it with
 * PhotonController or NetController, chosen by GameController's netData.isPhotonServer. OnDestroy
 * removes it from the controller chosen the same way. A subclass can first look up eventCode by
 * name in GameController.eventCodeDict.
 */
using UnityEngine;

/// <summary>
/// 事件类基类
/// </summary>
public abstract class BaseEvent : MonoBehaviour
{
    /// <summary>
    /// Key in the controller's eventDict, so it must be final before MyAwake runs; both
    /// registration and removal look it up.
    /// </summary>
    public byte eventCode;                      //事件ID
    public string eventCodeName;

    public abstract void OnEvent(EventData eventData);  //接受网络消息调用的方法

    /// <summary>
    /// 苏醒
    /// </summary>
    protected virtual void MyAwake()
    {
        if (SingletonMonobehaviour<GameController>.GetInstance().netData.isPhotonServer)
        {
            //如果 已经存在该事件ID
            if (SingletonMonobehaviour<PhotonController>.GetInstance().eventDict.ContainsKey(eventCode))
            {
                // If the code is already in the dictionary, this component is not registered, so
                // of two components with the same code only the first to wake is added.
                return;
            }
            //添加关联
            SingletonMonobehaviour<PhotonController>.GetInstance().AddEvent(this);
        }
        else
        {
            //如果 已经存在该事件ID
            if (SingletonMonobehaviour<NetController>.GetInstance().eventDict.ContainsKey(eventCode))
            {
                return;
            }
            //添加关联
            SingletonMonobehaviour<NetController>.GetInstance().AddEvent(this);
        }

    }

    /// <summary>
    /// 当它被销毁时
    /// </summary>
    protected virtual void OnDestroy()
    {
        // The flag is read again here, so it needs the value it had at registration for removal to
        // reach the same controller.
        if (SingletonMonobehaviour<GameController>.GetInstance().netData.isPhotonServer)
        {
            //如果 已经存在该事件ID
            if (SingletonMonobehaviour<PhotonController>.GetInstance().eventDict.ContainsKey(eventCode))
            {
                SingletonMonobehaviour<PhotonController>.GetInstance().RemoveEvent(this);
            }
        }
        else
        {
            //如果 已经存在该事件ID
            if (SingletonMonobehaviour<NetController>.GetInstance().eventDict.ContainsKey(eventCode))
            {
                SingletonMonobehaviour<NetController>.GetInstance().RemoveEvent(this);
            }
        }
    }

    protected virtual void AddEventCodeDict(string codeName)
    {
        // An unknown name leaves eventCode at its current value.
        if(SingletonMonobehaviour<GameController>.GetInstance().eventCodeDict.ContainsKey(codeName))
            this.eventCode = SingletonMonobehaviour<GameController>.GetInstance().eventCodeDict[codeName];
    }

}
