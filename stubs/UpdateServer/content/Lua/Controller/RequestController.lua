-- Responses from the game server to this client's requests (pings are answered in C#).
function OperationResponseInLua(operationResponse)
    CS.UnityEngine.Debug.Log("Response " .. operationResponse.OperationCode)
end
