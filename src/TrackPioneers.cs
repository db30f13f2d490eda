using System;
using System.Numerics;
using System.Threading.Tasks;
using IrSdk;
namespace WpfDash
{
    public static class TrackPioneers
    {
        public static Task<string> SyncAsync(MediaSettings settings) => throw new NotImplementedException();
        public static Task<string?> SubmitAsync(MediaSettings settings, string key, Vector2[] path, SessionMeta? meta) => throw new NotImplementedException();
        public static void OpenPioneersPage() => throw new NotImplementedException();
    }
}
