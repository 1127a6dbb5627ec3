using UnityEngine;

/// <summary>
/// The start of the game: builds the start scene and runs the player until Application.Quit.
/// A line typed on standard input names the Button to click.
/// </summary>
public static class Program
{
    public static void Main()
    {
        StartScene();
        Player.Run();
    }

    // The start scene: the Canvas that GameController puts the DownloadPanel under, EntranceOfGame, and the
    // LuaBeginning that runs the game's first Lua function after the update.
    public static void StartScene()
    {
        new GameObject("Canvas").AddComponent<Canvas>();
        new GameObject("EntranceOfGame").AddComponent<EntranceOfGame>();

        LuaBeginning luaBeginning = new GameObject("LuaBeginning").AddComponent<LuaBeginning>();
        luaBeginning.luaFileName = "Main";
        luaBeginning.luaFunctionName = "Begin";
    }
}
