// Stands in for Agora's VideoSurface (Agora.Rtc): the component that shows one user's video source of a
// channel on its RawImage. It keeps the user, channel and source it is set for; frames are delivered by
// DeliverFrame (the example or a test plays the stream), and a new frame size raises OnTextureSizeModify.
using UnityEngine;

namespace Agora.Rtc
{
    public delegate void OnTextureSizeModifyHandler(int width, int height);

    public class VideoSurface : MonoBehaviour
    {
        public uint Uid { get; private set; }
        public string ChannelId { get; private set; }
        public VIDEO_SOURCE_TYPE SourceType { get; private set; }
        public bool Enable { get; private set; }
        public int TextureWidth { get; private set; }
        public int TextureHeight { get; private set; }

        public event OnTextureSizeModifyHandler OnTextureSizeModify;

        public void SetForUser(uint uid, string channelId, VIDEO_SOURCE_TYPE sourceType)
        {
            Uid = uid;
            ChannelId = channelId;
            SourceType = sourceType;
        }

        public void SetEnable(bool enable)
        {
            Enable = enable;
        }

        /// <summary>A frame of this size arrives; an enabled surface takes its size and announces a change of size.</summary>
        public void DeliverFrame(int width, int height)
        {
            if (!Enable || (width == TextureWidth && height == TextureHeight))
            {
                return;
            }
            TextureWidth = width;
            TextureHeight = height;
            OnTextureSizeModify?.Invoke(width, height);
        }
    }
}
