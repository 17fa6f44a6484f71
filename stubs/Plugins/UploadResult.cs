// Stand-in for the host program's plug-in API: the outcome of a post, and the HTML or message
// that the host shows for it.
namespace CyriNo.Imadoko.Plugins
{
    public class UploadResult
    {
        public UploadResult(bool success, string content)
        {
            Success = success;
            Content = content;
        }

        public bool Success { get; private set; }

        public string Content { get; private set; }
    }
}
