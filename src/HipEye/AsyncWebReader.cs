using System;
using System.IO;
using System.Net;
using System.Threading;

namespace HipEye
{
	public enum NetworkErrorCodes
	{
		OkToCancel,				// the request was stopped on purpose
		ConnectionFailed		// the connection failed, broke or was closed by the device
	}

	public class AsyncWebReaderDataReadyEventArgs : EventArgs
	{
		public WebResponse Response;		// response the data belongs to
		public long Offset;					// bytes of this response read before this chunk
		public byte[] Data;					// the bytes of this chunk

		public AsyncWebReaderDataReadyEventArgs(WebResponse response, long offset, byte[] data)
		{
			Response = response;
			Offset = offset;
			Data = data;
		}
	}

	public delegate void NetworkErrorEventHandler(object sender, NetworkErrorCodes errorCode);

	/// <summary>
	/// Reads the body of an HTTP GET response on a background thread and hands it on chunk by
	/// chunk. Each request ends with exactly one NetworkError.
	/// </summary>
	public class AsyncWebReader
	{
		private const int CHUNK_SIZE = 16384;

		public event EventHandler<AsyncWebReaderDataReadyEventArgs> DataReady;
		public event NetworkErrorEventHandler NetworkError;

		// the running request and whether it was stopped on purpose
		private class Request
		{
			public HttpWebRequest web;
			public volatile bool stopped;
		}

		private Request _request;
		private readonly object _lock = new object();

		public void Start(Uri uri)
		{
			Request request = new Request();
			request.web = (HttpWebRequest)WebRequest.Create(uri);

			lock (_lock)
			{
				Stop();
				_request = request;
			}

			Thread thread = new Thread(() => Read(request));
			// a background thread does not keep the program alive
			thread.IsBackground = true;
			thread.Start();
		}

		/// <summary>
		/// Does not wait for the reader thread, whose handler may be waiting for the thread that
		/// called Stop.
		/// </summary>
		public void Stop()
		{
			lock (_lock)
			{
				if (_request != null)
				{
					_request.stopped = true;
					_request.web.Abort();
					_request = null;
				}
			}
		}

		private void Read(Request request)
		{
			try
			{
				using (WebResponse response = request.web.GetResponse())
				using (Stream stream = response.GetResponseStream())
				{
					byte[] buffer = new byte[CHUNK_SIZE];
					long offset = 0;
					int count;

					while ((count = stream.Read(buffer, 0, buffer.Length)) > 0 && !request.stopped)
					{
						byte[] data = new byte[count];
						Array.Copy(buffer, data, count);

						if (DataReady != null)
						{
							DataReady(this, new AsyncWebReaderDataReadyEventArgs(response, offset, data));
						}
						offset += count;
					}
				}
			}
			catch (WebException)
			{
			}
			catch (IOException)
			{
			}
			catch (ObjectDisposedException)
			{
			}

			if (NetworkError != null)
			{
				NetworkError(this, request.stopped ? NetworkErrorCodes.OkToCancel : NetworkErrorCodes.ConnectionFailed);
			}
		}
	}
}
