// The engine's plain stand-in: a video player; it holds its settings, and as there is no video decoder here, preparing a video reports an error.
using UnityEngine;

namespace UnityEngine.Video
{
    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        public delegate void ErrorEventHandler(VideoPlayer source, string message);

#pragma warning disable CS0067
        public event EventHandler prepareCompleted;
#pragma warning restore CS0067

        public event ErrorEventHandler errorReceived;

        public bool playOnAwake { get; set; } = true;

        public bool isLooping { get; set; }

        public bool skipOnDrop { get; set; } = true;

        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;

        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.MaterialOverride;

        public RenderTexture targetTexture { get; set; }

        public VideoSource source { get; set; }

        public string url { get; set; }

        public bool isPrepared { get; private set; }

        public bool isPlaying { get; private set; }

        /// <summary>
        /// Unity prepares the source and raises prepareCompleted. This stub only raises
        /// errorReceived and leaves isPrepared false, so Play, which here requires isPrepared,
        /// never starts playback.
        /// </summary>
        public void Prepare()
        {
            isPrepared = false;
            errorReceived?.Invoke(this, "no video decoder in this engine");
        }

        public void Play()
        {
            if (isPrepared)
            {
                isPlaying = true;
            }
        }

        public void Pause()
        {
            isPlaying = false;
        }

        public void Stop()
        {
            isPlaying = false;
        }
    }

    public enum VideoSource
    {
        VideoClip,
        Url
    }

    public enum VideoRenderMode
    {
        CameraFarPlane,
        CameraNearPlane,
        RenderTexture,
        MaterialOverride,
        APIOnly
    }

    public enum VideoAudioOutputMode
    {
        None,
        AudioSource,
        Direct,
        APIOnly
    }
}
