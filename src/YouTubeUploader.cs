using System;
using System.Threading.Tasks;
namespace WpfDash
{
    public static class YouTubeUploader
    {
        public static Task<string> UploadAsync(MediaSettings settings, string file, string title, string description, string[] tags, Action<int> percent) => throw new NotImplementedException();
        public static Task ConnectAsync(MediaSettings settings) => throw new NotImplementedException();
    }
}
