/*
 * sends a real datagram over loopback to a UdpChannel and waits up to five seconds on an event set
 * by its MessageReceived handler. A second test checks that opening another channel on a port
 * already in use throws SocketException.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using HipEye;
using Xunit;

namespace HipEye2.Tests
{
	public class UdpChannelTests
	{
		[Fact]
		public void ReceivesKeysAndSource()
		{
			ushort port = Ports.FreeUdp();
			UdpChannel channel = new UdpChannel(port);
			UdpChannelMessageReceivedEventArgs received = null;
			ManualResetEvent done = new ManualResetEvent(false);
			channel.MessageReceived += (sender, e) => { received = e; done.Set(); };

			using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
			{
				// keys and values are trimmed, CRLF and LF both end a line, a line with no '=' is
				// dropped, and only the first '=' splits, so callid gets 7=8; this gives three
				// entries.
				byte[] data = Encoding.UTF8.GetBytes("ring=ringbegin\r\n description = Front door \r\nno value here\ncallid=7=8\n");
				client.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, port));
				Assert.True(done.WaitOne(5000));

				Assert.Equal(3, received.Message.Count);
				Assert.Equal("ringbegin", received.Message["ring"]);
				Assert.Equal("Front door", received.Message["description"]);
				Assert.Equal("7=8", received.Message["callid"]);
				// Source is the sender's endpoint; the client was bound to loopback with port 0,
				// so its LocalEndPoint holds the port actually used.
				Assert.Equal(client.Client.LocalEndPoint, received.Source);
			}
			channel.Close();
		}

		[Fact]
		public void SecondChannelOnSamePortThrows()
		{
			ushort port = Ports.FreeUdp();
			UdpChannel channel = new UdpChannel(port);

			Assert.Throws<SocketException>(() => new UdpChannel(port));
			channel.Close();
		}
	}
}
