/*
 * Feeds built bodies to MultipartParser in fixed-size chunks and checks the parts it raises. The
 * cases are: Content-Length bodies split across chunks; bodies cut before the next delimiter when
 * there is no length, with a preamble, CRLF and LF line ends, and a boundary given with its "--";
 * and, with an empty boundary, a delimiter learned from the first line that starts with "--".
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using HipEye;
using Xunit;

namespace HipEye2.Tests
{
	public class MultipartParserTests
	{
		private static byte[] Jpeg(int width, int height)
		{
			using (Bitmap bitmap = new Bitmap(width, height))
			using (MemoryStream stream = new MemoryStream())
			{
				bitmap.Save(stream, ImageFormat.Jpeg);
				return stream.ToArray();
			}
		}

		private static byte[] Bytes(params object[] pieces)
		{
			// Strings become ASCII bytes and byte arrays are kept as they are, all joined in
			// order: Bytes("a", new byte[] { 1 }) gives 'a', 1.
			return pieces.SelectMany(p => p as byte[] ?? Encoding.ASCII.GetBytes((string)p)).ToArray();
		}

		private static List<MultipartResponseReadyEventArgs> Parse(string boundary, byte[] body, int chunkSize)
		{
			List<MultipartResponseReadyEventArgs> parts = new List<MultipartResponseReadyEventArgs>();
			MultipartParser parser = new MultipartParser(boundary);
			parser.ResponseReady += (sender, e) => parts.Add(e);
			// The last chunk may be shorter than chunkSize.
			for (int i = 0; i < body.Length; i += chunkSize)
			{
				parser.ParseMultipartContent(body.Skip(i).Take(chunkSize).ToArray());
			}
			return parts;
		}

		private static byte[] Content(MultipartResponseReadyEventArgs part)
		{
			MemoryStream content = new MemoryStream();
			part.ContentStream.CopyTo(content);
			return content.ToArray();
		}

		[Fact]
		public void PartsSplitAcrossChunksComeOutWhole()
		{
			byte[] first = Jpeg(160, 120);
			byte[] second = Jpeg(320, 240);
			byte[] body = Bytes(
				"--myboundary\r\nContent-Type: image/jpeg\r\nContent-Length: " + first.Length + "\r\n\r\n", first, "\r\n",
				"--myboundary\r\nContent-type: image/jpeg\r\nContent-Length: " + second.Length + "\r\n\r\n", second, "\r\n");

			// chunks of 50 bytes split the first headers and both bodies
			List<MultipartResponseReadyEventArgs> parts = Parse("myboundary", body, 50);

			Assert.Equal(2, parts.Count);
			// The second part spells its header "Content-type", so this checks that header names
			// are case-insensitive.
			Assert.Equal("image/jpeg", parts[1].Headers["Content-Type"]);
			Assert.Equal(first, Content(parts[0]));
			Assert.Equal(new Size(320, 240), Image.FromStream(parts[1].ContentStream).Size);
		}

		[Fact]
		public void PartWithoutContentLengthEndsBeforeNextDelimiter()
		{
			byte[] body = Bytes(
				"preamble\r\n--abc\r\nContent-Type: text/plain\r\n\r\nfirst\r\nbody\r\n",
				"--abc\nContent-Type: text/plain\n\nsecond\n--abc\n");

			// Seven-byte chunks split the delimiter and header lines across calls.
			List<MultipartResponseReadyEventArgs> parts = Parse("--abc", body, 7);

			Assert.Equal(2, parts.Count);
			// The CRLF inside the body stays; only the one in front of the delimiter is dropped.
			Assert.Equal("first\r\nbody", Encoding.ASCII.GetString(Content(parts[0])));
			Assert.Equal("second", Encoding.ASCII.GetString(Content(parts[1])));
		}

		[Fact]
		public void EmptyBoundaryTakesTheFirstDashLine()
		{
			byte[] body = Bytes(
				"--xyz\r\nContent-Type: text/plain\r\n\r\none\r\n--not\r\n",
				"--xyz\r\nContent-Type: text/plain\r\n\r\ntwo\r\n--xyz\r\n");

			// The whole body goes in as one chunk.
			List<MultipartResponseReadyEventArgs> parts = Parse("", body, body.Length);

			// "--not" differs from the learned "--xyz", so it stays inside the first body.
			Assert.Equal(new[] { "one\r\n--not", "two" }, parts.Select(p => Encoding.ASCII.GetString(Content(p))));
		}
	}
}
