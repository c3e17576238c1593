// Stand-in for Unity's audio and its web requests for audio clips. Sources keep their clip,
// volume, time and play state and print a line for each clip they start: the speakers.
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, WAV = 20 }

    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    public class AudioSource : MonoBehaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float time;
        public bool loop;
        public bool isPlaying { get; private set; }

        private void Speaker(AudioClip c, float v) => Debug.Log("[speaker] " + gameObject.name + ": " + c.name + " at volume " + v.ToString("0.00"));

        public void Play()
        {
            if (!clip || !isActiveAndEnabled) return;
            time = 0f;
            isPlaying = true;
            Speaker(clip, volume);
        }

        // A source that is switched off plays nothing.
        public void PlayOneShot(AudioClip c, float volumeScale)
        {
            if (isActiveAndEnabled) Speaker(c, volume * volumeScale);
        }

        public void Pause() => isPlaying = false;
        public void UnPause() => isPlaying = clip && isActiveAndEnabled;
        public void Stop() { isPlaying = false; time = 0f; }

        private void OnDisable() => Stop();

        private void Update()
        {
            if (!isPlaying) return;
            time += Time.deltaTime;
            if (time < clip.length) return;
            if (loop) time %= clip.length;
            else Stop();
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        /// <summary>
        /// The operation is finished as soon as it is made, because the file is read during
        /// SendWebRequest; in Unity the request runs over later frames.
        /// </summary>
        internal UnityWebRequestAsyncOperation() { isDone = true; }
    }

    public class DownloadHandlerAudioClip
    {
        internal AudioClip clip;
        public static AudioClip GetContent(UnityWebRequest www) => www.downloadHandler.clip;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        internal readonly string uri;
        public Result result { get; private set; }
        public string error { get; private set; }
        public DownloadHandlerAudioClip downloadHandler { get; } = new DownloadHandlerAudioClip();

        internal UnityWebRequest(string uri) { this.uri = uri; }

        // Only file:// addresses are served here. A WAV file's header gives the clip's channels,
        // frequency and length.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var path = new Uri(uri).LocalPath;
            if (!File.Exists(path)) { result = Result.ConnectionError; error = "Cannot connect to destination host"; }
            else
            {
                var data = File.ReadAllBytes(path);
                int channels = 0, frequency = 0, bits = 0, at = 12;
                while (data.Length >= 44 && Encoding.ASCII.GetString(data, 0, 4) == "RIFF" && at + 8 <= data.Length)
                {
                    string chunk = Encoding.ASCII.GetString(data, at, 4);
                    int size = BitConverter.ToInt32(data, at + 4);
                    if (chunk == "fmt ") { channels = BitConverter.ToInt16(data, at + 10); frequency = BitConverter.ToInt32(data, at + 12); bits = BitConverter.ToInt16(data, at + 22); }
                    if (chunk == "data" && channels > 0 && bits > 0)
                    {
                        int samples = Math.Min(size, data.Length - at - 8) / (channels * bits / 8);
                        downloadHandler.clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), samples, channels, frequency, false);
                        break;
                    }
                    at += 8 + size + (size & 1);
                }
                result = downloadHandler.clip ? Result.Success : Result.DataProcessingError;
                if (!downloadHandler.clip) error = "not a readable WAV file";
            }
            return new UnityWebRequestAsyncOperation();
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// The audio type is ignored in this stub, and every file is read as WAV; Unity uses the
        /// type to choose the decoder.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri);
    }
}
