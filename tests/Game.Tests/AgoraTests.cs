// Voice chat, screen sharing: AgoraController as the game joins it (GameController's Agora settings,
// the Lua join callback), on the in-process Agora stand-in; a second engine plays a remote user.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Agora.Rtc;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Drives AgoraController against the in-process RtcEngine. Each test calls Join, which resets the
/// static engine lists and Player, writes a Lua file defining the join callback, and builds
/// LuaController, GameController and AgoraController. LuaController and GameController exist before
/// AgoraController.Init, which the checks on the Lua counter and on the GameController link rely
/// on. The test then acts as a second client through Remote and checks engine state, Unity
/// components and the controller's callbacks.
/// </summary>
public class AgoraTests
{
    static AgoraController Join(string channel)
    {
        // Player and the RtcEngine lists are static and shared by both tests, so each Join starts
        // with no devices, capture sources or channel members.
        Player.Reset();
        RtcEngine.PlaybackDevices.Clear();
        RtcEngine.RecordingDevices.Clear();
        RtcEngine.ScreenCaptureSources.Clear();
        RtcEngine.Members.Clear();
        // A fixed folder under the temp path becomes the data path. The Lua file is read from its
        // StreamingAssets/Lua folder and counts AgoraControllerJoinChannelCallback calls in the
        // global joined.
        string data = Path.Combine(Path.GetTempPath(), "h5_agora_Data");
        Directory.CreateDirectory(Path.Combine(data, "StreamingAssets", "Lua"));
        File.WriteAllText(Path.Combine(data, "StreamingAssets", "Lua", "Agora.lua"), "joined = 0 function AgoraControllerJoinChannelCallback() joined = joined + 1 end");
        Application.SetDataPath(data);
        LuaController lua = new GameObject("LuaController").AddComponent<LuaController>();
        lua.Init();
        lua.DoLuaFile("Agora");
        GameController game = new GameObject("GameController").AddComponent<GameController>();
        // The Agora settings are set before AgoraController.Init. 100007 is the voice uid and
        // 1000007 the screen share uid that both tests check.
        game.agoraAppId = "app";
        game.agoraChannelName = channel;
        game.agoraUid = 100007;
        game.agoraScreenShareUid = 1000007;
        game.enabled = false;
        AgoraController agora = new GameObject("AgoraController").AddComponent<AgoraController>();
        agora.Init();
        return agora;
    }

    static IRtcEngineEx Remote()
    {
        // The second engine uses the same app id, and its joins and speech reach the controller's
        // engine through the shared static channel state.
        IRtcEngineEx remote = RtcEngine.CreateAgoraRtcEngineEx();
        remote.Initialize(new RtcEngineContext("app", 0, 0, 0, 0));
        return remote;
    }

    [Fact]
    public void VoiceChat()
    {
        AgoraController agora = Join("voice");
        IRtcEngineEx engine = agora.GetRtcEngineEx();
        Assert.Same(agora, GameController.GetInstance().agoraController);
        // The Lua callback ran exactly once when Init joined the channel.
        Assert.Equal(1, LuaController.GetInstance().Global.Get<int>("joined"));
        ChannelMember me = RtcEngine.Members.Single(m => m.Engine == engine);
        Assert.Equal(100007u, me.Connection.localUid);
        // The join options and the engine both hold the broadcaster role. Local audio and video
        // start off, and all remote streams start muted.
        Assert.Equal((CLIENT_ROLE_TYPE.CLIENT_ROLE_BROADCASTER, CLIENT_ROLE_TYPE.CLIENT_ROLE_BROADCASTER), (me.Options.clientRoleType.GetValue(), engine.ClientRole));
        Assert.False(engine.LocalAudioEnabled || engine.LocalVideoEnabled);
        Assert.True(engine.AllRemoteAudioMuted && engine.AllRemoteVideoMuted);

        // The expected 150, 60, 60 shows the mixing volume following AllVolume (60), not
        // StreamingVolume (30). With no remote share user yet, no per-user playback volume is set.
        agora.OnSettingValueChange("MicVolume", 150);
        agora.OnSettingValueChange("AllVolume", 60);
        agora.OnSettingValueChange("StreamingVolume", 30);
        agora.OnSettingValueChange("Brightness", 5);
        Assert.Equal(new[] { 150, 60, 60 }, new[] { engine.RecordingSignalVolume, engine.PlaybackSignalVolume, engine.AudioMixingVolume });
        Assert.Empty(engine.UserPlaybackSignalVolume);

        IRtcEngineEx remote = Remote();
        remote.JoinChannel("", "voice", 8, new ChannelMediaOptions());
        var heard = new List<(int, int)>();
        agora.onAudioVolumeIndication = (uid, volume) => heard.Add((uid, volume));
        // Local audio is disabled and all remote audio is muted, so neither speaker produces a
        // volume indication.
        RtcEngine.Speak("voice", 8, 100);
        RtcEngine.Speak("voice", 100007, 100);
        Assert.Empty(heard);
        agora.EnableLocalAudio(true);
        agora.MuteRemoteAudioStream(8, false);
        // Once local audio is on and uid 8 is unmuted, the list holds one entry for uid 8 (100,
        // not the later 40) and one for the local uid: 75 after speaking at 50.
        RtcEngine.Speak("voice", 8, 100);
        RtcEngine.Speak("voice", 8, 40);
        RtcEngine.Speak("voice", 100007, 50);
        Assert.Equal(new[] { (8, 100), (100007, 75) }, heard);
        agora.MuteLocalAudioStream(true);
        agora.MuteAllRemoteAudioStreams(false);
        agora.MuteAllRemoteVideoStreams(false);
        agora.MuteRemoteVideoStream(8, true);
        Assert.True(engine.LocalAudioMuted && engine.RemoteVideoMuted[8]);
        Assert.False(engine.AllRemoteAudioMuted || engine.AllRemoteVideoMuted);

        // No recording device is added, so that dropdown stays empty, while the playback dropdown
        // lists both names in the order they were added.
        RtcEngine.PlaybackDevices.Add(new DeviceInfo { deviceName = "Speakers", deviceId = "p1" });
        RtcEngine.PlaybackDevices.Add(new DeviceInfo { deviceName = "Headset", deviceId = "p2" });
        agora.audioPlaybackDeviceSelect = new GameObject("Playback").AddComponent<Dropdown>();
        agora.audioRecordingDeviceSelect = new GameObject("Recording").AddComponent<Dropdown>();
        agora.GetAudioPlaybackDevice();
        agora.GetAudioRecordingDevice();
        Assert.Equal(new[] { "Speakers", "Headset" }, agora.audioPlaybackDeviceSelect.options.Select(o => o.text));
        Assert.Empty(agora.audioRecordingDeviceSelect.options);
        // Selecting index 1 makes p2 the current playback device, and listing the devices again
        // keeps index 1 rather than resetting it.
        agora.audioPlaybackDeviceSelect.value = 1;
        string id = null, name = null;
        agora.GetAudioDeviceManager().GetPlaybackDeviceInfo(ref id, ref name);
        Assert.Equal("p2", id);
        agora.GetAudioPlaybackDevice();
        Assert.Equal(1, agora.audioPlaybackDeviceSelect.value);

        // Leaving removes this engine from the channel members, and destroying the controller's
        // GameObject disposes the engine.
        agora.LeaveChannel();
        Assert.DoesNotContain(RtcEngine.Members, m => m.Engine == engine);
        Object.DestroyImmediate(agora.gameObject);
        Assert.True(engine.Disposed);
    }

    [Fact]
    public void ScreenSharing()
    {
        AgoraController agora = Join("share");
        IRtcEngineEx engine = agora.GetRtcEngineEx();
        // The window id 5000000000 does not fit a 32-bit int, yet the label keeps it whole. Labels
        // read type: name-title | id.
        var window = new ScreenCaptureSourceInfo { type = ScreenCaptureSourceType.ScreenCaptureSourceType_Window, sourceId = 5000000000, sourceName = "notepad", sourceTitle = "a.txt" };
        var display = new ScreenCaptureSourceInfo { type = ScreenCaptureSourceType.ScreenCaptureSourceType_Screen, sourceId = 2, sourceName = "Display", sourceTitle = "1" };
        RtcEngine.ScreenCaptureSources.AddRange(new[] { window, display });
        agora.screen2D = new GameObject("Screen2D").transform;
        agora.screen3D = new GameObject("Screen3D").transform;
        agora.screenShareBaseTransformList = new List<ScreenShareBaseTransform>();
        // There are two slots, each with a 2D and a 3D parent. Slot i sits at x = i and is 160x90,
        // so maximumShare 2 fits the local share plus one remote share.
        for (int i = 0; i < 2; i++)
        {
            Transform slot2D = new GameObject("Slot2D").transform, slot3D = new GameObject("Slot3D").transform;
            slot2D.SetParent(agora.screen2D);
            slot3D.SetParent(agora.screen3D);
            agora.screenShareBaseTransformList.Add(new ScreenShareBaseTransform { _2DScreenTransform = slot2D, _3DScreenTransform = slot3D, _2DLocalPosition = new Vector3(i, 0, 0), _2DLocalScale = Vector3.one, _2DSizeDelta = new Vector2(160, 90) });
        }
        agora.maximumShare = 2;
        agora.is3DShare = 0;
        agora.windowIdSelectDD = new GameObject("Windows").AddComponent<Dropdown>();
        var made = new List<int>();
        var mine = new List<int>();
        var offline = new List<int>();
        agora.onMakeVideoViewCallback = s => made.Add(s.screenShareUId);
        agora.onMyScreenShareJoinCallback = s => mine.Add(s.screenShareUId);
        // The offline callback can receive null; it is recorded as 0 and filtered out in the
        // asserts.
        agora.onScreenShareOffLineCallback = s => offline.Add(s == null ? 0 : s.screenShareUId);

        agora.PrepareScreenCaptureBtn();
        Assert.Equal(new[] { "ScreenCaptureSourceType_Window: notepad-a.txt | 5000000000", "ScreenCaptureSourceType_Screen: Display-1 | 2" }, agora.windowIdSelectDD.options.Select(o => o.text));
        // With the dropdown at index 0, the window is captured with loopback audio. A view named
        // after uid 1000007 gets the slot size, a RawImage, and a VideoSurface for the local
        // primary screen (uid 0).
        agora.StartShare();
        Assert.Same(window, engine.ScreenCapture);
        Assert.True(engine.LoopbackRecording);
        Transform view = FindChildGameObject.FindChildRecursively(agora.screen2D, "1000007");
        Assert.Equal(new Vector2(160, 90), ((RectTransform)view).sizeDelta);
        Assert.True(view.GetComponent<RawImage>());
        VideoSurface surface = view.GetComponent<VideoSurface>();
        Assert.Equal((0u, "share", VIDEO_SOURCE_TYPE.VIDEO_SOURCE_SCREEN_PRIMARY), (surface.Uid, surface.ChannelId, surface.SourceType));
        Assert.Equal(new[] { 1000007 }, made);
        Assert.Equal(new[] { 1000007 }, mine);

        IRtcEngineEx remote = Remote();
        // Only two slots exist, so 2000001 takes the second and 2000002 gets no view and no list
        // entry. The share user's playback volume starts at 0.
        remote.JoinChannelEx("", new RtcConnection("share", 2000001), new ChannelMediaOptions());
        remote.JoinChannelEx("", new RtcConnection("share", 2000002), new ChannelMediaOptions());
        Assert.Equal(new[] { 1000007, 2000001 }, agora.currentScreenShareUIdList);
        Assert.Equal(new[] { 1000007, 2000001 }, made);
        Assert.Equal(0, engine.UserPlaybackSignalVolume[2000001]);
        // StreamingVolume also sets the per-user playback volume of uid 100007: first 0, then 60.
        agora.OnSettingValueChange("StreamingVolume", 0);
        Assert.Equal(0, engine.UserPlaybackSignalVolume[100007]);
        agora.OnSettingValueChange("StreamingVolume", 60);
        Assert.Equal(60, engine.UserPlaybackSignalVolume[100007]);
        view = FindChildGameObject.FindChildRecursively(agora.screen2D, "2000001");
        Assert.Equal(new Vector3(1, 0, 0), view.localPosition);
        Assert.Equal(VIDEO_SOURCE_TYPE.VIDEO_SOURCE_REMOTE, view.GetComponent<VideoSurface>().SourceType);
        Assert.Null(FindChildGameObject.FindChildRecursively(agora.screen2D, "2000002"));
        // A 1920x1080 frame scales the view's height by 1080 / 1920 = 0.5625 against the slot's
        // unit scale.
        view.GetComponent<VideoSurface>().DeliverFrame(1920, 1080);
        Assert.Equal(0.5625f, view.localScale.y, 4);

        // Picking index 1 while a share is running does not switch the source; the window stays
        // captured.
        agora.windowIdSelectDD.value = 1;
        agora.StartShare();
        Assert.Same(window, engine.ScreenCapture);

        // When the remote share leaves, the offline callback fires for 2000001, the uid is dropped
        // from the list, and slot 1 goes back to uid 0.
        remote.LeaveChannelEx(new RtcConnection("share", 2000001));
        Assert.Equal(new[] { 2000001 }, offline.Where(u => u != 0));
        Assert.Equal(new[] { 1000007 }, agora.currentScreenShareUIdList);
        Assert.Equal(0, agora.screenShareBaseTransformList[1].screenShareUId);
        // Switching to 3D moves the local view from screen2D to screen3D. The checks run after
        // Player.Frame.
        agora.is3DShare = 1;
        agora.ChangeVideoView();
        Player.Frame();
        Assert.Null(FindChildGameObject.FindChildRecursively(agora.screen2D, "2000001"));
        Assert.Null(FindChildGameObject.FindChildRecursively(agora.screen2D, "1000007"));
        Assert.NotNull(FindChildGameObject.FindChildRecursively(agora.screen3D, "1000007"));

        // Stopping ends capture and loopback and reports the local share offline. ChangeVideoView
        // then hides every 2D slot.
        agora.StopShare();
        Assert.Null(engine.ScreenCapture);
        Assert.False(engine.LoopbackRecording);
        Assert.Equal(new[] { 2000001, 1000007 }, offline.Where(u => u != 0));
        agora.ChangeVideoView();
        Assert.All(agora.screenShareBaseTransformList, s => Assert.False(s._2DScreenTransform.gameObject.activeSelf));

        // Index 1 is still selected, so the next start captures the display at 30 fps.
        agora.StartShare();
        Assert.Same(display, engine.ScreenCapture);
        Assert.Equal(30, engine.ScreenCaptureParameters.frameRate);
        agora.StopShare();
        // An id part that is not a number makes the parse throw. The test expects the
        // FormatException message in Debug.Lines, no capture, and no share connection in the
        // channel.
        agora.windowIdSelectDD.options[1].text = "ScreenCaptureSourceType_Window: gone | x";
        agora.StartShare();
        Assert.Null(engine.ScreenCapture);
        Assert.Contains("Input string was not in a correct format.", Debug.Lines);
        Assert.DoesNotContain(RtcEngine.Members, m => m.Connection.localUid == 1000007);

        // A window title with '|'; a listed remote share that the share connection reports again.
        window.sourceTitle = "a | b";
        // The rebuilt labels have an extra '|' in the title, yet the window is still captured.
        // With maximumShare 3, the still-joined 2000002 is listed ahead of the local share.
        agora.PrepareScreenCaptureBtn();
        agora.maximumShare = 3;
        agora.StartShare();
        Assert.Same(window, engine.ScreenCapture);
        Assert.Equal(new[] { 2000002, 1000007 }, agora.currentScreenShareUIdList);
    }
}
