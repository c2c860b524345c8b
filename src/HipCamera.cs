/*
 * Receives a camera's image stream over HTTP and hands each decoded JPEG frame to a callback, run
 * through the given dispatcher. UpdateStream builds the request path from the resolution and
 * optional token and starts the reader. Data chunks from the reader go to a MultipartParser,
 * created only when the response is multipart/x-mixed-replace, and its ResponseReady yields the
 * frames. A network error sends a blank bitmap of the last requested size through the same
 * callback, and the constructor's tag is set on every image it sends.
 */
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Threading;

using HipEye;

namespace HipEye2
{
    public class HipCamera
    {
        public delegate void ImageUpdatedCallback(Image image);
        private Image image;
        public Image Image
        {
            get { return image; }
        }

        private Regex _regexContentType;
        private AsyncWebReader _asyncWebReader;
        private MultipartParser _multipartParser;
        private int _imageCounter;
        private ImageUpdatedCallback ImageUpdated;
        private Dispatcher _dispatcher;
        private object _tag;
        private Uri _uri;
        private CameraResolution _resolution;

        public bool ConnectedTo(Uri uri)
        {
            return uri == _uri;
        }

        public HipCamera(ImageUpdatedCallback imageUpdated, Dispatcher dispatcher, object tag = null)
        {
            _imageCounter = 0;
            _asyncWebReader = new AsyncWebReader();
            _asyncWebReader.DataReady += DataReady;
            _asyncWebReader.NetworkError += NetworkError;

            // Captures the media type and an optional boundary, e.g.
            // "multipart/x-mixed-replace;boundary=frame" gives value "multipart/x-mixed-replace"
            // and boundary "frame"; the boundary is captured only when it follows the semicolon
            // directly, without spaces.
            _regexContentType = new Regex(@"(?<value>[-a-zA-Z0-9/]+)(?:;boundary=(?<boundary>[-a-zA-Z0-9]+))?");

            _tag = tag;

            _dispatcher = dispatcher;
            ImageUpdated = imageUpdated;
        }

        private void DataReady(object sender, AsyncWebReaderDataReadyEventArgs e)
        {
            // The chunk at offset 0 decides the parser, so each response gets a fresh one; for a
            // non-multipart response the parser is null and all of its data is dropped.
            if (e.Offset == 0)
            {
                Match m = _regexContentType.Match(e.Response.ContentType);

                if (m.Success && m.Result("${value}") == "multipart/x-mixed-replace")
                {
                    _multipartParser = new MultipartParser(m.Result("${boundary}"));
                    _multipartParser.ResponseReady += ResponseReady;
                }
                else
                {
                    _multipartParser = null;
                }
            }

            if (_multipartParser != null)
            {
                _multipartParser.ParseMultipartContent(e.Data);
            }
        }

        private void NetworkError(object sender, NetworkErrorCodes errorCode)
        {
            // OkToCancel shows no message, but the placeholder image is still sent.
            if (errorCode != NetworkErrorCodes.OkToCancel)
            {
                string msg = "Connection to the remote device failed. \n";
                if (_uri != null)
                {
                    msg += "Device address: " + _uri.Host + ":" + _uri.Port;
                }
                System.Windows.Forms.MessageBox.Show(msg, "Network error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
            VideoUnavailable();
        }

        // this function is invoked when multipart parser gets new picture
        private void ResponseReady(object sender, MultipartResponseReadyEventArgs e)
        {
            try
            {
                // Only JPEG parts become images; any exception in decoding or in the callback is
                // swallowed, dropping that frame without counting it.
                if (e.Headers["Content-Type"] == "image/jpeg")
                {
                    image = Image.FromStream(e.ContentStream);
                    image.Tag = _tag;
                    // Invoke blocks until the callback has run on the dispatcher's thread, and the
                    // counter is raised only after it returns.
                    _dispatcher.Invoke(ImageUpdated, image);
                    _imageCounter++;

                }
            }
            catch
            {
            }
        }

        public void UpdateStream(Uri uri, string token, CameraResolution resolution)
        {
            // The base uri and resolution are stored before the null check, so a null uri clears
            // the connection without starting a request; ConnectedTo compares against this base
            // uri, not the full request uri.
            _uri = uri;
            _resolution = resolution;

            if (uri == null)
            {
              return;
            }

            string path;
            if (token != null)
            {
                // For w=640, h=480, f=10 and token "abc" the path is
                // "/enu/camera640x480.jpg?fps=10&tok=abc"; because it begins with "/", new
                // Uri(uri, path) replaces the base uri's path and keeps its scheme, host and port.
                path = String.Format("/enu/camera{0}x{1}.jpg?fps={2}&tok={3}", resolution.w, resolution.h, resolution.f, token); 
            }
            else
            {
                path = String.Format("/enu/camera{0}x{1}.jpg?fps={2}", resolution.w, resolution.h, resolution.f); 
            }
            StartReceive(new Uri(uri, path));
        }

        private void StartReceive(Uri uri)
        {
            _asyncWebReader.Start(uri);
        }

        public void StopReceive()
        {
            // Clearing _uri makes ConnectedTo fail for the old address and leaves the address out
            // of any later error message.
            _uri = null;
            _asyncWebReader.Stop();
        }

        public int ImageCounter
        {
            get { return _imageCounter; }
        }

        private void VideoUnavailable()
        {
            // The placeholder takes its size from the resolution passed to the last UpdateStream
            // call.
            Image noVideoPicture = new Bitmap(_resolution.w, _resolution.h);
            noVideoPicture.Tag = _tag;
            _dispatcher.Invoke(ImageUpdated, noVideoPicture);
        }
    }
}
