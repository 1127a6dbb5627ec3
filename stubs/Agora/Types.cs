// Stands in for the Agora RTC SDK for Unity (Agora.Rtc): its settings, data types, enums and the event
// handler base, as AgoraController uses them. Only the names the game uses; plain data.

namespace Agora.Rtc
{
    public enum CHANNEL_PROFILE_TYPE { CHANNEL_PROFILE_LIVE_BROADCASTING = 1 }

    public enum AUDIO_SCENARIO_TYPE { AUDIO_SCENARIO_DEFAULT = 0 }

    public enum AREA_CODE : uint { AREA_CODE_GLOB = 0xFFFFFFFF }

    public enum CLIENT_ROLE_TYPE { CLIENT_ROLE_BROADCASTER = 1 }

    public enum VIDEO_SOURCE_TYPE { VIDEO_SOURCE_SCREEN_PRIMARY = 2, VIDEO_SOURCE_REMOTE = 9 }

    public enum USER_OFFLINE_REASON_TYPE { USER_OFFLINE_QUIT = 0 }

    public enum ScreenCaptureSourceType { ScreenCaptureSourceType_Window = 0, ScreenCaptureSourceType_Screen = 1 }

    public class RtcEngineContext
    {
        public string appId;

        public RtcEngineContext(string appId, ulong context, CHANNEL_PROFILE_TYPE channelProfile, AUDIO_SCENARIO_TYPE audioScenario, AREA_CODE areaCode)
        {
            // Only appId is kept and the other arguments are dropped, whereas the SDK's context
            // keeps the profile, scenario and area code.
            this.appId = appId;
        }
    }

    /// <summary>One connection to a channel: the channel's name and the local user's uid in it.</summary>
    public class RtcConnection
    {
        public string channelId;
        public uint localUid;

        public RtcConnection(string channelId, uint localUid)
        {
            this.channelId = channelId;
            this.localUid = localUid;
        }
    }

    /// <summary>A setting that is either set or left to the engine's default.</summary>
    public class Optional<T>
    {
        /// <summary>
        /// No flag records whether SetValue ran, so an unset option reads as default(T); the SDK's
        /// Optional tells set from unset with HasValue.
        /// </summary>
        T value;

        public void SetValue(T value)
        {
            this.value = value;
        }

        public T GetValue()
        {
            return value;
        }
    }

    public class ChannelMediaOptions
    {
        public Optional<CLIENT_ROLE_TYPE> clientRoleType = new Optional<CLIENT_ROLE_TYPE>();
        public Optional<bool> publishScreenTrack = new Optional<bool>();
        public Optional<bool> enableAudioRecordingOrPlayout = new Optional<bool>();
        public Optional<bool> publishMediaPlayerAudioTrack = new Optional<bool>();
        public Optional<bool> publishMediaPlayerVideoTrack = new Optional<bool>();
    }

    public class DeviceInfo
    {
        public string deviceName;
        public string deviceId;
    }

    public class AudioVolumeInfo
    {
        public uint uid;
        public uint volume;
    }

    public class RtcStats
    {
    }

    public class ClientRoleOptions
    {
    }

    public class SIZE
    {
        public int width;
        public int height;
    }

    public class Rectangle
    {
    }

    public class ScreenCaptureParameters
    {
        public bool captureMouseCursor;
        public int frameRate;
    }

    public class ScreenCaptureSourceInfo
    {
        public ScreenCaptureSourceType type;
        public ulong sourceId;
        public string sourceName;
        public string sourceTitle;
    }

    public class VideoDimensions
    {
        public int width;
        public int height;
    }

    public class VideoEncoderConfiguration
    {
        public VideoDimensions dimensions;
        public int frameRate;
    }

    /// <summary>The engine's callbacks; each does nothing until a subclass overrides it.</summary>
    public class IRtcEngineEventHandler
    {
        public virtual void OnError(int err, string msg) { }
        public virtual void OnJoinChannelSuccess(RtcConnection connection, int elapsed) { }
        public virtual void OnRejoinChannelSuccess(RtcConnection connection, int elapsed) { }
        public virtual void OnLeaveChannel(RtcConnection connection, RtcStats stats) { }
        public virtual void OnUserJoined(RtcConnection connection, uint uid, int elapsed) { }
        public virtual void OnUserOffline(RtcConnection connection, uint uid, USER_OFFLINE_REASON_TYPE reason) { }
        public virtual void OnClientRoleChanged(RtcConnection connection, CLIENT_ROLE_TYPE oldRole, CLIENT_ROLE_TYPE newRole, ClientRoleOptions newRoleOptions) { }
        public virtual void OnAudioVolumeIndication(RtcConnection connection, AudioVolumeInfo[] speakers, uint speakerNumber, int totalVolume) { }
    }
}
