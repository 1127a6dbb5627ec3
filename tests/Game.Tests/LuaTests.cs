/*
 * Tests Lua code run through LuaController, using files written into a temporary
 * StreamingAssets/Lua folder. Scene() resets the Player, picks a new data path, writes each file
 * as Lua/<name>.lua and adds a LuaController. One test has LuaBeginning wait for
 * GameController.checkedForUpdate, and another has LuaBeginTest run its file on start. The others
 * check that each listed CallProperty type is reachable from Lua and that the bridge components
 * forward Unity messages to Lua handlers until removed. The last three confirm that unlisted enum
 * values change nothing and that LuaCallMono runs named animation events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

// Lua (LuaController, LuaBeginning, LuaBeginTest, StructHelper, CallProperty) and Lua event bridges.
public class LuaTests
{
    // A fresh scene with a LuaController, and these Lua files in a temporary StreamingAssets/Lua.
    static LuaController Scene(params (string name, string code)[] files)
    {
        Player.Reset();
        // A new GUID-named data path per test means only that test's Lua files exist.
        Application.SetDataPath(Path.Combine(Path.GetTempPath(), "LuaTests" + Guid.NewGuid().ToString("N")));
        foreach (var (name, code) in files)
        {
            // A name like "Scene/Begin" becomes Lua/Scene/Begin.lua, so the subfolder is created
            // before writing.
            string path = Path.Combine(Application.streamingAssetsPath, "Lua", name + ".lua");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, code);
        }
        return new GameObject("LuaController").AddComponent<LuaController>();
    }

    [Fact]
    public void LuaBeginningRunsItsFunctionOnceTheUpdateIsChecked()
    {
        LuaController lua = Scene(("Scene/Begin", @"frames = 0
function Begin()
    local go = CS.UnityEngine.GameObject('FromLua')
    go:AddComponent(typeof(CS.UnityLifeFuncLua)):AddOrRemoveLifeAction(CS.LifeFunc_Type.Update, function() frames = frames + 1 end)
    CS.LuaController.GetInstance():DoLuaFile('Scene/Other')
    CS.UnityEngine.GameObject.Destroy(CS.UnityEngine.GameObject.Find('Old'))
end"), ("Scene/Other", "other = true"));
        // Init runs before any component that reaches the controller through GetInstance.
        lua.Init();
        var game = new GameObject("GameController").AddComponent<GameController>();
        game.enabled = false; // its Start shows the download panel, not used here
        var beginning = new GameObject("LuaBeginning").AddComponent<LuaBeginning>();
        beginning.luaFileName = "Scene/Begin";
        beginning.luaFunctionName = "Begin";
        new GameObject("Old");
        // Three frames pass while checkedForUpdate is false, and Begin must not have run.
        for (int i = 0; i < 3; i++) Player.Frame();
        Assert.Null(GameObject.Find("FromLua"));

        game.checkedForUpdate = true;
        // Reaching frames >= 2 shows the Update action added from Lua runs each frame, not once.
        Assert.True(Player.RunUntil(() => lua.Global.Get<int>("frames") >= 2, 5));
        Assert.NotNull(GameObject.Find("FromLua"));
        Assert.True(lua.Global.Get<bool>("other"));
        // Old is gone, destroyed from Lua inside Begin.
        Assert.Null(GameObject.Find("Old"));
    }

    [Fact]
    public void LuaBeginTestRunsItsFileWhichCopiesStructsAndHandlesClicks()
    {
        // GetStruct hands back a copy: setting copy.x to 10 leaves v.x at 1, so the print gives "1
        // 10". Lua print output lands in Debug.Lines prefixed "LUA: ".
        Scene(("LuaBeginTest", @"local v = CS.UnityEngine.Vector3(1, 2, 3)
local copy = CS.StructHelper.GetStruct(v)
copy.x = 10
print(v.x .. ' ' .. copy.x)
local button = CS.UnityEngine.GameObject.Find('Go'):GetComponent(typeof(CS.UnityEngine.UI.Button))
button.onClick:AddListener(function() clicks = (clicks or 0) + 1 end)"));
        new GameObject("Go", typeof(RectTransform)).AddComponent<Button>();
        // No file name is set; the file run is LuaBeginTest.lua, named as the component and its
        // object are.
        new GameObject("LuaBeginTest").AddComponent<LuaBeginTest>();
        Player.Frame();
        Assert.Contains("LUA: 1 10", Debug.Lines);
        // Click returns true when the button was found and clicked, and the Lua listener counts it
        // once.
        Assert.True(Player.Click("Go"));
        Assert.Equal(1, LuaController.GetInstance().Global.Get<int>("clicks"));
    }

    [Fact]
    public void EveryTypeInCallPropertyListsWorksFromLua()
    {
        // TypeOf walks CS one dotted part at a time, so "UnityEngine.Vector3" resolves to
        // CS.UnityEngine.Vector3. The coroutine is a plain Lua table whose MoveNext comes through
        // the metatable's __index.
        LuaController lua = Scene(("Types", @"function TypeOf(name) local t = CS for part in name:gmatch('[^.]+') do t = t[part] end return typeof(t) end
steps = 0
local stepper = {MoveNext = function(self) steps = steps + 1 return steps < 3 end}
CS.LuaController.GetInstance():StartCoroutine(setmetatable({}, {__index = stepper}))"));
        lua.Init();
        lua.DoLuaFile("Types");
        var typeOf = lua.Global.Get<Func<string, Type>>("TypeOf");
        foreach (Type type in CallProperty.luaCallCSharpList)
            Assert.Equal(type, typeOf(type.FullName));
        var get = typeof(XLua.LuaTable).GetMethod("Get");
        // Each delegate type listed for C#-calls-Lua must be producible from the Lua function
        // TypeOf through LuaTable.Get.
        foreach (Type type in CallProperty.csharpCallLuaList.FindAll(t => typeof(Delegate).IsAssignableFrom(t)))
            Assert.IsAssignableFrom(type, get.MakeGenericMethod(type).Invoke(lua.Global, new object[] { "TypeOf" }));
        // Steps is 1 before the first Frame, so StartCoroutine runs one MoveNext at once. Each
        // later frame adds one until MoveNext returns false at 3, and the fourth check still sees
        // 3.
        for (int frame = 1; frame <= 4; frame++, Player.Frame())
            Assert.Equal(Math.Min(frame, 3), lua.Global.Get<int>("steps"));
    }

    [Fact]
    public void BridgesRunLuaHandlersForTheirMessagesUntilRemoved()
    {
        // Each count(k) closure adds one to n[k]. The handlers live in table h, so Bind(go, false)
        // passes the same function references it added with true.
        LuaController lua = Scene(("Bridges", @"n = {}
local function count(k) return function() n[k] = (n[k] or 0) + 1 end end
local h = {update = count('update'), down = count('down'), trigger = count('trigger'), click = count('click'), focus = count('focus'), stopped = count('stopped'), destroy = count('destroy')}
function Bind(go, add)
    go:GetComponent(typeof(CS.UnityLifeFuncLua)):AddOrRemoveLifeAction(CS.LifeFunc_Type.Update, h.update, add)
    go:GetComponent(typeof(CS.UnityLifeFuncLua)):AddOrRemoveLifeAction(CS.LifeFunc_Type.Destroy, h.destroy, add)
    go:GetComponent(typeof(CS.UnityMouseFuncLua)):AddOrRemoveMouseAction(CS.MouseFunc_Type.OnMouseDown, h.down, add)
    go:GetComponent(typeof(CS.UnityCollisionTriggerFuncLua)):AddOrRemoveTriggerAction(CS.CollisionTriggerFunc_Type.OnTriggerEnter, h.trigger, add)
    go:GetComponent(typeof(CS.UnityEventTriggerFuncLua)):AddOrRemoveEventTriggerActionWithPointerEventData(CS.UnityEngine.EventSystems.EventTriggerType.PointerClick, h.click, add)
    go:GetComponent(typeof(CS.UnityOtherFuncLua)):AddOrRemoveApplicationFocusAction(h.focus, add)
    go:GetComponent(typeof(CS.UnityParticleFuncLua)):AddOrRemoveParticleAction(CS.UnityParticleFuncLua.ParticleFunc_Type.OnParticleSystemStopped, h.stopped, add)
end"));
        lua.Init();
        lua.DoLuaFile("Bridges");
        var go = new GameObject("Bridged");
        go.AddComponent<UnityLifeFuncLua>();
        go.AddComponent<UnityMouseFuncLua>();
        go.AddComponent<UnityCollisionTriggerFuncLua>();
        var trigger = go.AddComponent<UnityEventTriggerFuncLua>();
        go.AddComponent<UnityOtherFuncLua>();
        go.AddComponent<UnityParticleFuncLua>();
        var other = new GameObject("Other").AddComponent<Collider>();
        // One frame for the Update action, then one of each message the bridges handle.
        void Play()
        {
            Player.Frame();
            go.SendMessage("OnMouseDown");
            go.SendMessage("OnTriggerEnter", other);
            // OnPointerClick is called directly because nothing here routes pointer events.
            trigger.OnPointerClick(new PointerEventData(null));
            go.SendMessage("OnApplicationFocus", true);
            go.SendMessage("OnParticleSystemStopped");
        }
        var bind = lua.Global.Get<Action<GameObject, bool>>("Bind");
        bind(go, true);
        Play();
        Play();
        // After removal the third Play adds nothing, so each count stays at 2.
        bind(go, false);
        Play();
        var counts = lua.Global.Get<Dictionary<string, int>>("n");
        foreach (string k in new[] { "update", "down", "trigger", "click", "focus", "stopped" })
            Assert.Equal(2, counts[k]);
        // The destroy handler was removed before the object was destroyed, so it never ran.
        Assert.False(counts.ContainsKey("destroy"));
        // With no render-image handler the camera image still reaches its destination.
        var (image, screen, pixel) = (new RenderTexture(1, 1, 0), new RenderTexture(1, 1, 0), new Texture2D(1, 1));
        pixel.SetPixels(new[] { Color.red });
        Graphics.Blit(pixel, image);
        // OnRenderImage is not public, so it is called through reflection, with no render-image
        // handler bound.
        typeof(UnityOtherFuncLua).GetMethod("OnRenderImage", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(go.GetComponent<UnityOtherFuncLua>(), new object[] { image, screen });
        pixel.SetPixels(new[] { Color.blue });
        // Making screen active makes ReadPixels read it; the red pixel it finds proves the source
        // was copied into the destination.
        RenderTexture.active = screen;
        pixel.ReadPixels(new Rect(0, 0, 1, 1), 0, 0);
        Assert.Equal(Color.red, pixel.GetPixels()[0]);
        bind(go, true);
        UnityEngine.Object.Destroy(go);
        Player.Frame();
        // Rebound just before Destroy, the destroy handler runs once on the next frame.
        Assert.Equal(1, lua.Global.Get<Dictionary<string, int>>("n")["destroy"]);
    }

    [Fact]
    public void TypesTheSwitchDoesNotListChangeNothing()
    {
        Player.Reset();
        var go = new GameObject("Bridged");
        var life = go.AddComponent<UnityLifeFuncLua>();
        var collisions = go.AddComponent<UnityCollisionTriggerFuncLua>();
        int calls = 0;
        // 99 names no LifeFunc_Type case, and each call below pairs a method with the other kind
        // of event, so none of the handlers is ever registered.
        life.AddOrRemoveLifeAction((LifeFunc_Type)99, () => calls++);
        collisions.AddOrRemoveCollisionAction(CollisionTriggerFunc_Type.OnTriggerEnter, c => calls++);
        collisions.AddOrRemoveTriggerAction(CollisionTriggerFunc_Type.OnCollisionEnter, c => calls++);
        Player.Frame();
        // DontRequireReceiver keeps a null collider argument from turning into a missing-receiver
        // error.
        go.SendMessage("OnTriggerEnter", null, SendMessageOptions.DontRequireReceiver);
        go.SendMessage("OnCollisionEnter", new Collision());
        Assert.Equal(0, calls);
    }

    [Fact]
    public void LuaCallMonoRunsNamedAnimationEventsAndRejectsUnknownOnes()
    {
        Player.Reset();
        var mono = new GameObject("Animated").AddComponent<LuaCallMono>();
        int jumps = 0;
        mono.AddOrRemoveAnimationClipEvent("Jump", () => jumps++);
        // SendMessage reaches the method by name, as an animation event does.
        mono.SendMessage("ExecuteAnimationEvent", "Jump");
        Assert.Equal(1, jumps);
        // An unregistered name throws KeyNotFoundException instead of being ignored.
        Assert.Throws<KeyNotFoundException>(() => mono.ExecuteAnimationEvent("Fall"));
    }
}
