using UnityEngine;

/// <summary>
/// The start of the game: builds the start scene and runs the player until Application.Quit.
/// A line typed on standard input names the Button to click.
/// </summary>
public static class Program
{
    public static void Main()
    {
        new GameObject("Canvas").AddComponent<Canvas>();
        new GameObject("EntranceOfGame").AddComponent<EntranceOfGame>();

        LuaBeginning luaBeginning = new GameObject("LuaBeginning").AddComponent<LuaBeginning>();
        luaBeginning.luaFileName = "Main";
        luaBeginning.luaFunctionName = "Begin";

        Player.Run();
    }
}
