// Stands in for the Agora RTC SDK for Unity (Agora.Rtc): the engine, its audio device manager and the
// channel, in process. Connections that join one channel name in this process see each other
// (OnJoinChannelSuccess, OnUserJoined, OnUserOffline to each engine's handler); settings and mutes are
// kept as set. The outside world is played through RtcEngine's lists of plugged-in devices and capture
// sources, RtcEngine.Speak, and a second engine as a remote user.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Agora.Rtc
{
    public static class RtcEngine
    {
        // This machine's audio devices and screen capture sources, as if plugged in: the example or a test fills them.
        public static readonly List<DeviceInfo> PlaybackDevices = new List<DeviceInfo>();
        public static readonly List<DeviceInfo> RecordingDevices = new List<DeviceInfo>();
        public static readonly List<ScreenCaptureSourceInfo> ScreenCaptureSources = new List<ScreenCaptureSourceInfo>();

        /// <summary>Every connection joined in this process.</summary>
        public static readonly List<ChannelMember> Members = new List<ChannelMember>();

        public static IRtcEngineEx CreateAgoraRtcEngineEx()
        {
            // Each call here gives a new, independent engine; the Agora SDK supports only one
            // engine per app.
            return new IRtcEngineEx();
        }

        /// <summary>
        /// The user uid in channelId speaks at volume (0-255). Each engine joined there (JoinChannel) that
        /// enabled volume indication reports it: its own user as uid 0, others unless muted either side.
        /// </summary>
        public static void Speak(string channelId, uint uid, uint volume)
        {
            ChannelMember speaker = Members.FirstOrDefault(m => m.Connection.channelId == channelId && m.Connection.localUid == uid);
            if (speaker == null || !speaker.Engine.LocalAudioEnabled)
            {
                return;
            }
            uint heard = (uint)Math.Min(255, volume * speaker.Engine.RecordingSignalVolume / 100);
            foreach (ChannelMember listener in Members.Where(m => m.Main && m.Connection.channelId == channelId && m.Engine.VolumeIndicationInterval > 0).ToList())
            {
                bool self = listener == speaker;
                if (!self && (speaker.Engine.LocalAudioMuted || listener.Engine.IsRemoteAudioMuted(uid)))
                {
                    continue;
                }
                AudioVolumeInfo[] speakers = { new AudioVolumeInfo { uid = self ? 0 : uid, volume = heard } };
                listener.Engine.Raise(h => h.OnAudioVolumeIndication(listener.Connection, speakers, 1, (int)heard));
            }
        }
    }

    public class ChannelMember
    {
        public IRtcEngineEx Engine;
        public RtcConnection Connection;
        public ChannelMediaOptions Options;
        /// <summary>True for the engine's JoinChannel connection, false for a JoinChannelEx one.</summary>
        public bool Main;
    }

    public class IRtcEngineEx
    {
        const int ERR_INVALID_ARGUMENT = -2, ERR_NOT_INITIALIZED = -7, ERR_JOIN_CHANNEL_REJECTED = -17, ERR_LEAVE_CHANNEL_REJECTED = -18, ERR_INVALID_APP_ID = -101;

        public RtcEngineContext Context { get; private set; }
        public bool Disposed { get; private set; }
        public IRtcEngineEventHandler EventHandler { get; private set; }
        public int VolumeIndicationInterval { get; private set; }
        public CLIENT_ROLE_TYPE ClientRole { get; private set; }
        public bool LocalVideoEnabled { get; private set; } = true;
        public bool LocalAudioEnabled { get; private set; } = true;
        public bool LocalAudioMuted { get; private set; }
        public bool AllRemoteAudioMuted { get; private set; }
        public bool AllRemoteVideoMuted { get; private set; }
        public readonly Dictionary<uint, bool> RemoteAudioMuted = new Dictionary<uint, bool>();
        public readonly Dictionary<uint, bool> RemoteVideoMuted = new Dictionary<uint, bool>();
        public int RecordingSignalVolume { get; private set; } = 100;
        public int PlaybackSignalVolume { get; private set; } = 100;
        public int AudioMixingVolume { get; private set; } = 100;
        public readonly Dictionary<uint, int> UserPlaybackSignalVolume = new Dictionary<uint, int>();
        public bool LoopbackRecording { get; private set; }
        /// <summary>The source being captured, null when no capture runs.</summary>
        public ScreenCaptureSourceInfo ScreenCapture { get; private set; }
        public ScreenCaptureParameters ScreenCaptureParameters { get; private set; }

        readonly IAudioDeviceManager audioDeviceManager = new IAudioDeviceManager();

        bool Ready
        {
            get { return Context != null && !Disposed; }
        }

        int Set(Action change)
        {
            if (!Ready)
            {
                return ERR_NOT_INITIALIZED;
            }
            change();
            return 0;
        }

        internal void Raise(Action<IRtcEngineEventHandler> callback)
        {
            try
            {
                if (EventHandler != null)
                {
                    callback(EventHandler);
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e.ToString());
            }
        }

        internal bool IsRemoteAudioMuted(uint uid)
        {
            return RemoteAudioMuted.TryGetValue(uid, out bool mute) ? mute : AllRemoteAudioMuted;
        }

        public int Initialize(RtcEngineContext context)
        {
            if (Disposed)
            {
                return ERR_NOT_INITIALIZED;
            }
            if (string.IsNullOrEmpty(context.appId))
            {
                return ERR_INVALID_APP_ID;
            }
            Context = context;
            return 0;
        }

        public int InitEventHandler(IRtcEngineEventHandler handler)
        {
            return Set(() => EventHandler = handler);
        }

        public void Dispose(bool sync)
        {
            foreach (ChannelMember member in RtcEngine.Members.Where(m => m.Engine == this).ToList())
            {
                Leave(member);
            }
            Disposed = true;
        }

        public IAudioDeviceManager GetAudioDeviceManager()
        {
            return Ready ? audioDeviceManager : null;
        }

        /// <summary>
        /// Changes nothing here; in the SDK it turns on stereo panning of remote users' voices.
        /// </summary>
        public int EnableSoundPositionIndication(bool enabled) => Set(() => { });
        /// <summary>
        /// smooth and reportVad are ignored, and reports come only when RtcEngine.Speak runs; the
        /// SDK smooths, detects voice and reports by itself every interval milliseconds.
        /// </summary>
        public int EnableAudioVolumeIndication(int interval, int smooth, bool reportVad) => Set(() => VolumeIndicationInterval = interval);
        public int SetClientRole(CLIENT_ROLE_TYPE role) => Set(() => ClientRole = role);
        public int EnableLocalVideo(bool enabled) => Set(() => LocalVideoEnabled = enabled);
        public int EnableLocalAudio(bool enabled) => Set(() => LocalAudioEnabled = enabled);
        public int MuteLocalAudioStream(bool mute) => Set(() => LocalAudioMuted = mute);
        public int MuteRemoteAudioStream(uint uid, bool mute) => Set(() => RemoteAudioMuted[uid] = mute);
        public int MuteRemoteVideoStream(uint uid, bool mute) => Set(() => RemoteVideoMuted[uid] = mute);
        /// <summary>
        /// deviceName is ignored and no sound is captured; the SDK records the sound card's output.
        /// </summary>
        public int EnableLoopbackRecording(bool enabled, string deviceName) => Set(() => LoopbackRecording = enabled);

        public int MuteAllRemoteAudioStreams(bool mute) => Set(() => { AllRemoteAudioMuted = mute; RemoteAudioMuted.Clear(); });
        public int MuteAllRemoteVideoStreams(bool mute) => Set(() => { AllRemoteVideoMuted = mute; RemoteVideoMuted.Clear(); });

        public int AdjustRecordingSignalVolume(int volume) => volume < 0 || volume > 400 ? ERR_INVALID_ARGUMENT : Set(() => RecordingSignalVolume = volume);
        public int AdjustPlaybackSignalVolume(int volume) => volume < 0 || volume > 400 ? ERR_INVALID_ARGUMENT : Set(() => PlaybackSignalVolume = volume);
        public int AdjustAudioMixingVolume(int volume) => volume < 0 || volume > 100 ? ERR_INVALID_ARGUMENT : Set(() => AudioMixingVolume = volume);
        public int AdjustUserPlaybackSignalVolume(uint uid, int volume) => volume < 0 || volume > 100 ? ERR_INVALID_ARGUMENT : Set(() => UserPlaybackSignalVolume[uid] = volume);

        /// <summary>
        /// The token is ignored here; the SDK checks it with Agora's servers and a bad one fails
        /// the join.
        /// </summary>
        public int JoinChannel(string token, string channelId, uint uid, ChannelMediaOptions options)
        {
            return Join(new RtcConnection(channelId, uid), options, true);
        }

        public int JoinChannelEx(string token, RtcConnection connection, ChannelMediaOptions options)
        {
            return Join(new RtcConnection(connection.channelId, connection.localUid), options, false);
        }

        int Join(RtcConnection connection, ChannelMediaOptions options, bool main)
        {
            if (!Ready)
            {
                return ERR_NOT_INITIALIZED;
            }
            if (string.IsNullOrEmpty(connection.channelId))
            {
                return ERR_INVALID_ARGUMENT;
            }
            List<ChannelMember> others = RtcEngine.Members.Where(m => m.Connection.channelId == connection.channelId).ToList();
            if (others.Any(m => m.Connection.localUid == connection.localUid) || (main && RtcEngine.Members.Any(m => m.Engine == this && m.Main)))
            {
                return ERR_JOIN_CHANNEL_REJECTED;
            }
            RtcEngine.Members.Add(new ChannelMember { Engine = this, Connection = connection, Options = options, Main = main });
            // OnJoinChannelSuccess and both sides' OnUserJoined fire inside this call here; the
            // SDK raises them later, once the server answers.
            Raise(h => h.OnJoinChannelSuccess(connection, 0));
            foreach (ChannelMember other in others)
            {
                Raise(h => h.OnUserJoined(connection, other.Connection.localUid, 0));
                other.Engine.Raise(h => h.OnUserJoined(other.Connection, connection.localUid, 0));
            }
            return 0;
        }

        public int LeaveChannel()
        {
            return Leave(RtcEngine.Members.FirstOrDefault(m => m.Engine == this && m.Main));
        }

        public int LeaveChannelEx(RtcConnection connection)
        {
            return Leave(RtcEngine.Members.FirstOrDefault(m => m.Engine == this && !m.Main && m.Connection.channelId == connection.channelId && m.Connection.localUid == connection.localUid));
        }

        int Leave(ChannelMember member)
        {
            if (!Ready)
            {
                return ERR_NOT_INITIALIZED;
            }
            if (member == null)
            {
                return ERR_LEAVE_CHANNEL_REJECTED;
            }
            RtcEngine.Members.Remove(member);
            // OnLeaveChannel and the others' OnUserOffline likewise fire inside this call, where
            // the SDK raises them later.
            Raise(h => h.OnLeaveChannel(member.Connection, new RtcStats()));
            foreach (ChannelMember other in RtcEngine.Members.Where(m => m.Connection.channelId == member.Connection.channelId).ToList())
            {
                other.Engine.Raise(h => h.OnUserOffline(other.Connection, member.Connection.localUid, USER_OFFLINE_REASON_TYPE.USER_OFFLINE_QUIT));
            }
            return 0;
        }

        public int SetVideoEncoderConfigurationEx(VideoEncoderConfiguration config, RtcConnection connection)
        {
            // The encoding is not modelled; the connection must be one of this engine's.
            if (!RtcEngine.Members.Any(m => m.Engine == this && m.Connection.channelId == connection.channelId && m.Connection.localUid == connection.localUid))
            {
                return Ready ? ERR_INVALID_ARGUMENT : ERR_NOT_INITIALIZED;
            }
            return 0;
        }

        public ScreenCaptureSourceInfo[] GetScreenCaptureSources(SIZE thumbSize, SIZE iconSize, bool includeScreen)
        {
            // thumbSize and iconSize are ignored and no thumbnails or icons are made, unlike the
            // SDK.
            return RtcEngine.ScreenCaptureSources.Where(s => includeScreen || s.type != ScreenCaptureSourceType.ScreenCaptureSourceType_Screen).ToArray();
        }

        public int StartScreenCaptureByWindowId(ulong windowId)
        {
            return StartScreenCapture(ScreenCaptureSourceType.ScreenCaptureSourceType_Window, windowId, null);
        }

        public int StartScreenCaptureByDisplayId(uint displayId, Rectangle regionRect, ScreenCaptureParameters captureParams)
        {
            // regionRect is ignored, so the whole display counts as captured; the SDK captures
            // only that region.
            return StartScreenCapture(ScreenCaptureSourceType.ScreenCaptureSourceType_Screen, displayId, captureParams);
        }

        int StartScreenCapture(ScreenCaptureSourceType type, ulong sourceId, ScreenCaptureParameters captureParams)
        {
            ScreenCaptureSourceInfo source = RtcEngine.ScreenCaptureSources.FirstOrDefault(s => s.type == type && s.sourceId == sourceId);
            if (source == null)
            {
                return Ready ? ERR_INVALID_ARGUMENT : ERR_NOT_INITIALIZED;
            }
            return Set(() => { ScreenCapture = source; ScreenCaptureParameters = captureParams; });
        }

        public int StopScreenCapture() => Set(() => { ScreenCapture = null; ScreenCaptureParameters = null; });
    }

    /// <summary>Lists the plugged-in devices (RtcEngine's lists) and keeps the chosen ones; none chosen means the first.</summary>
    public class IAudioDeviceManager
    {
        string playbackDeviceId;
        string recordingDeviceId;

        public DeviceInfo[] EnumeratePlaybackDevices() => RtcEngine.PlaybackDevices.ToArray();
        public DeviceInfo[] EnumerateRecordingDevices() => RtcEngine.RecordingDevices.ToArray();
        public int SetPlaybackDevice(string deviceId) => Choose(RtcEngine.PlaybackDevices, deviceId, ref playbackDeviceId);
        public int SetRecordingDevice(string deviceId) => Choose(RtcEngine.RecordingDevices, deviceId, ref recordingDeviceId);
        public int GetPlaybackDeviceInfo(ref string deviceId, ref string deviceName) => Current(RtcEngine.PlaybackDevices, playbackDeviceId, ref deviceId, ref deviceName);
        public int GetRecordingDeviceInfo(ref string deviceId, ref string deviceName) => Current(RtcEngine.RecordingDevices, recordingDeviceId, ref deviceId, ref deviceName);

        static int Choose(List<DeviceInfo> devices, string deviceId, ref string chosen)
        {
            if (!devices.Any(d => d.deviceId == deviceId))
            {
                return -2;
            }
            chosen = deviceId;
            return 0;
        }

        static int Current(List<DeviceInfo> devices, string chosen, ref string deviceId, ref string deviceName)
        {
            DeviceInfo device = devices.FirstOrDefault(d => d.deviceId == chosen) ?? devices.FirstOrDefault();
            if (device == null)
            {
                return -1;
            }
            deviceId = device.deviceId;
            deviceName = device.deviceName;
            return 0;
        }
    }
}
