using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using HipEye;
using Xunit;

namespace HipEye2.Tests
{
	// the stand-in device of stubs/IntercomDevice, on free ports but for the scan port 8002
	public class IntercomDevice : IDisposable
	{
		public readonly int HttpPort = Ports.FreeTcp();
		public readonly ushort NotifyPort = Ports.FreeUdp();
		public readonly Process Process;

		public IntercomDevice()
		{
			ManualResetEvent ready = new ManualResetEvent(false);
			ProcessStartInfo start = new ProcessStartInfo("mono",
				Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IntercomDevice.exe") + " " + HttpPort + " 127.0.0.1:" + NotifyPort + " 8002");
			start.UseShellExecute = false;
			start.RedirectStandardInput = true;
			start.RedirectStandardOutput = true;
			Process = Process.Start(start);
			// Any line of output marks the device as ready; its first line is written after its
			// HTTP listener has started.
			Process.OutputDataReceived += (sender, e) => ready.Set();
			Process.BeginOutputReadLine();
			Assert.True(ready.WaitOne(20000));
		}

		public void Dispose()
		{
			// Runs after every test of the class has finished.
			Process.Kill();
		}
	}

	public class IntercomDeviceTests : IClassFixture<IntercomDevice>
	{
		private readonly IntercomDevice _device;

		public IntercomDeviceTests(IntercomDevice device)
		{
			_device = device;
		}

		[Fact]
		public void CameraStreamGivesImagesAndStopCancelsOnce()
		{
			// HipCamera's hand-over from the web reader to the parser, up to its Dispatcher.Invoke
			Regex contentType = new Regex(@"(?<value>[-a-zA-Z0-9/]+)(?:;boundary=(?<boundary>[-a-zA-Z0-9]+))?");
			List<Image> images = new List<Image>();
			List<NetworkErrorCodes> errors = new List<NetworkErrorCodes>();
			ManualResetEvent twoImages = new ManualResetEvent(false);
			ManualResetEvent error = new ManualResetEvent(false);
			MultipartParser parser = null;

			AsyncWebReader reader = new AsyncWebReader();
			reader.DataReady += (sender, e) =>
			{
				// Offset 0 marks the first chunk of a response. Its Content-Type, e.g.
				// "multipart/x-mixed-replace;boundary=frame", gives the boundary "frame"; with no
				// boundary in it the result is empty and the parser learns the delimiter from the
				// first line that starts with "--".
				if (e.Offset == 0)
				{
					Match m = contentType.Match(e.Response.ContentType);
					Assert.Equal("multipart/x-mixed-replace", m.Result("${value}"));
					parser = new MultipartParser(m.Result("${boundary}"));
					parser.ResponseReady += (s, part) =>
					{
						// Headers is case-insensitive, so any spelling of the name matches.
						if (part.Headers["Content-Type"] == "image/jpeg")
						{
							images.Add(Image.FromStream(part.ContentStream));
						}
						// Images may keep arriving after the second one, hence GetRange(0, 2)
						// below.
						if (images.Count == 2)
						{
							twoImages.Set();
						}
					};
				}
				parser.ParseMultipartContent(e.Data);
			};
			reader.NetworkError += (sender, code) => { errors.Add(code); error.Set(); };

			reader.Start(new Uri("http://127.0.0.1:" + _device.HttpPort + "/enu/camera160x120.jpg?fps=5"));
			Assert.True(twoImages.WaitOne(10000));
			// The wait of 500 milliseconds after the first NetworkError lets a second one arrive,
			// so Assert.Single catches a duplicate.
			reader.Stop();
			Assert.True(error.WaitOne(5000));
			Thread.Sleep(500);

			Assert.All(images.GetRange(0, 2), image => Assert.Equal(new Size(160, 120), image.Size));
			Assert.Equal(NetworkErrorCodes.OkToCancel, Assert.Single(errors));
		}

		[Fact]
		public void RingAndEndNotifyTheCall()
		{
			UdpChannel channel = new UdpChannel(_device.NotifyPort);
			List<IDictionary<string, string>> messages = new List<IDictionary<string, string>>();
			// One release for each of the two expected messages.
			Semaphore received = new Semaphore(0, 2);
			channel.MessageReceived += (sender, e) => { messages.Add(e.Message); received.Release(); };

			// The channel is already bound to NotifyPort, so the device's ringbegin message is not
			// lost.
			_device.Process.StandardInput.WriteLine("ring");
			Assert.True(received.WaitOne(5000));
			_device.Process.StandardInput.WriteLine("end");
			Assert.True(received.WaitOne(5000));
			channel.Close();

			Assert.Equal("ringbegin", messages[0]["ring"]);
			Assert.Equal("127.0.0.1", messages[0]["ip-address"]);
			Assert.Equal(_device.HttpPort.ToString(), messages[0]["http-port"]);
			Assert.NotEmpty(messages[0]["token"]);
			Assert.Equal("ringend", messages[1]["ring"]);
			// The end message carries the call id of the ring it ends.
			Assert.Equal(messages[0]["callid"], messages[1]["callid"]);
		}

		private static T Find<T>(Form form, string name) where T : Control
		{
			// Searches nested controls too; a missing name throws on [0].
			return (T)form.Controls.Find(name, true)[0];
		}

		private static void WaitFor(Func<bool> condition)
		{
			// Polls up to 100 times, 50 milliseconds apart, pumping messages so the dialog's timer
			// can fire; on timeout it just returns and the asserts that follow fail.
			for (int i = 0; i < 100 && !condition(); i++)
			{
				Application.DoEvents();
				Thread.Sleep(50);
			}
		}

		[Fact]
		public void NetworkScanFindsTheDevice()
		{
			using (NetScanDialog dialog = new NetScanDialog())
			{
				dialog.Show();
				// Sends to the device on loopback instead of broadcasting.
				Find<TextBox>(dialog, "textBoxAddress").Text = "127.0.0.1";
				Find<Button>(dialog, "buttonScan").PerformClick();
				ListBox devices = Find<ListBox>(dialog, "listBoxDevices");
				WaitFor(() => devices.Items.Count > 0);
				devices.SelectedIndex = 0;
				Find<Button>(dialog, "buttonOk").PerformClick();

				Assert.Equal(DialogResult.OK, dialog.DialogResult);
				Assert.Equal("127.0.0.1", dialog.SelectedDevice.ipAddress);
				Assert.Equal(_device.HttpPort.ToString(), dialog.SelectedDevice.httpPort);
				Assert.Equal("Intercom device stand-in", dialog.SelectedDevice.description);
				// Matches a status such as "1 device(s) answered".
				Assert.Contains("1", Find<Label>(dialog, "labelStatus").Text);
			}
		}

		[Fact]
		public void NetworkScanOfBadAddressListsNothing()
		{
			using (NetScanDialog dialog = new NetScanDialog())
			{
				dialog.Show();
				// 300 is not a valid octet, so IPAddress.TryParse fails and Scan returns before
				// any channel is opened.
				Find<TextBox>(dialog, "textBoxAddress").Text = "127.0.0.300";
				Button scan = Find<Button>(dialog, "buttonScan");
				scan.PerformClick();

				Assert.True(scan.Enabled);
				Assert.Empty(Find<ListBox>(dialog, "listBoxDevices").Items);
				Assert.Contains("127.0.0.300", Find<Label>(dialog, "labelStatus").Text);
				// nothing selected: OK does not close
				Find<Button>(dialog, "buttonOk").PerformClick();
				Assert.Equal(DialogResult.None, dialog.DialogResult);
			}
		}
	}
}
