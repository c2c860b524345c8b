using System.Net;
using System.Net.Sockets;

namespace HipEye2.Tests
{
	// free ports on this machine, for servers and channels the tests start
	static class Ports
	{
		public static int FreeTcp()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public static ushort FreeUdp()
		{
			using (UdpClient client = new UdpClient(0))
			{
				return (ushort)((IPEndPoint)client.Client.LocalEndPoint).Port;
			}
		}
	}
}
