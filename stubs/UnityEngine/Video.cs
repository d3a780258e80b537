// Stands in for Unity's UnityEngine.Video (VideoPlayer, VideoClip): prepares and plays by the frames' time; shows nothing.
namespace UnityEngine.Video
{
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }
    public enum VideoSource { VideoClip, Url }

    public class VideoClip : Object
    {
        // Unity imports clips from files; here the host makes one and gives it the length (seconds) the file would have.
        public double length { get; set; }
        public double frameRate { get; set; } = 30;
        public uint width { get; set; } = 1280;
        public uint height { get; set; } = 720;
        public ulong frameCount => (ulong)(length * frameRate);
        public VideoClip() { }
    }

    // Prepare finishes on the next frame; while playing, time advances by each frame's time.
    public class VideoPlayer : MonoBehaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public event EventHandler prepareCompleted, loopPointReached, started;
        public VideoSource source = VideoSource.VideoClip;
        public VideoClip clip { get; set; }
        public string url;
        /// <summary>
        /// Unity's VideoPlayer starts playback by itself on Awake when playOnAwake is set, but this
        /// stub never reads playOnAwake, waitForFirstFrame or skipOnDrop, so nothing plays until
        /// Play is called.
        /// </summary>
        public bool isLooping, playOnAwake = true, waitForFirstFrame = true, skipOnDrop = true;
        public float playbackSpeed = 1f;
        public VideoRenderMode renderMode = VideoRenderMode.CameraFarPlane;
        public RenderTexture targetTexture { get; set; }
        public double time { get; set; }
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        public bool isPaused => isPrepared && !isPlaying && !preparing;
        public double length => clip != null ? clip.length : 0;
        public ulong frameCount => clip != null ? clip.frameCount : 0;
        public float frameRate => clip != null ? (float)clip.frameRate : 0;
        public long frame { get => (long)(time * frameRate); set => time = frameRate > 0 ? value / frameRate : 0; }
        RenderTexture own;
        public Texture texture => renderMode == VideoRenderMode.RenderTexture ? targetTexture : isPrepared ? own : null;
        bool preparing, startPending;

        /// <summary>
        /// A URL counts as prepared on the next frame without loading anything; Unity would instead
        /// report a URL it cannot open through its errorReceived event.
        /// </summary>
        public void Prepare() { if (!isPrepared && (clip != null || !string.IsNullOrEmpty(url))) preparing = true; }
        public void Play() { Prepare(); isPlaying = true; startPending = true; }
        public void Pause() { isPlaying = false; }
        public void Stop() { isPlaying = false; isPrepared = preparing = false; time = 0; }

        void Update()
        {
            if (preparing)
            {
                preparing = false;
                isPrepared = true;
                own = clip != null ? new RenderTexture((int)clip.width, (int)clip.height, 0) : new RenderTexture(0, 0, 0);
                prepareCompleted?.Invoke(this);
                return;
            }
            if (!isPlaying || !isPrepared) return;
            if (startPending) { startPending = false; started?.Invoke(this); return; }
            time += Time.unscaledDeltaTime * playbackSpeed;
            if (time < length) return;
            if (isLooping) time = length > 0 ? time % length : 0;
            else { time = length; isPlaying = false; }
            loopPointReached?.Invoke(this);
        }
    }
}
