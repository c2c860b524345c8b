/*
 * A dialog that sends one scan=1 message over a new UdpChannel to the typed address on port 8002,
 * collects replies for two seconds and lists them. ButtonScan_Click opens the channel and starts
 * the timer; Channel_MessageReceived adds each reply to _replies under a lock on the channel's
 * thread; Timer_Tick, on the UI thread, closes the channel, moves the replies into _devices and
 * fills the list box in that same order. ButtonOk_Click therefore maps the selected list index
 * straight to _devices.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows.Forms;

namespace HipEye
{
	public class DeviceInfo
	{
		public string ipAddress;
		public string httpPort;
		public string description;
	}

	/// <summary>
	/// Finds devices on the network: a scan=1 message goes to their UDP port and each reply that
	/// comes within two seconds is listed.
	/// </summary>
	public class NetScanDialog : Form
	{
		private const int SCAN_PORT = 8002;
		private const int SCAN_TIME = 2000;		// milliseconds

		private TextBox textBoxAddress;
		private Button buttonScan;
		private ListBox listBoxDevices;
		private Label labelStatus;

		private UdpChannel _channel;
		/// <summary>
		/// A Windows Forms timer, so Tick runs on the UI thread and may touch the controls.
		/// </summary>
		private Timer _timer;
		/// <summary>
		/// Shared with the channel's thread and always used under its own lock; _devices is used
		/// only on the UI thread.
		/// </summary>
		private List<DeviceInfo> _replies = new List<DeviceInfo>();
		private List<DeviceInfo> _devices = new List<DeviceInfo>();

		private DeviceInfo _selectedDevice;
		public DeviceInfo SelectedDevice
		{
			get { return _selectedDevice; }
		}

		public NetScanDialog()
		{
			Text = "Search for cameras";
			ClientSize = new System.Drawing.Size(320, 260);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;

			textBoxAddress = new TextBox();
			textBoxAddress.Name = "textBoxAddress";
			textBoxAddress.Text = "255.255.255.255";		// broadcast address
			textBoxAddress.SetBounds(10, 10, 210, 20);

			buttonScan = new Button();
			buttonScan.Name = "buttonScan";
			buttonScan.Text = "Scan";
			buttonScan.SetBounds(230, 8, 80, 24);
			buttonScan.Click += ButtonScan_Click;

			listBoxDevices = new ListBox();
			listBoxDevices.Name = "listBoxDevices";
			listBoxDevices.SetBounds(10, 40, 300, 150);

			labelStatus = new Label();
			labelStatus.Name = "labelStatus";
			labelStatus.SetBounds(10, 195, 300, 20);

			Button buttonOk = new Button();
			buttonOk.Name = "buttonOk";
			buttonOk.Text = "OK";
			buttonOk.SetBounds(140, 225, 80, 24);
			buttonOk.Click += ButtonOk_Click;

			Button buttonCancel = new Button();
			buttonCancel.Text = "Cancel";
			// Closes a dialog shown with ShowDialog, with DialogResult.Cancel.
			buttonCancel.DialogResult = DialogResult.Cancel;
			buttonCancel.SetBounds(230, 225, 80, 24);

			Controls.AddRange(new Control[] { textBoxAddress, buttonScan, listBoxDevices, labelStatus, buttonOk, buttonCancel });
			// Enter runs ButtonOk_Click, which keeps the dialog open while nothing is selected.
			AcceptButton = buttonOk;
			CancelButton = buttonCancel;

			_timer = new Timer();
			_timer.Interval = SCAN_TIME;
			_timer.Tick += Timer_Tick;
		}

		private void ButtonScan_Click(object sender, EventArgs e)
		{
			// Cleared before the address is checked, so a bad address leaves an empty list.
			listBoxDevices.Items.Clear();
			_devices.Clear();

			IPAddress address;
			if (!IPAddress.TryParse(textBoxAddress.Text, out address))
			{
				labelStatus.Text = "Not a valid address: " + textBoxAddress.Text;
				return;
			}

			lock (_replies)
			{
				_replies.Clear();
			}

			// Port 0 takes any free local port; replies must come back to the port picked here.
			_channel = new UdpChannel(0);
			_channel.MessageReceived += Channel_MessageReceived;

			Dictionary<string, string> message = new Dictionary<string, string>();
			message["scan"] = "1";
			_channel.Send(message, new IPEndPoint(address, SCAN_PORT));

			labelStatus.Text = "Scanning...";
			// Kept disabled until Tick, so one scan's channel is closed before the next opens.
			buttonScan.Enabled = false;
			_timer.Start();
		}

		// runs on the channel's thread
		private void Channel_MessageReceived(object sender, UdpChannelMessageReceivedEventArgs e)
		{
			DeviceInfo device = new DeviceInfo();

			e.Message.TryGetValue("ip-address", out device.ipAddress);
			e.Message.TryGetValue("http-port", out device.httpPort);
			e.Message.TryGetValue("description", out device.description);

			// A reply without http-port is taken as port 80.
			if (device.httpPort == null)
				device.httpPort = "80";

			// Without ip-address the sender's own address is used.
			if (device.ipAddress == null)
				device.ipAddress = ((IPEndPoint)e.Source).Address.ToString();

			lock (_replies)
			{
				_replies.Add(device);
			}
		}

		private void Timer_Tick(object sender, EventArgs e)
		{
			// Stopping first makes the timer fire once per scan.
			_timer.Stop();
			_channel.Close();
			_channel = null;

			lock (_replies)
			{
				_devices.AddRange(_replies);
			}

			// Only devices found by this scan are listed, since _devices was cleared when Scan was
			// clicked.
			foreach (DeviceInfo device in _devices)
			{
				listBoxDevices.Items.Add(device.description + " (" + device.ipAddress + ":" + device.httpPort + ")");
			}

			labelStatus.Text = _devices.Count + " device(s) answered";
			buttonScan.Enabled = true;
		}

		private void ButtonOk_Click(object sender, EventArgs e)
		{
			// nothing selected: the dialog stays open
			if (listBoxDevices.SelectedIndex < 0)
			{
				return;
			}

			// The list items and _devices are filled in the same order and cleared together, so
			// the index matches.
			_selectedDevice = _devices[listBoxDevices.SelectedIndex];
			DialogResult = DialogResult.OK;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				_timer.Dispose();
				// Closes the channel of a scan that is still running when the dialog is disposed.
				if (_channel != null)
				{
					_channel.Close();
				}
			}
			base.Dispose(disposing);
		}
	}
}
