using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace HipEye
{
	public class UdpChannelMessageReceivedEventArgs : EventArgs
	{
		public IDictionary<string, string> Message;		// the message's keys and values
		public EndPoint Source;							// the sender (an IPEndPoint)

		public UdpChannelMessageReceivedEventArgs(IDictionary<string, string> message, EndPoint source)
		{
			Message = message;
			Source = source;
		}
	}

	/// <summary>
	/// Sends and receives UDP messages: UTF-8 text, one key=value a line.
	/// </summary>
	public class UdpChannel
	{
		public event EventHandler<UdpChannelMessageReceivedEventArgs> MessageReceived;

		private UdpClient _client;
		private volatile bool _closed;

		/// <summary>
		/// Binds the port at once, so a port that is taken throws here; port 0 takes a free one.
		/// </summary>
		public UdpChannel(ushort port)
		{
			_client = new UdpClient();
			// without it a second channel on the same port would bind too
			_client.ExclusiveAddressUse = true;
			_client.EnableBroadcast = true;
			_client.Client.Bind(new IPEndPoint(IPAddress.Any, port));

			Thread thread = new Thread(Receive);
			// a background thread does not keep the program alive
			thread.IsBackground = true;
			thread.Start();
		}

		public void Send(IDictionary<string, string> message, IPEndPoint target)
		{
			StringBuilder text = new StringBuilder();
			foreach (KeyValuePair<string, string> pair in message)
			{
				text.Append(pair.Key + "=" + pair.Value + "\n");
			}
			byte[] data = Encoding.UTF8.GetBytes(text.ToString());
			_client.Send(data, data.Length, target);
		}

		public void Close()
		{
			_closed = true;
			_client.Close();
		}

		private void Receive()
		{
			while (true)
			{
				IPEndPoint source = new IPEndPoint(IPAddress.Any, 0);
				byte[] data;
				try
				{
					data = _client.Receive(ref source);
				}
				catch (SocketException)
				{
					// a datagram sent earlier that could not be delivered reports here on some
					// systems; only a closed channel ends the loop
					if (_closed)
					{
						return;
					}
					continue;
				}
				catch (ObjectDisposedException)
				{
					return;
				}

				Dictionary<string, string> message = new Dictionary<string, string>();
				foreach (string line in Encoding.UTF8.GetString(data).Split('\n'))
				{
					// lines without '=' are skipped
					int separator = line.IndexOf('=');
					if (separator >= 0)
					{
						message[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
					}
				}

				if (MessageReceived != null)
				{
					MessageReceived(this, new UdpChannelMessageReceivedEventArgs(message, source));
				}
			}
		}
	}
}
