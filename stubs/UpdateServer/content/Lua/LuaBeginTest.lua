-- Run by the LuaBeginTest component.
CS.UnityEngine.Debug.Log("LuaBeginTest runs")
