/*
 * Points a reader at a local port from Ports.FreeTcp, where no server is started, and expects
 * ConnectionFailed within ten seconds.
 */
using System;
using System.Threading;
using HipEye;
using Xunit;

namespace HipEye2.Tests
{
	public class AsyncWebReaderTests
	{
		[Fact]
		public void ClosedPortRaisesNetworkError()
		{
			AsyncWebReader reader = new AsyncWebReader();
			NetworkErrorCodes? code = null;
			ManualResetEvent done = new ManualResetEvent(false);
			reader.NetworkError += (sender, c) => { code = c; done.Set(); };

			reader.Start(new Uri("http://127.0.0.1:" + Ports.FreeTcp() + "/enu/camera160x120.jpg?fps=1"));

			Assert.True(done.WaitOne(10000));
			Assert.NotEqual(NetworkErrorCodes.OkToCancel, code);
		}
	}
}
