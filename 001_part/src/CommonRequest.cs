/*
 * A concrete request that resolves its code from operationCodeName before registering. It sends
 * data through PhotonController's photonPeer or NetController's SendOperationRequest, chosen by
 * the same server flag, and it ignores responses.
 */
using UnityEngine;
using System.Collections.Generic;

public class CommonRequest : BaseRequest
{
    public override void MyAwake()
    {
        // Must run before base.MyAwake, which looks up and registers by operationCode.
        AddOperationCodeDict(operationCodeName);

        base.MyAwake();
    }
    public override void DefaultRequest(Dictionary<byte, object> data)
    {
        if (SingletonMonobehaviour<GameController>.GetInstance().netData.isPhotonServer)
        {
            SingletonMonobehaviour<PhotonController>.GetInstance().photonPeer.OpCustom(operationCode, data, true);
        }
        else
        {
            SingletonMonobehaviour<NetController>.GetInstance().SendOperationRequest(operationCode, data);
        }
    }
    public override void OnOperationResponse(OperationResponse operationResponse)
    {
        
    }
}
