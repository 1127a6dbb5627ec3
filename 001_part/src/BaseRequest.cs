/*
 * Registers a request with one of two network controllers and unregisters it again.
 * PhotonController is used when GameController's netData.isPhotonServer is set, and NetController
 * otherwise. Subclasses supply how data is sent and how responses are handled. The code used as
 * the requestDict key is whatever operationCode holds at call time, so a subclass must resolve it
 * by name through AddOperationCodeDict before registering.
 */
using UnityEngine;
using System.Collections.Generic;

public abstract class BaseRequest
{
    /// <summary>
    /// Stays at its default of 0 unless AddOperationCodeDict finds a matching name.
    /// </summary>
    public byte operationCode;
    public string operationCodeName;

    public abstract void DefaultRequest(Dictionary<byte, object> data);
    public abstract void OnOperationResponse(OperationResponse operationResponse);

    public virtual void MyAwake()
    {
        if (SingletonMonobehaviour<GameController>.GetInstance().netData.isPhotonServer)
        {
            // A code already in requestDict is not added again, so a second request with the same
            // code is silently left unregistered.
            if (SingletonMonobehaviour<PhotonController>.GetInstance().requestDict.ContainsKey(operationCode))
            {
                return;
            }
            SingletonMonobehaviour<PhotonController>.GetInstance().AddRequest(this);
        }
        else
        {
            if (SingletonMonobehaviour<NetController>.GetInstance().requestDict.ContainsKey(operationCode))
            {
                return;
            }
            SingletonMonobehaviour<NetController>.GetInstance().AddRequest(this);
        }
    }

    protected virtual void OnDestroy()
    {
        if (SingletonMonobehaviour<GameController>.GetInstance().netData.isPhotonServer)
        {
            if (!SingletonMonobehaviour<PhotonController>.GetInstance().requestDict.ContainsKey(operationCode))
            {
                return;
            }
            SingletonMonobehaviour<PhotonController>.GetInstance().RemoveRequest(this);

        }
        else
        {
            // Removal happens only when the code is registered.
            if (!SingletonMonobehaviour<NetController>.GetInstance().requestDict.ContainsKey(operationCode))
            {
                return;
            }
            SingletonMonobehaviour<NetController>.GetInstance().RemoveRequest(this);
        }
    }
    protected virtual void AddOperationCodeDict(string codeName)
    {
        // An unknown name leaves operationCode as it was, with no exception.
        if (SingletonMonobehaviour<GameController>.GetInstance().operationCodeDict.ContainsKey(codeName))
        {
            operationCode = SingletonMonobehaviour<GameController>.GetInstance().operationCodeDict[codeName];
        }
    }
}
