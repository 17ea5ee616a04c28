// Stand-in for the Unity engine: WWWForm, a form posted by WWW as real multipart/form-data.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class WWWForm
    {
        readonly MemoryStream body = new MemoryStream();
        readonly string boundary = "----StandInBoundary" + System.Guid.NewGuid().ToString("N");

        public void AddField(string fieldName, string value)
        {
            WriteText("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + fieldName + "\"\r\n\r\n" + value + "\r\n");
        }

        /// Without a file name the field name is sent as the file name.
        public void AddBinaryData(string fieldName, byte[] contents, string fileName = null, string mimeType = null)
        {
            if (mimeType == null)
            {
                bool png = contents.Length >= 8 && contents[0] == 0x89 && contents[1] == 'P' && contents[2] == 'N' && contents[3] == 'G';
                mimeType = png ? "image/png" : "application/octet-stream";
            }
            WriteText("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + fieldName + "\"; filename=\"" + (fileName ?? fieldName) +
                "\"\r\nContent-Type: " + mimeType + "\r\n\r\n");
            body.Write(contents, 0, contents.Length);
            WriteText("\r\n");
        }

        public byte[] data
        {
            get
            {
                MemoryStream all = new MemoryStream();
                body.WriteTo(all);
                byte[] end = Encoding.ASCII.GetBytes("--" + boundary + "--\r\n");
                all.Write(end, 0, end.Length);
                return all.ToArray();
            }
        }

        public Dictionary<string, string> headers
        {
            get
            {
                Dictionary<string, string> h = new Dictionary<string, string>();
                // This stub always posts multipart/form-data. Unity sends
                // application/x-www-form-urlencoded when only AddField was used, and switches to
                // multipart only once binary data is added.
                h["Content-Type"] = "multipart/form-data; boundary=" + boundary;
                return h;
            }
        }

        void WriteText(string s)
        {
            byte[] b = Encoding.UTF8.GetBytes(s);
            body.Write(b, 0, b.Length);
        }
    }
}
