/*
 * Connects a Unity scene to an Agora RTC channel through two connections, one for the local user
 * and one for this client's screen share, and places shared screens into a fixed set of on-screen
 * slots. Init copies settings from the GameController singleton and then creates the engine, which
 * joins the main channel. The share connection is opened only by StartShare. UserEventHandler
 * receives the engine's callbacks and keeps currentScreenShareUIdList and the slot list in step,
 * treating uids above 1000000 as screen shares. AgoraVideoView builds the RawImage/VideoSurface
 * objects under the 2D or 3D root, sized from a slot's stored layout.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine;
using Agora.Rtc;

public class AgoraController : MonoBehaviour
{
    /// <summary>
    /// Inspector values for these five fields are replaced by the GameController values when Init
    /// runs.
    /// </summary>
    public string agoraAppId;
    public string agoraChannelName;
    public string agoraToken;
    public int agoraUid;
    /// <summary>
    /// The event handler tells the two connections apart by value: a local uid below 1000000 is the
    /// main connection, above 1000000 the share connection, and exactly 1000000 matches neither
    /// branch.
    /// </summary>
    public int agoraScreenShareUid;

    /// <summary>
    /// Null until Init runs; several methods below check for null, while the wrappers,
    /// OnSettingValueChange and Dispose use it directly.
    /// </summary>
    IRtcEngineEx rtcEngineEx;
    IAudioDeviceManager audioDeviceManager;
    [HideInInspector] public Dropdown audioPlaybackDeviceSelect;
    [HideInInspector] public Dropdown audioRecordingDeviceSelect;
    DeviceInfo[] audioPlaybackDeviceInfos;
    DeviceInfo[] audioRecordingDeviceInfos;
    /// <summary>
    /// Rebuilt on each device enumeration; Dictionary.Add throws ArgumentException if two devices
    /// report the same name.
    /// </summary>
    Dictionary<string, string> audioPlaybackDeviceNameId = new Dictionary<string, string>();
    Dictionary<string, string> audioRecordingDeviceNameId = new Dictionary<string, string>();

    public Transform screen2D;
    public Transform screen3D;
    /// <summary>
    /// 最大共享数
    /// </summary>
    public int maximumShare;
    /// <summary>
    /// Each entry is a display slot whose screenShareUId of 0 marks it free; the handlers claim a
    /// slot by writing a uid into it and free it by writing 0 back.
    /// </summary>
    public List<ScreenShareBaseTransform> screenShareBaseTransformList;

    /// <summary>
    /// 1 places video views under the 3D roots; any other value places them under the 2D roots.
    /// </summary>
    public int is3DShare = 1;
    /// <summary>
    /// 当前共享的人的UID
    /// </summary>
    public List<int> currentScreenShareUIdList = new List<int>();
    public Dropdown windowIdSelectDD;

    /// <summary>
    /// Called with (uid, volume) only for speakers above volume 40, with uid 0 replaced by
    /// agoraUid.
    /// </summary>
    public Action<int, int> onAudioVolumeIndication = null;
    public Action<ScreenShareBaseTransform> onMakeVideoViewCallback = null;
    public Action<ScreenShareBaseTransform> onMyScreenShareJoinCallback = null;
    public Action<ScreenShareBaseTransform> onScreenShareOffLineCallback = null;

    #region 初始化引擎
    /// <summary>
    /// The controller registers itself with GameController first, then copies the connection
    /// settings; the engine is created last because joining the channel needs those settings.
    /// </summary>
    public void Init()
    {
        SingletonMonobehaviour<GameController>.GetInstance().agoraController = this;

        agoraAppId = SingletonMonobehaviour<GameController>.GetInstance().agoraAppId;
        agoraChannelName = SingletonMonobehaviour<GameController>.GetInstance().agoraChannelName;
        agoraToken = SingletonMonobehaviour<GameController>.GetInstance().agoraToken;
        agoraUid = SingletonMonobehaviour<GameController>.GetInstance().agoraUid;
        agoraScreenShareUid = SingletonMonobehaviour<GameController>.GetInstance().agoraScreenShareUid;

        InitrtcEngineEx();
    }

    void Update()
    {
        PermissionHelper.RequestMicrophontPermission();
    }

    /// <summary>
    /// The engine starts with local capture off and every remote stream muted, so nothing is heard
    /// or seen until the wrapper methods below turn streams on; the main channel is joined as the
    /// last step.
    /// </summary>
    void InitrtcEngineEx()
    {
        rtcEngineEx = RtcEngine.CreateAgoraRtcEngineEx();
        rtcEngineEx.Initialize(new RtcEngineContext(agoraAppId, 0, CHANNEL_PROFILE_TYPE.CHANNEL_PROFILE_LIVE_BROADCASTING, AUDIO_SCENARIO_TYPE.AUDIO_SCENARIO_DEFAULT, AREA_CODE.AREA_CODE_GLOB));

        rtcEngineEx.InitEventHandler(new UserEventHandler(this));

        rtcEngineEx.EnableSoundPositionIndication(true);
        // Volume reports arrive every 500 ms and are passed on by
        // UserEventHandler.OnAudioVolumeIndication.
        rtcEngineEx.EnableAudioVolumeIndication(500, 3, false);

        rtcEngineEx.SetClientRole(CLIENT_ROLE_TYPE.CLIENT_ROLE_BROADCASTER);
        rtcEngineEx.EnableLocalVideo(false);
        rtcEngineEx.EnableLocalAudio(false);

        rtcEngineEx.MuteAllRemoteVideoStreams(true);
        rtcEngineEx.MuteAllRemoteAudioStreams(true);

        rtcEngineEx.AdjustRecordingSignalVolume(100);
        rtcEngineEx.AdjustPlaybackSignalVolume(100);
        rtcEngineEx.AdjustAudioMixingVolume(100);

        // Kept for the device enumeration and selection methods further down.
        audioDeviceManager = rtcEngineEx.GetAudioDeviceManager();

        JoinChannel();
    }

    /// <summary>
    /// valueName is matched against fixed strings, and unknown names are ignored. For MicVolume,
    /// StreamingVolume and AllVolume, the value is passed to the engine unchanged.
    /// </summary>
    public void OnSettingValueChange(string valueName, int value)
    {
        switch (valueName)
        {
            case "MicVolume":
                rtcEngineEx.AdjustRecordingSignalVolume(value);
                break;
            case "StreamingVolume":
                if (currentScreenShareUIdList.Count > 0)
                {
                    // The adjusted uid is logged before use; for example a share uid of 1000005
                    // gives 100005.
                    Debug.LogWarning(currentScreenShareUIdList[0] - 900000);
                    
                    // Only the first listed share is adjusted. Convert.ToUInt32 throws
                    // OverflowException when the difference is negative, that is for a uid below
                    // 900000.
                    rtcEngineEx.AdjustUserPlaybackSignalVolume(Convert.ToUInt32(currentScreenShareUIdList[0] - 900000), value);
                }
                break;
            case "AllVolume":
                rtcEngineEx.AdjustPlaybackSignalVolume(value);
                rtcEngineEx.AdjustAudioMixingVolume(value);
                break;
        }
    }

    /// <summary>
    /// 是否开启本地音频
    /// </summary>
    /// <param name="enable"></param>
    public int EnableLocalAudio(bool enable)
    {
        // Each of these wrappers returns the engine's result code unchanged and fails with a
        // NullReferenceException if called before Init.
        return GetRtcEngineEx().EnableLocalAudio(enable);
    }

    /// <summary>
    /// 单个是否开启语音
    /// </summary>
    /// <param name="uId"></param>
    /// <param name="mute"></param>
    public int MuteRemoteAudioStream(uint uId, bool mute)
    {
        return GetRtcEngineEx().MuteRemoteAudioStream(uId, mute);
    }

    /// <summary>
    /// 全部是否开启语音
    /// </summary>
    /// <param name="mute"></param>
    public int MuteAllRemoteAudioStreams(bool mute)
    {
        return GetRtcEngineEx().MuteAllRemoteAudioStreams(mute);
    }

    /// <summary>
    /// 单个是否开启视频
    /// </summary>
    /// <param name="uId"></param>
    /// <param name="mute"></param>
    public int MuteRemoteVideoStream(uint uId, bool mute)
    {
        return GetRtcEngineEx().MuteRemoteVideoStream(uId, mute);
    }

    /// <summary>
    /// 全部是否开启视频
    /// </summary>
    /// <param name="mute"></param>
    public int MuteAllRemoteVideoStreams(bool mute)
    {
        return GetRtcEngineEx().MuteAllRemoteVideoStreams(mute);
    }

    /// <summary>
    /// 单个是否开启本地麦
    /// </summary>
    /// <param name="mute"></param>
    public int MuteLocalAudioStream(bool mute)
    {
        return GetRtcEngineEx().MuteLocalAudioStream(mute);
    }

    public void OnAudioVolumeIndication(int uId, int volume)
    {
        onAudioVolumeIndication?.Invoke(uId, volume);
    }

    /// <summary>
    /// 获取播放设备信息
    /// </summary>
    public void GetAudioPlaybackDevice()
    {
        // Old names and options are cleared so that re-enumeration does not hit duplicate keys or
        // append to the old list.
        audioPlaybackDeviceNameId.Clear();
        audioPlaybackDeviceSelect.ClearOptions();

        audioPlaybackDeviceInfos = audioDeviceManager.EnumeratePlaybackDevices();

        List<Dropdown.OptionData> optionDatas = new List<Dropdown.OptionData>();
        for (int i = 0; i < audioPlaybackDeviceInfos.Length; i++)
        {
            optionDatas.Add(new Dropdown.OptionData(audioPlaybackDeviceInfos[i].deviceName));
            audioPlaybackDeviceNameId.Add(audioPlaybackDeviceInfos[i].deviceName, audioPlaybackDeviceInfos[i].deviceId);
        }
        audioPlaybackDeviceSelect.AddOptions(optionDatas);

        //添加监听选择
        audioPlaybackDeviceSelect.onValueChanged.AddListener(delegate
        {
            SelectAudioPlaybackDevice(audioPlaybackDeviceSelect.value);
        });

        // With no devices there is nothing to preselect, so the dropdown stays empty.
        if (audioPlaybackDeviceSelect.options.Count <= 0)
        {
            return;
        }

        //显示系统默认播放设备
        string deviceName = null;
        string deviceId = null;
        audioDeviceManager.GetPlaybackDeviceInfo(ref deviceName, ref deviceId);

        // GetPlaybackDeviceInfo fills the id first and the name second, so deviceId here holds the
        // name that the option text shows. When nothing matches, GetDropdownValue falls back to index 0.
        audioPlaybackDeviceSelect.value = GetDropdownValue(optionDatas, deviceId);
    }

    /// <summary>
    /// Setting面板上调用 选择播放设备
    /// </summary>
    /// <param name="audioPlaybackDeviceSelectValue"></param>
    public void SelectAudioPlaybackDevice(int audioPlaybackDeviceSelectValue)
    {
        // The index must be within the current options, or this throws
        // ArgumentOutOfRangeException.
        string deviceOption = audioPlaybackDeviceSelect.options[audioPlaybackDeviceSelectValue].text;

        if (string.IsNullOrEmpty(deviceOption))
        {
            return;
        }

        // Throws KeyNotFoundException if the option text is not a key, for example if the options
        // were changed outside GetAudioPlaybackDevice.
        string deviceId = audioPlaybackDeviceNameId[deviceOption];

        audioDeviceManager.SetPlaybackDevice(deviceId);
    }

    /// <summary>
    /// 获取录制设备信息
    /// </summary>
    public void GetAudioRecordingDevice()
    {
        // Mirrors GetAudioPlaybackDevice for microphones, using its own dictionary and dropdown.
        audioRecordingDeviceNameId.Clear();
        audioRecordingDeviceSelect.ClearOptions();

        audioRecordingDeviceInfos = audioDeviceManager.EnumerateRecordingDevices();

        List<Dropdown.OptionData> optionDatas = new List<Dropdown.OptionData>();

        for (int i = 0; i < audioRecordingDeviceInfos.Length; i++)
        {
            optionDatas.Add(new Dropdown.OptionData(audioRecordingDeviceInfos[i].deviceName));
            audioRecordingDeviceNameId.Add(audioRecordingDeviceInfos[i].deviceName, audioRecordingDeviceInfos[i].deviceId);
        }
        audioRecordingDeviceSelect.AddOptions(optionDatas);

        //添加监听选择
        audioRecordingDeviceSelect.onValueChanged.AddListener(delegate
        {
            SelectAudioRecordingDevice(audioRecordingDeviceSelect.value);
        });

        //显示默认录制设备
        if (audioRecordingDeviceSelect.options.Count <= 0)
        {
            return;
        }

        //显示系统默认录制设备
        string deviceName = null;
        string deviceId = null;
        audioDeviceManager.GetRecordingDeviceInfo(ref deviceName, ref deviceId);

        // As with playback, the second ref argument is what gets compared with the option texts.
        audioRecordingDeviceSelect.value = GetDropdownValue(optionDatas, deviceId);
    }

    /// <summary>
    /// Setting面板上调用 选择录制设备
    /// </summary>
    /// <param name="audioRecordingDeviceSelectValue"></param>
    public void SelectAudioRecordingDevice(int audioRecordingDeviceSelectValue)
    {
        var deviceOption = audioRecordingDeviceSelect.options[audioRecordingDeviceSelectValue].text;

        if (string.IsNullOrEmpty(deviceOption))
        {
            return;
        }

        string deviceId = audioRecordingDeviceNameId[deviceOption];

        audioDeviceManager.SetRecordingDevice(deviceId);
    }

    /// <summary>
    /// Returns the index of the first option whose text equals contents exactly; with no match, or
    /// with contents null, the result is 0.
    /// </summary>
    int GetDropdownValue(List<Dropdown.OptionData> optionDatas, string contents)
    {
        for (int i = 0; i < optionDatas.Count; i++)
        {
            //赋值 dropdownValue
            if (optionDatas[i].text == contents)
            {
                return i;
            }
        }
        return 0;
    }

    public IRtcEngineEx GetRtcEngineEx()
    {
        return rtcEngineEx;
    }

    public IAudioDeviceManager GetAudioDeviceManager()
    {
        return audioDeviceManager;
    }
    #endregion

    #region 加入、离开频道
    /// <summary>
    /// 当前产品 本地观众都为广播角色
    /// </summary>
    public void JoinChannel()
    {
        // The main connection is a broadcaster too, although local audio and video were disabled
        // in InitrtcEngineEx.
        ChannelMediaOptions channelMediaOptions = new ChannelMediaOptions();
        channelMediaOptions.clientRoleType.SetValue(CLIENT_ROLE_TYPE.CLIENT_ROLE_BROADCASTER);//设置为广播角色  观众

        // agoraUid is cast to uint, so a negative value wraps to a large unsigned uid.
        rtcEngineEx.JoinChannel(agoraToken, agoraChannelName, (uint)agoraUid, channelMediaOptions);
    }

    public void LeaveChannel()
    {
        if (rtcEngineEx == null)
        {
            return;
        }

        rtcEngineEx.LeaveChannel();
    }

    void ScreenShareJoinChannel()
    {
        // The share connection publishes the screen track and media player tracks, separate from
        // the main connection's options.
        ChannelMediaOptions channelMediaOptions = new ChannelMediaOptions();

        channelMediaOptions.publishScreenTrack.SetValue(true);
        channelMediaOptions.enableAudioRecordingOrPlayout.SetValue(true);
        channelMediaOptions.publishMediaPlayerAudioTrack.SetValue(true);
        channelMediaOptions.publishMediaPlayerVideoTrack.SetValue(true);
        channelMediaOptions.clientRoleType.SetValue(CLIENT_ROLE_TYPE.CLIENT_ROLE_BROADCASTER);//设置为广播角色  观众

        // Loopback recording is turned on before joining so that system audio is captured along
        // with the screen.
        rtcEngineEx.EnableLoopbackRecording(true, "");
        rtcEngineEx.JoinChannelEx(agoraToken, new RtcConnection(agoraChannelName, (uint)agoraScreenShareUid), channelMediaOptions);
    }

    public void ScreenShareLeaveChannel()
    {
        if (rtcEngineEx == null)
        {
            return;
        }

        rtcEngineEx.EnableLoopbackRecording(false, "");

        // The connection is rebuilt from the same channel name and share uid used in
        // ScreenShareJoinChannel, which is what identifies it to LeaveChannelEx.
        rtcEngineEx.LeaveChannelEx(new RtcConnection(agoraChannelName, (uint)agoraScreenShareUid));
    }
    #endregion

    #region 本地共享
    /// <summary>
    /// Fills the source dropdown that StartShare reads; it must run before StartShare or the
    /// dropdown has no option to read.
    /// </summary>
    public void PrepareScreenCaptureBtn()
    {
        if (windowIdSelectDD == null || rtcEngineEx == null)
        {
            return;
        }

        windowIdSelectDD.ClearOptions();

        SIZE szThumb = new SIZE() { width = 360, height = 240 };
        SIZE szIcon = new SIZE() { width = 360, height = 240 };

        // Thumbnails and icons are requested at 360x240, and the third argument asks for screens
        // as well as windows.
        ScreenCaptureSourceInfo[] sourcesInfo = rtcEngineEx.GetScreenCaptureSources(szThumb, szIcon, true);

        // Each option text has the form "type: name-title | sourceId". StartShare splits on '|'
        // and reads the last part back as the id.
        windowIdSelectDD.AddOptions(sourcesInfo.Select(w => new Dropdown.OptionData($"{w.type}: {w.sourceName}-{w.sourceTitle} | {w.sourceId}")).ToList());
    }

    // <summary>
    // 开始共享
    // </summary>
    public void StartShare()
    {
        if (rtcEngineEx == null)
        {
            Debug.LogWarning("未能获取到RtcEngin实例...");
            return;
        }

        // The limit counts shares from all users, so a full room stops the local share before
        // capture starts.
        if (currentScreenShareUIdList.Count >= maximumShare)
        {
            Debug.LogWarning("共享人数已达上限...");
            return;
        }

        // Any running capture is stopped before the checks below, so it ends even if this call
        // then returns early.
        rtcEngineEx.StopScreenCapture();

        if (windowIdSelectDD == null)
        {
            Debug.LogWarning("未获取到窗口ID列表...");
            return;
        }

        // Reads the selected option; with no options the index is out of range and this throws.
        string windowId = windowIdSelectDD.options[windowIdSelectDD.value].text;

        if (string.IsNullOrEmpty(windowId))
        {
            return;
        }

        // Window sources are parsed as a 64-bit window id, and every other type as a 32-bit
        // display id. A parse failure is logged and the share does not start.
        if (windowId.Contains("ScreenCaptureSourceType_Window"))
        {
            try
            {
                // Takes the text after the last '|'. For an option ending in "| 12345" that is "
                // 12345", which UInt64.Parse accepts because the default number style allows
                // surrounding spaces.
                string uid = windowId.Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Last();

                rtcEngineEx.StartScreenCaptureByWindowId(UInt64.Parse(uid));
            }
            catch (System.Exception e)
            {
                Debug.Log(e.Message);
                return;
            }
        }
        else
        {
            try
            {
                uint uid = uint.Parse(windowId.Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Last());

                // The whole display is captured, since the region is a default Rectangle, at 30
                // fps with the mouse cursor.
                rtcEngineEx.StartScreenCaptureByDisplayId(uid, default(Rectangle), new ScreenCaptureParameters { captureMouseCursor = true, frameRate = 30 });
            }
            catch (System.Exception e)
            {
                Debug.Log(e.Message);
                return;
            }
        }

        // The share connection is joined only after capture started; OnJoinChannelSuccess then
        // records the share and shows it.
        ScreenShareJoinChannel();
    }

    // <summary>
    // 停止共享
    // </summary>
    public void StopShare()
    {
        // The share connection is left before capture stops; ScreenShareLeaveChannel does its own
        // null check, so the order is safe before Init.
        ScreenShareLeaveChannel();

        if (rtcEngineEx == null)
        {
            return;
        }

        rtcEngineEx.StopScreenCapture();
    }
    #endregion

    /// <summary>
    /// 销毁指定的屏幕共享窗口
    /// </summary>
    /// <param name="screenShareUidStr"></param>
    public void DestroyScreenShareObj(string screenShareUidStr)
    {
        // Views are found by GameObject name, which MakeVideoSurface sets to the uid string; only
        // the first match under each root is destroyed.
        Transform tempRemoveTransform2D = FindChildGameObject.FindChildRecursively(screen2D, screenShareUidStr);
        if (tempRemoveTransform2D != null)
        {
            Destroy(tempRemoveTransform2D.gameObject);
        }

        Transform tempRemoveTransform3D = FindChildGameObject.FindChildRecursively(screen3D, screenShareUidStr);
        if (tempRemoveTransform3D != null)
        {
            Destroy(tempRemoveTransform3D.gameObject);
        }
    }

    /// <summary>
    /// 改变渲染试图
    /// </summary>
    public void ChangeVideoView()
    {
        // With no shares the direct children of screen2D are hidden; the children of screen3D are
        // left as they are.
        if (currentScreenShareUIdList.Count == 0)
        {
            foreach (Transform item in screen2D)
            {
                item.gameObject.SetActive(false);
            }
        }

        // Rebuilds every listed share with the current is3DShare, so changing that field and then
        // calling this moves views between the 2D and 3D roots.
        for (int i = 0; i < currentScreenShareUIdList.Count; i++)
        {
            DestroyScreenShareObj(currentScreenShareUIdList[i].ToString());

            // A listed uid with no slot holding it is destroyed here but not rebuilt.
            ScreenShareBaseTransform tempScreenPosition = screenShareBaseTransformList.Find(x => x.screenShareUId == currentScreenShareUIdList[i]);
            if (tempScreenPosition != null)
            {
                // This client's share is bound as the local screen source, while other shares are
                // bound as remote user streams.
                if (currentScreenShareUIdList[i] == agoraScreenShareUid)//自己的屏幕共享
                {
                    AgoraVideoView.MakeVideoView(Convert.ToUInt32(agoraScreenShareUid), is3DShare, agoraChannelName, tempScreenPosition._2DScreenTransform, tempScreenPosition._3DScreenTransform, tempScreenPosition, VIDEO_SOURCE_TYPE.VIDEO_SOURCE_SCREEN_PRIMARY, onMakeVideoViewCallback);
                }
                else//他人屏幕共享
                {
                    AgoraVideoView.MakeVideoView(Convert.ToUInt32(currentScreenShareUIdList[i]), is3DShare, agoraChannelName, tempScreenPosition._2DScreenTransform, tempScreenPosition._3DScreenTransform, tempScreenPosition, VIDEO_SOURCE_TYPE.VIDEO_SOURCE_REMOTE, onMakeVideoViewCallback);
                }
            }
        }
    }

    public void Dispose()
    {
        rtcEngineEx.Dispose(false);
    }

    public void OnDestroy()
    {
        // The event handler is removed before leaving, so no callbacks reach this controller while
        // the channels close and the engine is disposed.
        if (rtcEngineEx == null)
        {
            return;
        }
        // 删除 event handler
        rtcEngineEx.InitEventHandler(null);

        LeaveChannel();
        ScreenShareLeaveChannel();

        Dispose();
    }

    private void OnApplicationQuit()
    {
        // On quit both connections are left but the engine is not disposed here; OnDestroy handles
        // that.
        if (rtcEngineEx == null)
        {
            return;
        }

        LeaveChannel();
        ScreenShareLeaveChannel();
    }
}

/// <summary>
/// Translates engine callbacks into changes to the controller's share list and slots; it holds only
/// the controller passed in.
/// </summary>
internal class UserEventHandler : IRtcEngineEventHandler
{
    private readonly AgoraController agoraController;

    internal UserEventHandler(AgoraController agoraController)
    {
        this.agoraController = agoraController;
    }

    public override void OnError(int err, string msg)
    {
        Debug.LogWarning(string.Format("OnError err: {0}, msg: {1}", err, msg));
    }

    public override void OnJoinChannelSuccess(RtcConnection connection, int elapsed)
    {
        // The main connection finishing its join is reported to GameController; the share
        // connection's join is handled in the other branch.
        if (connection.localUid < 1000000)//本地观众进入,自己观看共享屏幕
        {
            SingletonMonobehaviour<GameController>.GetInstance().AgoraControllerJoinChannelCallback();
        }
        else if (connection.localUid > 1000000)//本地进入共享
        {
            Debug.Log("Local ScreenShare join in room.");

            // At capacity this client's own share is neither listed nor shown, although its
            // connection is still joined.
            if (agoraController.currentScreenShareUIdList.Count >= agoraController.maximumShare)
            {
                return;
            }

            //将新进入的共享账户保存到已共享的集合中
            agoraController.currentScreenShareUIdList.Add(Convert.ToInt32(connection.localUid));

            // The first free slot is claimed. If none is free the uid stays in the list without a
            // view, and ChangeVideoView will not rebuild it.
            ScreenShareBaseTransform screenShareBaseTransform = agoraController.screenShareBaseTransformList.Find(x => x.screenShareUId == 0);
            if (screenShareBaseTransform != null)
            {
                screenShareBaseTransform.screenShareUId = Convert.ToInt32(connection.localUid);

                AgoraVideoView.MakeVideoView(connection.localUid, agoraController.is3DShare, agoraController.agoraChannelName,
                                                            screenShareBaseTransform._2DScreenTransform, screenShareBaseTransform._3DScreenTransform, screenShareBaseTransform, VIDEO_SOURCE_TYPE.VIDEO_SOURCE_SCREEN_PRIMARY, agoraController.onMakeVideoViewCallback);

                agoraController.onMyScreenShareJoinCallback?.Invoke(screenShareBaseTransform);
            }
        }
    }

    public override void OnRejoinChannelSuccess(RtcConnection connection, int elapsed)
    {
    }

    /// <summary>
    /// 离开频道的回调
    /// </summary>
    /// <param name="connection"></param>
    /// <param name="stats"></param>
    public override void OnLeaveChannel(RtcConnection connection, RtcStats stats)
    {
    }

    /// <summary>
    /// 其他用户进入的回调
    /// </summary>
    /// <param name="connection"></param>
    /// <param name="uid"></param>
    /// <param name="elapsed"></param>
    public override void OnUserJoined(RtcConnection connection, uint uid, int elapsed)
    {
        // Joins reported for this client's own two uids are ignored, so the local share is shown
        // only through OnJoinChannelSuccess.
        if ((int)uid == agoraController.agoraUid || (int)uid == agoraController.agoraScreenShareUid)
        {
            return;
        }

        if (uid > 1000000)
        {
            Debug.Log("Remote ScreenShare join in room.");

            // The encoder setting of 640x360 at 30 fps is applied to the connection that reported
            // the join, before the capacity check.
            agoraController.GetRtcEngineEx().SetVideoEncoderConfigurationEx(new VideoEncoderConfiguration()
            {
                dimensions = new VideoDimensions { width = 640, height = 360 },
                frameRate = 30
            }, connection);

            // Once maximumShare shares are on screen, further shares are ignored. They are not
            // queued, so they will not appear when a slot frees up later. A share already listed is
            // skipped, as this client's share connection reports it too.
            if (agoraController.currentScreenShareUIdList.Count >= agoraController.maximumShare || agoraController.currentScreenShareUIdList.Contains(Convert.ToInt32(uid)))
            {
                return;
            }

            //将新进入的共享账户保存到已共享的集合中
            agoraController.currentScreenShareUIdList.Add(Convert.ToInt32(uid));

            //寻找一个可用的位置对象
            ScreenShareBaseTransform screenShareBaseTransform = agoraController.screenShareBaseTransformList.Find(x => x.screenShareUId == 0);
            // With no free slot the uid is still listed and its playback volume is still set to 0,
            // but no view is made.
            if (screenShareBaseTransform != null)
            {
                screenShareBaseTransform.screenShareUId = Convert.ToInt32(uid);

                AgoraVideoView.MakeVideoView(uid, agoraController.is3DShare, agoraController.agoraChannelName,
                                                            screenShareBaseTransform._2DScreenTransform, screenShareBaseTransform._3DScreenTransform, screenShareBaseTransform,
                                                            VIDEO_SOURCE_TYPE.VIDEO_SOURCE_REMOTE, agoraController.onMakeVideoViewCallback);
            }

            //默认拉远端流之后关闭音量
            agoraController.GetRtcEngineEx().AdjustUserPlaybackSignalVolume(uid, 0);
        }
    }

    public override void OnUserOffline(RtcConnection connection, uint uid, USER_OFFLINE_REASON_TYPE reason)
    {
        Debug.Log("OnUserOffLine...");

        // Only share uids (above 1000000) change any state; other users leaving are only logged.
        if (uid > 1000000)
        {
            agoraController.DestroyScreenShareObj(uid.ToString());

            //将退出的共享账户从已共享的几个中移除
            agoraController.currentScreenShareUIdList.RemoveAll(x => x == Convert.ToInt32(uid));

            //寻找已被占用的位置
            ScreenShareBaseTransform screenShareBaseTransform = agoraController.screenShareBaseTransformList.Find(x => x.screenShareUId == Convert.ToInt32(uid));

            // The callback runs before the slot is set back to 0, so it still sees the leaving
            // uid; it receives null if no slot held that uid.
            agoraController.onScreenShareOffLineCallback?.Invoke(screenShareBaseTransform);

            if (screenShareBaseTransform != null)
            {
                screenShareBaseTransform.screenShareUId = 0;
            }
        }
    }

    public override void OnClientRoleChanged(RtcConnection connection, CLIENT_ROLE_TYPE oldRole, CLIENT_ROLE_TYPE newRole, ClientRoleOptions newRoleOptions)
    {
    }

    public override void OnAudioVolumeIndication(RtcConnection connection, AudioVolumeInfo[] speakers, uint speakerNumber, int totalVolume)
    {
        // The loop below walks speakers.Length, not speakerNumber.
        base.OnAudioVolumeIndication(connection, speakers, speakerNumber, totalVolume);

        for (int i = 0; i < speakers.Length; i++)
        {
            // Reports of volume 40 or below are dropped; for example volumes 35 and 80 pass on
            // only the 80.
            if (speakers[i].volume > 40)
            {
                int uid = Convert.ToInt32(speakers[i].uid);
                int volume = Convert.ToInt32(speakers[i].volume);
                // A uid of 0 in a report is the local user and is mapped to agoraUid.
                agoraController.OnAudioVolumeIndication(uid == 0 ? agoraController.agoraUid : uid, volume);
            }
        }
    }
}

/// <summary>
/// A display slot set up in the Inspector. screenShareUId is 0 while the slot is free, and the 2D
/// and 3D groups hold the root transform, position, Euler rotation, base scale and size used by
/// AgoraVideoView.
/// </summary>
[Serializable]
public class ScreenShareBaseTransform
{
    [Header("当前坐标系下的UID")]
    public int screenShareUId;

    [Header("-----------------------------------------------------------------------------------------------")]

    [Header("3D屏幕的根节点，用来挂载Mask组件")]
    public Transform _3DScreenTransform;
    [Header("3D屏幕的坐标")]
    public Vector3 _3DLocalPosition;
    [Header("3D屏幕的旋转角度")]
    public Vector3 _3DRotate;
    [Header("3D屏幕的缩放")]
    public Vector3 _3DLocalScale;
    [Header("3D屏幕的宽高")]
    public Vector2 _3DSizeDelta;

    [Header("-----------------------------------------------------------------------------------------------")]

    [Header("2D屏幕的根节点，用来挂载Mask组件")]
    public Transform _2DScreenTransform;
    [Header("2D屏幕的坐标")]
    public Vector3 _2DLocalPosition;
    [Header("2D屏幕的旋转角度")]
    public Vector3 _2DRotate;
    [Header("2D屏幕的缩放")]
    public Vector3 _2DLocalScale;
    [Header("2D屏幕的宽高")]
    public Vector2 _2DSizeDelta;
}

public class AgoraVideoView
{
    /// <summary>
    /// Creates a GameObject with a RawImage, which also gives it the RectTransform sized below, and
    /// places it under the 3D root when is3DShare is 1, otherwise under the 2D root. Scale is left
    /// for MakeVideoView to set once the texture size is known.
    /// </summary>
    public static VideoSurface MakeVideoSurface(string goName, int is3DShare, Transform screen2D, Transform screen3D, ScreenShareBaseTransform screenShareBaseTransform)
    {
        GameObject go = new GameObject(goName);
        go.AddComponent<RawImage>();

        if (is3DShare == 1)
        {
            go.transform.SetParent(screen3D);
            go.transform.localRotation = Quaternion.Euler(screenShareBaseTransform._3DRotate);
            go.transform.localPosition = screenShareBaseTransform._3DLocalPosition;
            go.GetComponent<RectTransform>().sizeDelta = screenShareBaseTransform._3DSizeDelta;

            return go.AddComponent<VideoSurface>();
        }
        else
        {
            go.transform.SetParent(screen2D);
            go.transform.localRotation = Quaternion.Euler(screenShareBaseTransform._2DRotate);
            go.transform.localPosition = screenShareBaseTransform._2DLocalPosition;
            go.GetComponent<RectTransform>().sizeDelta = screenShareBaseTransform._2DSizeDelta;

            return go.AddComponent<VideoSurface>();
        }
    }

    /// <summary>
    /// Creates the view object named by uid, binds it to a video source, enables it and then
    /// invokes the callback with the slot.
    /// </summary>
    public static VideoSurface MakeVideoView(uint uid, int is3DShare, string channelName, Transform screen2D, Transform screen3D, ScreenShareBaseTransform screenShareBaseTransform, VIDEO_SOURCE_TYPE videoSourceType, Action<ScreenShareBaseTransform> onMakeVideoViewCallback)
    {
        VideoSurface videoSurface = MakeVideoSurface(uid.ToString(), is3DShare, screen2D, screen3D, screenShareBaseTransform);

        if (videoSurface == null)
        {
            return null;
        }

        videoSurface.OnTextureSizeModify += (int width, int height) =>
        {
            // The slot's y scale is multiplied by height/width so the view keeps the video's
            // aspect; a 1920x1080 frame gives 0.5625, so a base y of 1 becomes 0.5625 while x and
            // z stay unchanged.
            float scale = (float)height / width;
            if (is3DShare == 1)
            {
                videoSurface.transform.localScale = new Vector3(screenShareBaseTransform._3DLocalScale.x, screenShareBaseTransform._3DLocalScale.y * scale, screenShareBaseTransform._3DLocalScale.z);
            }
            else
            {
                videoSurface.transform.localScale = new Vector3(screenShareBaseTransform._2DLocalScale.x, screenShareBaseTransform._2DLocalScale.y * scale, screenShareBaseTransform._2DLocalScale.z);
            }
        };

        // The local screen source is bound with uid 0, and remote sources with the sharer's uid;
        // for any other source type SetForUser is not called.
        if (videoSourceType == VIDEO_SOURCE_TYPE.VIDEO_SOURCE_SCREEN_PRIMARY)
        {
            videoSurface.SetForUser(0, channelName, videoSourceType);
        }
        else if (videoSourceType == VIDEO_SOURCE_TYPE.VIDEO_SOURCE_REMOTE)
        {
            videoSurface.SetForUser(uid, channelName, videoSourceType);
        }

        videoSurface.SetEnable(true);

        onMakeVideoViewCallback?.Invoke(screenShareBaseTransform);

        return videoSurface;
    }
}

public class PermissionHelper
{
    public static void RequestMicrophontPermission()
    {
    }

    public static void RequestCameraPermission()
    {
    }
}
