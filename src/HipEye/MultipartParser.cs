/*
 * Splits a multipart body, fed in chunks of any size and in order, into its parts with a
 * three-state machine: delimiter line, headers, body. ParseMultipartContent appends each chunk to
 * _buffer and runs the step for the current state until one reports that it needs more bytes. Each
 * step removes what it parsed with Consume, so _buffer always starts at the first unparsed byte,
 * and leftovers carry over to the next call. A body is cut by Content-Length when that header
 * parses; otherwise it ends before the line break in front of the next delimiter line. Each
 * finished body raises ResponseReady with that part's headers and a MemoryStream over a copy of
 * the body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace HipEye
{
	public class MultipartResponseReadyEventArgs : EventArgs
	{
		public IDictionary<string, string> Headers;		// headers of the part, names case-insensitive
		public Stream ContentStream;					// body of the part

		public MultipartResponseReadyEventArgs(IDictionary<string, string> headers, Stream contentStream)
		{
			Headers = headers;
			ContentStream = contentStream;
		}
	}

	/// <summary>
	/// Splits a multipart/x-mixed-replace body, fed in chunks of any size, into its parts.
	/// </summary>
	public class MultipartParser
	{
		public event EventHandler<MultipartResponseReadyEventArgs> ResponseReady;

		private enum State { Delimiter, Headers, Body }

		private static readonly byte[] DASHES = Encoding.ASCII.GetBytes("--");
		/// <summary>
		/// Matches the tail of "\r\n\r\n" from its first '\n', so the last header line keeps its
		/// '\r', which Trim removes later.
		/// </summary>
		private static readonly byte[] END_OF_HEADERS = Encoding.ASCII.GetBytes("\n\r\n");
		private static readonly byte[] END_OF_HEADERS_LF = Encoding.ASCII.GetBytes("\n\n");

		private byte[] _delimiter;			// null until the first "--" line when no boundary is given
		/// <summary>
		/// Bytes received but not yet parsed; starts empty.
		/// </summary>
		private byte[] _buffer = new byte[0];
		private State _state = State.Delimiter;
		private Dictionary<string, string> _headers;
		private int _contentLength;			// -1 when the part has no Content-Length

		public MultipartParser(string boundary)
		{
			if (boundary != "")
			{
				// Makes the delimiter start with "--": "myboundary" gives "--myboundary", while
				// "--abc" stays as it is.
				_delimiter = Encoding.ASCII.GetBytes(boundary.StartsWith("--") ? boundary : "--" + boundary);
			}
		}

		public void ParseMultipartContent(byte[] data)
		{
			// The pending bytes and the new chunk are copied into a fresh array, so each call
			// costs the size of everything still unparsed.
			byte[] buffer = new byte[_buffer.Length + data.Length];
			Buffer.BlockCopy(_buffer, 0, buffer, 0, _buffer.Length);
			Buffer.BlockCopy(data, 0, buffer, _buffer.Length, data.Length);
			_buffer = buffer;

			// each step consumes what it has parsed and returns false while it needs more data
			bool parsed = true;
			// After a body the state returns to Delimiter, so every part that is complete in the
			// buffer comes out in this one call.
			while (parsed)
			{
				switch (_state)
				{
					case State.Delimiter:
						parsed = ParseDelimiter();
						break;
					case State.Headers:
						parsed = ParseHeaders();
						break;
					default:
						parsed = ParseBody();
						break;
				}
			}
		}

		private bool ParseDelimiter()
		{
			int start;
			if (_delimiter != null)
			{
				// Searches the whole buffer, not only line starts, so a preamble, or the "\r\n"
				// left after a Content-Length body, is passed over.
				start = IndexOf(_delimiter, 0);
			}
			else
			{
				// the first line that starts with "--" is the delimiter
				start = IndexOfLine(DASHES);
			}

			// Waits until the delimiter line's '\n' has arrived, leaving the buffer untouched
			// until then.
			int end = start < 0 ? -1 : Array.IndexOf(_buffer, (byte)'\n', start);
			if (end < 0)
			{
				return false;
			}

			if (_delimiter == null)
			{
				// The learned delimiter is the whole line without its trailing '\r': "--xyz\r\n"
				// gives "--xyz".
				_delimiter = Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(_buffer, start, end - start).TrimEnd('\r'));
			}

			// Drops everything up to and including the delimiter line's '\n'.
			Consume(end + 1);
			_state = State.Headers;
			return true;
		}

		private bool ParseHeaders()
		{
			int end = IndexOf(END_OF_HEADERS, 0);
			int length = 3;
			int endLf = IndexOf(END_OF_HEADERS_LF, 0);
			// The earlier of the two endings wins, and length is the number of terminator bytes to
			// drop. Example: "A: b\r\n\r\nX" finds "\n\r\n" at 5, so the header text is bytes 0 to
			// 4 and Consume(8) leaves "X".
			if (end < 0 || (endLf >= 0 && endLf < end))
			{
				end = endLf;
				length = 2;
			}
			if (end < 0)
			{
				return false;
			}

			_headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

			// Lines are split on '\n' only. A line without a colon, or with the colon first, is
			// skipped, and a repeated name keeps its last value.
			foreach (string line in Encoding.ASCII.GetString(_buffer, 0, end).Split('\n'))
			{
				int colon = line.IndexOf(':');
				if (colon > 0)
				{
					_headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
				}
			}

			string contentLength;
			// A missing or non-numeric Content-Length gives -1, and a negative number stays
			// negative; either way ParseBody then searches for the next delimiter.
			if (!_headers.TryGetValue("Content-Length", out contentLength) || !int.TryParse(contentLength, out _contentLength))
			{
				_contentLength = -1;
			}

			Consume(end + length);
			_state = State.Body;
			return true;
		}

		private bool ParseBody()
		{
			int length = _contentLength;
			if (length < 0)
			{
				// without Content-Length the body ends before the line break in front of the
				// next delimiter
				int next = IndexOfLine(_delimiter);
				if (next < 0)
				{
					return false;
				}
				// Example: "first\r\nbody\r\n--abc" has the delimiter at 13, so length is 12, and
				// the '\r' at 11 brings it to 11: "first\r\nbody". A delimiter at 0 gives an empty
				// body.
				length = next == 0 ? 0 : next - 1;
				if (length > 0 && _buffer[length - 1] == '\r')
				{
					length--;
				}
			}
			else if (_buffer.Length < length)
			{
				// The whole body must be in the buffer before it is cut.
				return false;
			}

			byte[] body = new byte[length];
			Buffer.BlockCopy(_buffer, 0, body, 0, length);
			// A new headers dictionary is made for each part, so a handler may keep the one it
			// got.
			Consume(length);
			_state = State.Delimiter;

			if (ResponseReady != null)
			{
				ResponseReady(this, new MultipartResponseReadyEventArgs(_headers, new MemoryStream(body)));
			}
			return true;
		}

		private int IndexOf(byte[] pattern, int start)
		{
			// The loop does not run when the pattern is longer than the buffer, which gives -1.
			for (int i = start; i <= _buffer.Length - pattern.Length; i++)
			{
				int j = 0;
				while (j < pattern.Length && _buffer[i + j] == pattern[j])
				{
					j++;
				}
				if (j == pattern.Length)
				{
					return i;
				}
			}
			return -1;
		}

		// the first place where a line starts with the pattern
		private int IndexOfLine(byte[] pattern)
		{
			int index = IndexOf(pattern, 0);
			// Index 0 counts as a line start, because the buffer always begins just after a
			// consumed line or at the start of the body.
			while (index > 0 && _buffer[index - 1] != '\n')
			{
				index = IndexOf(pattern, index + 1);
			}
			return index;
		}

		private void Consume(int count)
		{
			// count must not exceed the buffer length.
			byte[] buffer = new byte[_buffer.Length - count];
			Buffer.BlockCopy(_buffer, count, buffer, 0, buffer.Length);
			_buffer = buffer;
		}
	}
}
