// Stand-in for UnityEngine.Networking's upload and download handlers: the bytes a UnityWebRequest sends and keeps.
using System.Text;

namespace UnityEngine.Networking
{
    public abstract class UploadHandler
    {
        internal byte[] m_Data;
        public string contentType { get; set; }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) => m_Data = data ?? new byte[0];
    }

    public abstract class DownloadHandler
    {
        internal byte[] m_Data;
        public string text => m_Data == null ? "" : Encoding.UTF8.GetString(m_Data);
    }

    /// <summary>Keeps the whole response body, error responses' too.</summary>
    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }
}
