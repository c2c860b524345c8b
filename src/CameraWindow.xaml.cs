/*
 * Shows one camera's live stream in a window and sends switch and hang-up requests to the device.
 * The constructor builds toolbar buttons and checks menu items from its own settings object, and
 * creates a HipCamera receiver whose frames arrive through ImageUpdated. Connect must then be
 * called to set the device URI, token and call id and start the stream. Changing framerate or
 * resolution replaces the receiver through Reconnect, while zoom only resizes the frame. Button
 * clicks build a list of request URIs that a BackgroundWorker sends one by one, going through the
 * dispatcher and a reconnect when a monitoring window is open and no hang-up is pending.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Image = System.Windows.Controls.Image;

namespace HipEye2
{
	/// <summary>
	/// Interaction logic for CameraWindow.xaml
	/// </summary>
	public partial class CameraWindow : Window
	{
		private SettingsData _settings;
		private CameraSettings _cameraSettings;

		private HipCamera hipCamera;

		private string _windowId;
		private bool _callInProgress = false;

		/// <summary>
		/// Sends button requests off the UI thread; a click that arrives while it is busy is
		/// dropped.
		/// </summary>
		private BackgroundWorker bwSendRequest = new BackgroundWorker();

		Uri _deviceUri;
		string _token;
		string _callId;

		/// <summary>
		/// Set when a hang-up button is clicked; from then on the worker stops the receiver and
		/// sends directly without reconnecting.
		/// </summary>
		bool _isClosing = false;

		public CameraWindow(SettingsData settings, CameraSettings cameraSettings, string windowId)
		{
			this.InitializeComponent();

			_windowId = windowId;
			// The menu handlers write resolution, framerate and zoom into the object returned by
			// ShallowCopy, not into the settings passed in.
			_settings = settings.ShallowCopy();
			_cameraSettings = cameraSettings;

			InitializeWindow();
			UpdateWindow();

			// start image receiver
			hipCamera = new HipCamera(ImageUpdated, this.Dispatcher, null);

			// No RunWorkerCompleted handler is attached, so nothing runs on the UI thread after a
			// batch is sent.
			bwSendRequest.DoWork += bwSendRequest_DoWork;
		}

		private void InitializeWindow()
		{
			// Counts only visible buttons, so default names skip hidden ones: if the first setting
			// is HIDE, the next shown button is named "Button 1".
			int numButtons = 0;
			foreach (ButtonSettings s in _settings.buttonSettings)
			{
				if (s._function != ButtonSettings.HIDE)
				{
					string name = s._name != "" ? s._name : "Button " + (numButtons+1);
					Button button = new Button();
					button.Click += new RoutedEventHandler(button_Click);
					button.Margin = new Thickness(5.0);
					button.Tag = s;
					button.ToolTip = name;
					// A negative icon index makes the button show its name as text.
					if (s._icon >= 0)
					{
						Image img = new Image();
						img.Source = ButtonIcons.GetIcon(s._icon);
						img.Width = 16;
						button.Content = img;
					}
					else
					{
						// fall back to text
						button.Content = name;
					}
					CameraWindow_ButtonPanel.Children.Add(button);
					numButtons++;
				}
			}

			// Menu items are checked by matching their Header text, e.g. 320 and 240 give
			// "320x240"; if nothing matches, no item is checked.
			foreach (MenuItem i in ResolutionMenu.Items)
			{
				if ((string)i.Header == _settings.resolutionX + "x" + _settings.resolutionY)
				{
					i.IsChecked = true;
				}
			}

			foreach (MenuItem i in FramerateMenu.Items)
			{
				if ((string)i.Header == _settings.framerate + " fps")
				{
					i.IsChecked = true;
				}
			}

			foreach (MenuItem i in ZoomMenu.Items)
			{
				if ((string)i.Header == "x " + _settings.zoom)
				{
					i.IsChecked = true;
				}
			}
		}

		public void Connect(string token = null, string callId = null)
		{
			_deviceUri = new Uri("http://" + _cameraSettings._address);
			_token = token;
			_callId = callId;

			Show();
			this.Focus();

			// Applied on every Connect, including reconnects after a settings change.
			this.Topmost = _settings.stayOnTop;

			UpdateStream();
			UpdateWindow();
		}

		private void UpdateStream()
		{
			// Zoom is not part of the stream request, which is why zoom changes need no reconnect.
			CameraResolution res = new CameraResolution(_settings.resolutionX, _settings.resolutionY, _settings.framerate);
			hipCamera.UpdateStream(_deviceUri, _token, res);
		}

		/// <summary>
		/// Stream settings are applied by replacing the receiver; the token and call id are kept.
		/// </summary>
		private void Reconnect()
		{
			// stop receiving images
			hipCamera.StopReceive();

			// initialize HipCamera instance
			hipCamera = new HipCamera(ImageUpdated, this.Dispatcher, null);

			// update camera stream
			Connect(_token, _callId);
		}

		private void UpdateWindow()
		{
			// Frame size is resolution times zoom, e.g. 320x240 at zoom 2 gives a 640x480 frame.
			CameraWindow_ImageFrame.Width = _settings.resolutionX * _settings.zoom;
			CameraWindow_ImageFrame.Height = _settings.resolutionY * _settings.zoom;

			// An empty camera name falls back to "Camera", giving e.g. "Camera - address
			// (320x240)".
			cameraWindow.Title = (_cameraSettings._name == "" ? "Camera" : _cameraSettings._name)
				+ " - " + _cameraSettings._address + " (" + _settings.resolutionX + "x" + _settings.resolutionY + ")";
		}

		/// <summary>
		/// Puts the window's bottom-right corner 10 px inside the primary screen's working area; it
		/// runs on every SizeChanged, so the window is re-anchored after each zoom or resolution
		/// change.
		/// </summary>
		private void SetWindowPosition()
		{
			System.Drawing.Rectangle screenRect = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
			int posX = screenRect.Right - (int)this.ActualWidth - 10;
			int posY = screenRect.Bottom - (int)this.ActualHeight - 10;
			this.Left = posX;
			this.Top = posY;
		}

		/// <summary>
		/// True only when the right or bottom edge passes the working area; left and top edges are
		/// not checked.
		/// </summary>
		private bool IsWindowOutOfScreen()
		{
			System.Drawing.Rectangle screenRect = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;

			double bound_x = this.Left + this.ActualWidth;
			double bound_y = this.Top + this.ActualHeight;

			if (bound_x > screenRect.Right || bound_y > screenRect.Bottom)
			{
				return true;
			}

			return false;
		}

		private void CameraWindow_OnClose(object sender, EventArgs e)
		{
			// stop receiving images
			hipCamera.StopReceive();

			// Removing the window under _windowId comes last, after the receiver is stopped and
			// the worker disposed.
			bwSendRequest.Dispose();

			// remove window from the records
			ActiveWindows.RemoveWindow(_windowId);
		}

		public void ImageUpdated(System.Drawing.Image image)
		{
			CameraWindow_Image.Source = ImageConverter.ConvertImageToBitmapImage(image);
		}

		public void CallInProgress()
		{
			_callInProgress = true;

			Label label = new Label();
			label.Content = "Call in progress";
			label.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
			label.Foreground = new SolidColorBrush(Colors.Red);
			label.FontSize = 20;
			label.BorderBrush = new SolidColorBrush(Colors.Yellow);
			label.BorderThickness = new Thickness(3);
			// The overlay's size is copied once, so later zoom or resolution changes do not resize
			// it.
			label.Width = CameraWindow_ImageFrame.Width;
			label.Height = CameraWindow_ImageFrame.Height;
			CameraWindow_ImageFrame.Children.Add(label);
		}

		private void MenuItemCopyToClipboard_Click(object sender, RoutedEventArgs e)
		{
			// copy image to clipboard; before the first frame there is none to copy
			if (CameraWindow_Image.Source != null)
				System.Windows.Clipboard.SetImage((System.Windows.Media.Imaging.BitmapSource)CameraWindow_Image.Source);
		}

		private void MenuItemCloseWindow_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		private void MenuItemFramerate_Click(object sender, RoutedEventArgs e)
		{
			string framerate = (string)((MenuItem)sender).Tag;
			// Convert.ToInt32 throws FormatException if the Tag is not a number. Settings are
			// updated before Reconnect so the new stream uses them.
			_settings.framerate = Convert.ToInt32(framerate);
			CheckMenuItem((MenuItem)sender);
			UpdateWindow();
			Reconnect();
		}

		private void MenuItemZoom_Click(object sender, RoutedEventArgs e)
		{
			string zoom = (string)((MenuItem)sender).Tag;
			_settings.zoom = Convert.ToInt32(zoom);
			CheckMenuItem((MenuItem)sender);
			UpdateWindow();
		}

		private void MenuItemResolution_Click(object sender, RoutedEventArgs e)
		{
			// Any Tag not listed below falls back to 160x120.
			const int DEFAULT_RESOLUTION_X = 160;
			const int DEFAULT_RESOLUTION_Y = 120;

			int resX = DEFAULT_RESOLUTION_X;
			int resY = DEFAULT_RESOLUTION_Y;

			string resolution = (string)((MenuItem)sender).Tag;
			switch (resolution)
			{
				case "160x120":
					resX = 160;
					resY = 120;
					break;
				case "320x240":
					resX = 320;
					resY = 240;
					break;
				case "352x288":
					resX = 352;
					resY = 288;
					break;
				case "640x480":
					resX = 640;
					resY = 480;
					break;
			}

			_settings.resolutionX = resX;
			_settings.resolutionY = resY;

			CheckMenuItem((MenuItem)sender);
			UpdateWindow();
			Reconnect();
		}

		private void button_Click(object sender, RoutedEventArgs e)
		{
			// The Tag holds the ButtonSettings attached in InitializeWindow.
			ButtonSettings s = (ButtonSettings)((Button)sender).Tag;

			List<Uri> requestList = new List<Uri>();
			// Functions other than SWITCH1 to SWITCH4 add no switch request, so a hang-up-only
			// button sends just the hang-up.
			switch (s._function)
			{
				case ButtonSettings.SWITCH1:
					requestList.Add(RequestUri_Switch(1));
					break;
				case ButtonSettings.SWITCH2:
					requestList.Add(RequestUri_Switch(2));
					break;
				case ButtonSettings.SWITCH3:
					requestList.Add(RequestUri_Switch(3));
					break;
				case ButtonSettings.SWITCH4:
					requestList.Add(RequestUri_Switch(4));
					break;
			}

			if (s._hangup)
			{
				requestList.Add(RequestUri_Hangup());
				_isClosing = true;
			}

			if (bwSendRequest.IsBusy != true)
			{
				bwSendRequest.RunWorkerAsync(requestList);
			}

		}

		private void cameraWindow_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			SetWindowPosition();
		}

		private void bwSendRequest_DoWork(object sender, DoWorkEventArgs e)
		{
			// The list may contain a null hang-up URI, which is skipped below.
			List<Uri> requestList = (List<Uri>)e.Argument;

			// stop receiving images until request handled
			if (_isClosing)
			{
				hipCamera.StopReceive();
			}

			foreach (Uri u in requestList)
			{
				if (u != null)
				{
					WebRequest req = WebRequest.Create(u);
					req.Timeout = 5000;

					// Send wih reconnect when a monitoring window is running
					if (!_isClosing && ActiveWindows.IsMonitoringWindowOpen())
					{
						// Dispatcher.Invoke runs the send and reconnect on the UI thread and
						// blocks this worker until it finishes.
						Dispatcher.Invoke(new SendWithReconnectDelegate(SendWithReconnect), req);
					}
					else
					{
						// Runs on the worker thread, so any failure message box is shown from that
						// thread.
						SendRequest(req);
					}
				}
			}
		}

		delegate void SendWithReconnectDelegate(WebRequest req);

		/// <summary>
		/// The response is fetched only to complete the request. Only WebException is caught here;
		/// other exceptions go to the caller.
		/// </summary>
		private void SendRequest(WebRequest req)
		{
			try
			{
				req.GetResponse();
			}
			catch (WebException)
			{
				MessageBox.Show("Failed to send request. Unable to connect to the remote server.", "Network Error", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
			finally
			{
				req.Abort();
			}
		}

		/// <summary>
		/// Stops this window's receiver before sending, then creates a fresh receiver and calls
		/// Connect with the same token and call id. Any exception in that sequence shows the
		/// warning, and the old receiver stays stopped.
		/// </summary>
		private void SendWithReconnect(WebRequest req)
		{
			try
			{
				// need to stop the other receiver before sending the request
				hipCamera.StopReceive();
				SendRequest(req);

				// initialize HipCamera instance
				hipCamera = new HipCamera(ImageUpdated, this.Dispatcher, null);

				// update camera stream
				Connect(_token, _callId);
			}
			catch (Exception)
			{
				MessageBox.Show("Unable to connect to the remote server.", "Network Error", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}

		private Uri RequestUri_Switch(int id)
		{
			// E.g. id 2 gives "/enu/lockstate.xml?lock2state=1", with "&tok=" and the token added
			// when one is set.
			string path = "/enu/lockstate.xml?lock" + id + "state=1";
			if (_token != null)
			{
				path += "&tok=" + _token;
			}
			// The path is absolute, so it replaces any path in the device address and keeps only
			// the scheme, host and port.
			return new Uri(_deviceUri, path);
		}

		private Uri RequestUri_Hangup()
		{
			if (_callId == null) return null;
			string path = "/enu/callctrl.xml?call-cancel=" + _callId;
			if (_token != null)
			{
				path += "&tok=" + _token;
			}
			return new Uri(_deviceUri, path);
		}

		private void CheckMenuItem(MenuItem item)
		{
			// Assumes the parent is a MenuItem whose items are all MenuItems; it unchecks every
			// sibling and then checks this one, so exactly one stays checked.
			MenuItem m = (MenuItem)item.Parent;
			foreach (MenuItem i in m.Items)
			{
				i.IsChecked = false;
			}
			item.IsChecked = true;
		}
	}
}
