-- Events from the game server, passed on by NetController or PhotonController.
function EventResponseInLua(eventData)
    CS.UnityEngine.Debug.Log("Event " .. eventData.EventCode)
end
