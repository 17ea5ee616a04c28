// Stand-in for the Unity engine: AudioSource. Nothing is heard, but while it plays its time
// advances with the game clock (Time.time) times pitch, wrapping when it loops and stopping at
// the clip's end when it does not.
namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public bool playOnAwake = true;

        bool playing;
        float position;
        float pitchValue = 1f;
        float lastTime;

        public float pitch
        {
            get { return pitchValue; }
            set { Advance(); pitchValue = value; }
        }

        public bool isPlaying
        {
            get { Advance(); return playing; }
        }

        public float time
        {
            get { Advance(); return position; }
            set { Advance(); position = clip != null ? Mathf.Clamp(value, 0f, clip.length) : 0f; }
        }

        /// Starts, or goes on from where Pause left off.
        public void Play()
        {
            Advance();
            playing = clip != null;
        }

        public void Pause()
        {
            Advance();
            playing = false;
        }

        /// Brings the play position up to the game clock. A clip still downloading holds it at 0.
        void Advance()
        {
            float now = Time.time;
            float elapsed = now > lastTime ? now - lastTime : 0f;
            lastTime = now;
            if (!playing || clip == null || !clip.isReadyToPlay)
            {
                return;
            }
            float length = clip.length;
            position += elapsed * pitchValue;
            if (loop && length > 0f)
            {
                position = Mathf.Repeat(position, length);
            }
            else if (position >= length || position < 0f)
            {
                playing = false;
                position = 0f;
            }
        }
    }
}
