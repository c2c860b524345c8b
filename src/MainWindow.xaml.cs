using HipEye;
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace HipEye2
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		// UDP port number for incomming call notifications
		private ushort _udpPort;
		
		// instance of application (hold for singleton-style access)
		private static MainWindow instance = null;

		// an object that displays the Trayicon inside a system tray and
		// adds functionality to it
		private System.Windows.Forms.NotifyIcon m_notifyIcon;
		
		// application settings
		public static  string SettingsDataPath = System.Windows.Forms.Application.LocalUserAppDataPath + "/settings.xml";

		public static string SurveillanceDataPath = System.Windows.Forms.Application.LocalUserAppDataPath + "/surveillance.xml";

		// runtime settings
		private SettingsData _settings;

		private UdpChannel _udpListener;
		private delegate void UdpMessageReceivedDelegate(object source, UdpChannelMessageReceivedEventArgs e);
		
		public static MainWindow Instance { 
			get { return instance; }
		}
		
		public MainWindow()
		{
			// Set first so Instance is available while settings and controls load.
			instance = this;
			_udpPort = 8003;
			
			// load settings
			_settings = SettingsData.Load(SettingsDataPath);

			// initialize controls
			InitializeComponent();
			
			// hide main window
			this.Hide();
			
			// initialize tray icon
			InitializeTrayIcon();

			// start listening for UDP calls notifications
			try
			{
				_udpListener = new UdpChannel(_udpPort);
				_udpListener.MessageReceived += _udpListener_MessageReceived;
			}
			catch (Exception)
			{
				string message = "Initialization of UDP channel failed. \n\nMake sure the application is not already running and that no other aplication is using port " + _udpPort + ". \n\nThe application will now terminate.";
				MessageBox.Show(message, "Application Error", MessageBoxButton.OK, MessageBoxImage.Error);
				// Closing from the constructor ends startup when the port cannot be bound.
				Close();
			}
		}
		
		
		public void ShowSettingsWindow()
		{
			if (!ActiveWindows.FocusSettingsWindow())
			{
				SettingsWindow w = new SettingsWindow(_settings, InitializeContextMenu );
				w.Show();
				
				ActiveWindows.RegisterSettingsWindow(w);
			}
		}
		
		
		public void ShowMonitoringWindow()
		{
			if (!ActiveWindows.FocusMonitoringWindow())
			{
				MonitoringWindow w = new MonitoringWindow(_settings);
				w.Show();
			
				ActiveWindows.RegisterMonitoringWindow(w);
			}
		}
		
		
		private void AutoPopupCameraWindow(string address, string name, string token, string callId)
		{
			// create an ad-hoc camera settings object
			CameraSettings cameraSettings = new CameraSettings(address, name, false);
			
			// show the camera window according to the settings and address 
			ShowCameraWindow(cameraSettings, token, callId);
			
			// get instance of a window and set it as if it had a call going
			CameraWindow window = (CameraWindow)ActiveWindows.GetWindow(address);
			// The window is marked as in a call whether it was just created or already open.
			if (window != null)
				window.CallInProgress();
		}
		
		
		private void ShowCameraWindow(CameraSettings cameraSettings, string token = null, string callId = null)
		{
			ShowCameraWindow(_settings, cameraSettings, token, callId);
		}
		
		
		public static void ShowCameraWindow(SettingsData settingsData, CameraSettings cameraSettings, string token = null, string callId = null)
		{
			string address = cameraSettings._address;
			
			// When a window for this address is already open, it is only brought to front, and
			// token and callId are not passed to it.
			if (ActiveWindows.SetFocus(address))						// if address points to an existing widow
				return;													// put window on top and stop 
			
			// if configured so, close all open windows
			if (!settingsData.multipleCameraWindows && ActiveWindows.Count > 0)
				ActiveWindows.CloseAll();
			
			CameraWindow cameraWindow = new CameraWindow(settingsData, cameraSettings, address);

			// connect to the camera
			cameraWindow.Connect(token, callId);
			
			ActiveWindows.AddWindow(cameraWindow, address);
		}

		
		private void _udpListener_MessageReceived(object source, UdpChannelMessageReceivedEventArgs e)
		{
			// invoke because we are in a different thread
			this.Dispatcher.Invoke(new UdpMessageReceivedDelegate(UdpMessageReceived), new object[] {source, e});
		}
		
		
		private void UdpMessageReceived(object source, UdpChannelMessageReceivedEventArgs e)
		{
			string ipAddress, httpPort, description, ring, token, callId;
			
			e.Message.TryGetValue("ip-address", out ipAddress);
			e.Message.TryGetValue("http-port", out httpPort);
			e.Message.TryGetValue("description", out description);
			e.Message.TryGetValue("ring", out ring);
			e.Message.TryGetValue("token", out token);
			e.Message.TryGetValue("callid", out callId);
			
			// Missing fields fall back to port 80 and the sender's IP. A missing ring value, or
			// any other value, does nothing.
			if (httpPort == null)
				httpPort = "80";
				
			if (ipAddress == null) 
				ipAddress = ((System.Net.IPEndPoint)e.Source).Address.ToString();
				
			string address = ipAddress + ":" + httpPort;
			string name    = description != null ? description : "Incomming call";

			if (ring == "ringbegin")
				AutoPopupCameraWindow(address, name, token, callId);
				
			if (ring == "ringend")
				ActiveWindows.CloseWindow(address);
		}
		
		
		private void MainWindow_Click_Exit (object sender, EventArgs e)
		{
			this.Close();
		}
		
		
		private void MainWindow_Click_Monitoring (object sender, EventArgs e)
		{
			ShowMonitoringWindow();
		}
		
		
		private void MainWindow_Click_Settings(object sender, EventArgs e)
		{
			ShowSettingsWindow();
		}
		
		
		private void MainWindow_Click_About (object sender, EventArgs e)
		{
			new AboutWindow().ShowDialog();
		}
		
		
		private void OnClose(object sender, EventArgs args)
		{
			// Disposing the tray icon removes it from the tray right away.
			m_notifyIcon.Dispose();
			m_notifyIcon = null;
			
			// close resident windows if any
			foreach (Window window in Application.Current.Windows)
				if (window != this)
					window.Close();
			
			// clean  instance variable
			instance = null;
		}
		
		
		// initializes the tray icon (including context menu, balloon tip etc.)
		private void InitializeTrayIcon()
		{
			// create new tray icon, initialize it and add event handle
			m_notifyIcon = new System.Windows.Forms.NotifyIcon();

			m_notifyIcon.Text             = "BRILEVIO Helios IP Eye";
			m_notifyIcon.Icon             = HipEye2.Properties.Resources.hipeye;
			m_notifyIcon.Visible          = true;
			m_notifyIcon.BalloonTipText   = "BRILEVIO Helios IP Eye has started.";
			m_notifyIcon.BalloonTipTitle  = "HipEye";
			// Timeout in milliseconds.
			m_notifyIcon.ShowBalloonTip(2000);
			m_notifyIcon.ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip();
			
			InitializeContextMenu();
		}
		
		
		private void InitializeContextMenu()
		{
			// This method is also handed to SettingsWindow as a callback, so it may run many
			// times. Clearing both the items and their registrations keeps them from piling up.
			m_notifyIcon.ContextMenuStrip.Items.Clear();
			ActiveWindows.UnregisterAllMenuItems();			// remove stored references to menu items
			
			for (int i = 0; i < _settings.NumberOfCameras; i++)
			{
				CameraSettings cameraSettings = _settings.cameras[i];
				
				if (cameraSettings._address == null || cameraSettings._address == "")
					continue;

				if (!cameraSettings._displayInMenu)
					continue;
				
				string title = cameraSettings._name;
				
				// Unnamed cameras get a one-based title, e.g. index 0 gives "Show Camera #1".
				if (title == null || title == "")
					title = "Camera #" + (i+1);
				
				title = "Show " + title;
				
				// create menu item and initialize it with a tag property that holds its index
				System.Windows.Forms.ToolStripMenuItem item = new System.Windows.Forms.ToolStripMenuItem();
				
				item.Text  = title;
				item.Click += MainWindow_Click_Camera;
				item.Tag   = i;

				// The item is added only when the registration accepts it.
				if (ActiveWindows.RegisterMenuItem(cameraSettings._address, item))
					m_notifyIcon.ContextMenuStrip.Items.Add(item);
			}
			
			// A "-" text entry is shown as a separator in the context menu.
			m_notifyIcon.ContextMenuStrip.Items.Add("-");
			
			m_notifyIcon.ContextMenuStrip.Items.Add("Surveillance &window",
			                                        HipEye2.Properties.Resources.Show,
			                                        MainWindow_Click_Monitoring);
			                                        
			m_notifyIcon.ContextMenuStrip.Items.Add("-");
			
			m_notifyIcon.ContextMenuStrip.Items.Add("&Settings...",
			                                        HipEye2.Properties.Resources.Settings,
			                                        MainWindow_Click_Settings);
			
			m_notifyIcon.ContextMenuStrip.Items.Add("About...",
			                                        null,
			                                        MainWindow_Click_About);
			
			m_notifyIcon.ContextMenuStrip.Items.Add("E&xit",
			                                        null,
			                                        MainWindow_Click_Exit);
		}

		
		// event handler for context menu selections
		private void MainWindow_Click_Camera(object sender, EventArgs e)
		{
			System.Windows.Forms.ToolStripMenuItem menuItem = (System.Windows.Forms.ToolStripMenuItem)sender;
			// Tag holds the index into _settings.cameras at the time the menu was built. It stays
			// correct only while the menu is rebuilt after every change to the camera list.
			int            cameraIndex = (int)menuItem.Tag;
			CameraSettings camera      = _settings.cameras[cameraIndex];
			
			ShowCameraWindow(camera);
		}
	}
}
