-- The game's first Lua file: LuaBeginning runs it after the update check and calls Begin.
function Begin()
    CS.UnityEngine.Debug.Log("Lua begins")
end

-- GameController.AgoraControllerJoinChannelCallback calls this when the voice channel is joined.
function AgoraControllerJoinChannelCallback()
    CS.UnityEngine.Debug.Log("Joined the voice channel")
end
