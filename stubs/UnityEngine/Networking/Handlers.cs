// Stand-in for the Unity engine (UnityEngine.Networking): download and upload handlers holding a request's bytes. Not Unity; plain holder/logic for this program.
using System.Text;

namespace UnityEngine.Networking
{
    public partial class DownloadHandler
    {
        internal byte[] bytes;
        public byte[] data => bytes;
        public string text => bytes == null ? "" : Encoding.UTF8.GetString(bytes);
    }

    public partial class DownloadHandlerBuffer : DownloadHandler { }

    public partial class DownloadHandlerTexture : DownloadHandler
    {
        Texture2D tex;
        // Built on first read (main thread) from the downloaded image bytes.
        public Texture2D texture
        {
            get
            {
                if (tex == null && bytes != null) { tex = new Texture2D(2, 2); ImageConversion.LoadImage(tex, bytes); }
                return tex;
            }
        }
        public static Texture2D GetContent(UnityWebRequest www) => ((DownloadHandlerTexture)www.downloadHandler).texture;
    }

    public partial class UploadHandler
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
    }

    public partial class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }
}
