// Stand-in for Photon's ExitGames.Client.Photon.SocketWebTcp (the web socket transport): the proxy
// setting is kept; nothing connects.
namespace ExitGames.Client.Photon
{
    public partial class SocketWebTcp
    {
        public static string ProxyUrl;
    }
}
