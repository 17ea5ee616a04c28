// Stand-in for the Unity engine: WWW, a download (or the post of a WWWForm) over real HTTP, through
// the runtime's default proxy (http_proxy under Mono), or from a file:// URL. It runs on a worker
// thread, so progress advances while frames go on and a coroutine's `yield return www` waits
// until isDone.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace UnityEngine
{
    public class WWW : IDisposable
    {
        public string url { get; }
        volatile bool done;
        volatile bool disposed;
        volatile string failure;
        volatile byte[] result;
        volatile int received;
        volatile int expected = -1;
        volatile HttpWebRequest request;
        AudioClip clip;

        public WWW(string url) : this(url, null, null)
        {
        }

        public WWW(string url, WWWForm form) : this(url, form.data, form.headers)
        {
        }

        WWW(string url, byte[] postData, Dictionary<string, string> headers)
        {
            this.url = url;
            Thread worker = new Thread(() => Fetch(postData, headers)) { IsBackground = true, Name = "WWW " + url };
            worker.Start();
        }

        public bool isDone
        {
            get { return done; }
        }

        public float progress
        {
            get
            {
                if (done)
                {
                    return 1f;
                }
                return expected > 0 ? Mathf.Clamp01((float)received / expected) : 0f;
            }
        }

        public int bytesDownloaded
        {
            get { return received; }
        }

        public int size
        {
            get { return done && result != null ? result.Length : 0; }
        }

        public string error
        {
            get { return failure; }
        }

        public byte[] bytes
        {
            get { return done && result != null ? result : new byte[0]; }
        }

        public string text
        {
            get { return Encoding.UTF8.GetString(bytes); }
        }

        public AudioClip audioClip
        {
            get { return GetAudioClip(true); }
        }

        public AudioClip GetAudioClip(bool threeD)
        {
            return GetAudioClip(threeD, false);
        }

        /// The clip is ready to play once the download is done.
        public AudioClip GetAudioClip(bool threeD, bool stream)
        {
            // Unlike Unity, where threeD picks a 3D clip and stream picks streaming playback, both
            // arguments are ignored here, and every call returns the same cached clip.
            if (clip == null)
            {
                clip = new AudioClip(this);
                clip.name = Path.GetFileNameWithoutExtension(url.Split('?')[0]);
            }
            return clip;
        }

        public AssetBundle assetBundle
        {
            // Unity reads the downloaded data as an asset bundle file. This stub instead wraps
            // AudioClip.FromBytes over the bytes, named after the URL's file name without its
            // query or extension.
            get { return new AssetBundle(AudioClip.FromBytes(Path.GetFileNameWithoutExtension(url.Split('?')[0]), bytes)); }
        }

        public void Dispose()
        {
            disposed = true;
            HttpWebRequest r = request;
            if (r != null && !done)
            {
                r.Abort();
            }
        }

        void Fetch(byte[] postData, Dictionary<string, string> headers)
        {
            try
            {
                if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                {
                    string path = url.Substring(7);
                    if (!File.Exists(path))
                    {
                        path = Uri.UnescapeDataString(path);
                    }
                    using (Stream s = File.OpenRead(path))
                    {
                        Receive(s, (int)s.Length);
                    }
                }
                else
                {
                    HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
                    r.ServicePoint.Expect100Continue = false;
                    request = r;
                    if (postData != null)
                    {
                        r.Method = "POST";
                        foreach (KeyValuePair<string, string> h in headers)
                        {
                            if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                            {
                                r.ContentType = h.Value;
                            }
                            else
                            {
                                r.Headers[h.Key] = h.Value;
                            }
                        }
                        r.ContentLength = postData.Length;
                        using (Stream s = r.GetRequestStream())
                        {
                            s.Write(postData, 0, postData.Length);
                        }
                    }
                    using (HttpWebResponse response = (HttpWebResponse)r.GetResponse())
                    using (Stream s = response.GetResponseStream())
                    {
                        Receive(s, (int)response.ContentLength);
                    }
                }
            }
            catch (WebException e)
            {
                HttpWebResponse response = e.Response as HttpWebResponse;
                failure = response != null ? (int)response.StatusCode + " " + response.StatusDescription : e.Message;
            }
            catch (Exception e)
            {
                failure = disposed ? "aborted" : e.Message;
            }
            done = true;
        }

        void Receive(Stream s, int length)
        {
            expected = length;
            MemoryStream all = new MemoryStream();
            byte[] buffer = new byte[16384];
            int n;
            while (!disposed && (n = s.Read(buffer, 0, buffer.Length)) > 0)
            {
                all.Write(buffer, 0, n);
                received += n;
            }
            result = all.ToArray();
        }
    }
}
