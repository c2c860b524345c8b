// A stand-in for a network intercom device, so that HipEye2 can be tried on a machine without
// one. It answers what the program asks of a device and no more: the camera stream, the switch
// and hang-up requests, the call notifications and the network scan.
//
//   IntercomDevice.exe [http-port] [notify-address:port] [scan-port]
//   defaults: 8080 127.0.0.1:8003 8002
//
// Type "ring" to start a call and "end" to end it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using HipEye;

namespace IntercomDevice
{
	class Program
	{
		private const string BOUNDARY = "frame";
		private const string DESCRIPTION = "Intercom device stand-in";

		private static int _httpPort;
		private static IPEndPoint _notify;
		private static UdpChannel _channel;

		private static int _calls;
		private static string _ringingCall;		// id of the call that rings, null when none

		static void Main(string[] args)
		{
			_httpPort = args.Length > 0 ? int.Parse(args[0]) : 8080;
			string notify = args.Length > 1 ? args[1] : "127.0.0.1:8003";
			ushort scanPort = args.Length > 2 ? ushort.Parse(args[2]) : (ushort)8002;

			int colon = notify.LastIndexOf(':');
			_notify = new IPEndPoint(IPAddress.Parse(notify.Substring(0, colon)), int.Parse(notify.Substring(colon + 1)));

			_channel = new UdpChannel(scanPort);
			_channel.MessageReceived += Channel_MessageReceived;

			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + _httpPort + "/");
			listener.Start();

			Thread server = new Thread(() =>
			{
				while (true)
				{
					HttpListenerContext context = listener.GetContext();
					Thread request = new Thread(() => Serve(context));
					request.IsBackground = true;
					request.Start();
				}
			});
			server.IsBackground = true;
			server.Start();

			Console.WriteLine("HTTP on 127.0.0.1:{0}, scan on UDP port {1}, calls go to {2}", _httpPort, scanPort, _notify);

			string line;
			while ((line = Console.ReadLine()) != null)
			{
				if (line.Trim() == "ring")
				{
					Ring();
				}
				else if (line.Trim() == "end")
				{
					EndCall();
				}
			}
			// no more input: keep serving
			Thread.Sleep(Timeout.Infinite);
		}

		private static void Ring()
		{
			lock (_channel)
			{
				_calls++;
				_ringingCall = _calls.ToString();

				Dictionary<string, string> message = DeviceMessage();
				message["ring"] = "ringbegin";
				message["token"] = Guid.NewGuid().ToString("N");
				message["callid"] = _ringingCall;
				_channel.Send(message, _notify);
				Console.WriteLine("Call {0} rings", _ringingCall);
			}
		}

		private static void EndCall()
		{
			lock (_channel)
			{
				if (_ringingCall == null)
				{
					return;
				}

				Dictionary<string, string> message = DeviceMessage();
				message["ring"] = "ringend";
				message["callid"] = _ringingCall;
				_channel.Send(message, _notify);
				Console.WriteLine("Call {0} ended", _ringingCall);
				_ringingCall = null;
			}
		}

		private static Dictionary<string, string> DeviceMessage()
		{
			Dictionary<string, string> message = new Dictionary<string, string>();
			message["ip-address"] = "127.0.0.1";
			message["http-port"] = _httpPort.ToString();
			message["description"] = DESCRIPTION;
			return message;
		}

		private static void Channel_MessageReceived(object sender, UdpChannelMessageReceivedEventArgs e)
		{
			string scan;
			if (e.Message.TryGetValue("scan", out scan) && scan == "1")
			{
				_channel.Send(DeviceMessage(), (IPEndPoint)e.Source);
				Console.WriteLine("Scan from {0} answered", e.Source);
			}
		}

		private static void Serve(HttpListenerContext context)
		{
			string path = context.Request.Url.AbsolutePath;
			Match camera = Regex.Match(path, @"^/enu/camera(\d+)x(\d+)\.jpg$");

			if (camera.Success)
			{
				int fps;
				if (!int.TryParse(context.Request.QueryString["fps"], out fps) || fps < 1)
				{
					fps = 1;
				}
				Stream(context.Response, int.Parse(camera.Groups[1].Value), int.Parse(camera.Groups[2].Value), fps);
			}
			else if (path == "/enu/lockstate.xml")
			{
				for (int n = 1; n <= 4; n++)
				{
					if (context.Request.QueryString["lock" + n + "state"] == "1")
					{
						Console.WriteLine("Switch {0} opened", n);
					}
				}
				Answer(context.Response, "<lockstate result=\"ok\"/>");
			}
			else if (path == "/enu/callctrl.xml")
			{
				string callId = context.Request.QueryString["call-cancel"];
				Console.WriteLine("Call {0} hung up", callId);
				Answer(context.Response, "<callctrl result=\"ok\"/>");
				if (callId != null && callId == _ringingCall)
				{
					EndCall();
				}
			}
			else
			{
				context.Response.StatusCode = 404;
				context.Response.Close();
			}
		}

		private static void Answer(HttpListenerResponse response, string xml)
		{
			byte[] body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?>\n" + xml + "\n");
			response.ContentType = "text/xml";
			response.ContentLength64 = body.Length;
			response.OutputStream.Write(body, 0, body.Length);
			response.Close();
		}

		// sends numbered frames until the client goes away
		private static void Stream(HttpListenerResponse response, int width, int height, int fps)
		{
			response.ContentType = "multipart/x-mixed-replace;boundary=" + BOUNDARY;
			try
			{
				for (int frame = 1; ; frame++)
				{
					byte[] jpeg = DrawFrame(width, height, frame);
					byte[] header = Encoding.ASCII.GetBytes("--" + BOUNDARY + "\r\nContent-Type: image/jpeg\r\nContent-Length: " + jpeg.Length + "\r\n\r\n");
					response.OutputStream.Write(header, 0, header.Length);
					response.OutputStream.Write(jpeg, 0, jpeg.Length);
					response.OutputStream.Write(new byte[] { (byte)'\r', (byte)'\n' }, 0, 2);
					response.OutputStream.Flush();
					Thread.Sleep(1000 / fps);
				}
			}
			catch (Exception)
			{
				response.Abort();
			}
		}

		private static byte[] DrawFrame(int width, int height, int frame)
		{
			using (Bitmap bitmap = new Bitmap(width, height))
			using (Graphics graphics = Graphics.FromImage(bitmap))
			using (Font font = new Font(FontFamily.GenericSansSerif, 10))
			using (MemoryStream jpeg = new MemoryStream())
			{
				graphics.Clear(Color.DarkSlateGray);
				graphics.DrawString("Frame " + frame, font, Brushes.White, 5, 5);
				bitmap.Save(jpeg, ImageFormat.Jpeg);
				return jpeg.ToArray();
			}
		}
	}
}
