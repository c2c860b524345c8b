/*
 * Shows a grid of camera slots, each streaming a configured camera at slot resolution, and records
 * which camera sits in each slot in a SurveillanceLayout that is loaded at construction and saved
 * on close. Parallel 2D arrays indexed [column, row] hold the receiver, image, placeholder label
 * and optional title of each slot; an empty slot shows its label, and a filled slot shows its
 * image instead. Context menus built per slot carry the slot's IndexPair in Tag, or for camera
 * choices a Pair of camera index and slot, so click handlers know which slot to change. Frames
 * from every receiver arrive through ImageUpdated, which reads the slot from the frame's Tag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Image = System.Drawing.Image;
using System.Collections.Generic;

namespace HipEye2
{
	/// <summary>
	/// Interaction logic for MonitoringWindow.xaml
	/// </summary>
	public partial class MonitoringWindow : Window
	{
		/// <summary>
		/// Pixel size of one slot; the grid is slot count times slot size.
		/// </summary>
		private int _slotWidth;
		private int _slotHeight;

		private int _numColumns;
		private int _numRows;

		/// <summary>
		/// A null entry means the slot is empty and its label is showing.
		/// </summary>
		private HipCamera[,] _hipCameras;
		private System.Windows.Controls.Image[,] _images;
		private System.Windows.Controls.Label[,] _labels;
		/// <summary>
		/// Entries are filled only when displayCameraTitle is set.
		/// </summary>
		private System.Windows.Controls.Label[,] _titles;

		private SettingsData _settings;
		private SurveillanceLayout _layout;

		public MonitoringWindow(SettingsData settings)
		{
			this.InitializeComponent();

			// Unlike CameraWindow, this window keeps the caller's settings object itself rather
			// than a copy.
			_settings = settings;

			_numColumns = settings.monitoringSlotsX;
			_numRows = settings.monitoringSlotsY;

			_hipCameras = new HipCamera[_numColumns, _numRows];
			_images = new System.Windows.Controls.Image[_numColumns, _numRows];
			_labels = new System.Windows.Controls.Label[_numColumns, _numRows];
			_titles = new System.Windows.Controls.Label[_numColumns, _numRows];

			// Loaded with the grid dimensions, so the layout matches the number of slots.
			_layout = SurveillanceLayout.Load(
				MainWindow.SurveillanceDataPath, _numColumns, _numRows);

			_slotWidth = settings.slotResolutionX;
			_slotHeight = settings.slotResolutionY;


			// Runs after the slot sizes are set, because it uses them.
			Initialize();
		}

		private void Initialize()
		{
			// E.g. 3 columns of 160 px give a 480 px grid width.
			this.MonitoringWindow_Grid.Width = _numColumns * _slotWidth;
			this.MonitoringWindow_Grid.Height = _numRows * _slotHeight;

			// set the number of columns
			for (int x = 0; x < _numColumns; x++)
			{
				// Definitions keep the default star sizing, so columns and rows share the grid
				// equally.
				ColumnDefinition c = new ColumnDefinition();
				this.MonitoringWindow_Grid.ColumnDefinitions.Add(c);
			}

			// set the number of rows
			for (int y = 0; y < _numRows; y++)
			{
				RowDefinition r = new RowDefinition();
				this.MonitoringWindow_Grid.RowDefinitions.Add(r);
			}

			// create default image
			int w = _slotWidth;
			int h = _slotHeight;

			// Placeholder bitmap: Indexed8 uses one byte per pixel, so the stride equals the
			// width, and the zero-filled buffer uses palette entry 0 throughout. One bitmap is
			// shared by every slot image.
			System.Windows.Media.PixelFormat format = System.Windows.Media.PixelFormats.Indexed8;
			System.Windows.Media.Imaging.BitmapPalette palette = System.Windows.Media.Imaging.BitmapPalettes.Gray256;

			int stride = w;
			byte[] pixels = new byte[h * stride];
			System.Windows.Media.Imaging.BitmapSource source = System.Windows.Media.Imaging.BitmapSource.Create(w, h, 96, 96, format, palette, pixels, stride);


			// add images and labels for each cell
			for (int y = 0; y < _numRows; y++)
			{
				for (int x = 0; x < _numColumns; x++)
				{
					// Each slot gets both controls up front; only the label is added to the grid
					// here, and AddCamera swaps in the image.
					System.Windows.Controls.Image img = new System.Windows.Controls.Image();
					System.Windows.Controls.Label label = new System.Windows.Controls.Label();

					_images[x, y] = img;
					_labels[x, y] = label;

					// initialize image

					img.Width = _slotWidth;
					img.Height = _slotHeight;
					img.Tag = new IndexPair(x, y);
					// Image menus offer watch, remove and copy; label menus list only the cameras
					// and the configure entry.
					img.ContextMenu = CreateContextMenu(img.Tag, true);
					img.Margin = new Thickness(2);

					// initialize label

					label.Content = "Slot " + XY2Index(x, y) + "\n\n" + "Right click to add a camera";
					label.VerticalContentAlignment = VerticalAlignment.Top;
					label.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
					label.Width = _slotWidth;
					label.Height = _slotHeight;
					label.Tag = new IndexPair(x, y);
					label.ContextMenu = CreateContextMenu(label.Tag, false);
					label.Margin = new Thickness(2);

					label.Background = new System.Windows.Media.SolidColorBrush(Colors.DarkGray);

					// set source of image to default
					img.Source = source;

					// set position
					Grid.SetColumn(label, x);
					Grid.SetRow(label, y);
					Grid.SetColumn(img, x);
					Grid.SetRow(img, y);

					this.MonitoringWindow_Grid.Children.Add(label);
				}
			}

			// restore layout
			for (int y = 0; y < _numRows; y++)
			{
				for (int x = 0; x < _numColumns; x++)
				{
					// Saved indices go through AddCamera(int), so an index that no longer exists
					// or has no address leaves the slot empty.
					int s = _layout.GetSlot(x, y);
					if (s != _layout.SLOT_EMPTY)
					{
						AddCamera(x, y, s);
					}
				}
			}
		}

		/// <summary>
		/// Menus are built once in Initialize, so cameras added to the settings afterwards do not
		/// appear until the window is rebuilt.
		/// </summary>
		private System.Windows.Controls.ContextMenu CreateContextMenu(object tag, bool slotActive)
		{
			System.Windows.Controls.ContextMenu contextMenu = new System.Windows.Controls.ContextMenu();
			ItemCollection items;

			// context menu on images
			if (slotActive)
			{
				// Header 1: Select
				MenuItem slotSelectedHeader = new MenuItem();
				slotSelectedHeader.Header = "Select";
				slotSelectedHeader.Icon = FindResource("rImageCamera");

				// Button 1
				MenuItem watchCamera = new MenuItem();
				watchCamera.Header = "Watch this camera";
				watchCamera.Tag = tag;
				watchCamera.Click += MonitoringWindow_Click_WatchCamera;
				watchCamera.Icon = FindResource("rImageWatch");

				// Button 2
				MenuItem unselect = new MenuItem();
				unselect.Header = "None";
				unselect.Tag = tag;
				unselect.Click += MonitoringWindow_Click_RemoveCamera;
				unselect.Icon = FindResource("rImageClose");

				// Button 3
				MenuItem copyToClipboard = new MenuItem();
				copyToClipboard.Header = "Copy to clipboard";
				copyToClipboard.Tag = tag;
				copyToClipboard.Click += MonitoringWindow_Click_CopyToClipboard;
				copyToClipboard.Icon = FindResource("rImageClipboard");

				contextMenu.Items.Add(slotSelectedHeader);
				contextMenu.Items.Add(new Separator());
				contextMenu.Items.Add(watchCamera);
				contextMenu.Items.Add(new Separator());
				contextMenu.Items.Add(copyToClipboard);
				// For image menus the camera list goes into the Select submenu after "None"; for
				// label menus it goes to the top level.
				items = slotSelectedHeader.Items;
				items.Add(unselect);
			}
			// context menu on labels
			else
			{
				items = contextMenu.Items;
			}

			// Header 2: list of cameras
			for (int i = 0; i < _settings.NumberOfCameras; i++)
			{
				CameraSettings camera = _settings.cameras[i];
				
				// skip if the address is not set
				if (camera._address == null || camera._address == "")
				{
					continue;
				}

				string name = camera._name;
				if (name == null || name == "")
				{
					name = "Camera #" + (i + 1);
				}
				name = "Show " + name;

				MenuItem cameraItem = new MenuItem();
				cameraItem.Header = name;
				cameraItem.Click += MonitoringWindow_Click_Camera;
				// Pair carries the camera index and the slot, which MonitoringWindow_Click_Camera
				// unpacks.
				cameraItem.Tag = new Pair(i, tag);
				items.Add(cameraItem);
			}

			MenuItem configure = new MenuItem();
			configure.Header = "Configure remote cameras";
			configure.Tag = tag;
			configure.Click += MonitoringWindow_Click_Settings;

			// This checks the top-level menu, which always has items for image menus, so their
			// submenu always gets the separator; a label menu gets one only when at least one
			// camera is listed.
			if (contextMenu.Items.Count != 0)
			{
				items.Add(new Separator());
			}
			items.Add(configure);

			return contextMenu;
		}

		private void Release()
		{
			// Stops every receiver but leaves the arrays filled; it is used only on close.
			foreach (HipCamera camera in _hipCameras)
			{
				if (camera != null)
				{
					camera.StopReceive();
				}
			}
		}

		private void AddCamera(int x, int y, int camIndex)
		{
			// abnormal camera index
			if (camIndex >= _settings.NumberOfCameras || camIndex < 0)
			{
				return;
			}
			if (_settings.cameras[camIndex]._address == null ||
				_settings.cameras[camIndex]._address == "")
			{
				return;
			}

			// The layout is updated before the stream starts, so the choice is saved even if the
			// stream later fails.
			_layout.SetSlot(x, y, camIndex);
			Uri uri = new Uri("http://" + _settings.cameras[camIndex]._address);
			string name = _settings.cameras[camIndex]._name;
			if (name == null || name == "")
			{
				name = "Camera #" + (camIndex + 1);
			}

			AddCamera(x, y, uri, name);
		}

		private void AddCamera(int x, int y, Uri uri, string name)
		{
			// kill existing stream if the same camera is specified
			for (int j = 0; j < _numRows; j++)
			{
				for (int i = 0; i < _numColumns; i++)
				{
					HipCamera camera = _hipCameras[i, j];
					if (camera != null && camera.ConnectedTo(uri))
					{
						this.RemoveCamera(i, j);
					}
				}
			}

			// initialize new camera
			HipCamera newCamera = new HipCamera(ImageUpdated, this.Dispatcher, new IndexPair(x, y));
			CameraResolution res = new CameraResolution(_settings.slotResolutionX, _settings.slotResolutionY, _settings.slotFramerate);
			// Slot streams use the slot resolution and framerate and never send a token.
			newCamera.UpdateStream(uri, null, res);

			// add new camera
			_hipCameras[x, y] = newCamera;

			// update image
			_images[x, y].ToolTip = name;

			// replace label with image
			this.MonitoringWindow_Grid.Children.Remove(_labels[x, y]);
			this.MonitoringWindow_Grid.Children.Add(_images[x, y]);

			// add new title on top of the image when the parameter is specified in the config file
			if (_settings.displayCameraTitle)
			{
				Label title = new Label();
				title.Content = name;
				title.Tag = new IndexPair(x, y);
				title.MouseDoubleClick += MonitoringWindow_Click_WatchCamera;
				Grid.SetColumn(title, x);
				Grid.SetRow(title, y);
				// The title shares the image's context menu, and a double-click opens the camera
				// window like "Watch this camera".
				title.ContextMenu = _images[x, y].ContextMenu;

				this.MonitoringWindow_Grid.Children.Add(title);
				_titles[x, y] = title;
			}
		}

		private void RemoveCamera(int x, int y)
		{
			// if camera exists
			if (_hipCameras[x, y] != null)
			{
				_hipCameras[x, y].StopReceive();
				if (_titles[x, y] != null)
				{
					this.MonitoringWindow_Grid.Children.Remove(_titles[x, y]);
					_titles[x, y] = null;
				}
				this.MonitoringWindow_Grid.Children.Remove(_images[x, y]);
				this.MonitoringWindow_Grid.Children.Add(_labels[x, y]);
			}

			// remove camera anyway
			_hipCameras[x, y] = null;
			_layout.ResetSlot(x, y);
		}

		public void ImageUpdated(Image image)
		{
			IndexPair i = (IndexPair)image.Tag;
			// The Tag is the IndexPair given to that slot's HipCamera, which picks the image to
			// update.
			_images[i._x, i._y].Source = ImageConverter.ConvertImageToBitmapImage(image);
		}

		private void OnClose(object sender, EventArgs e)
		{
			// Receivers are stopped before the layout is saved and the window is unregistered.
			Release();
			_layout.Save();
			ActiveWindows.UnregisterMonitoringWindow();
		}

		private void MonitoringWindow_Click_Camera(object sender, RoutedEventArgs e)
		{
			Pair p = (Pair)((Control)sender).Tag;
			int cameraIndex = (int)(p._a);
			IndexPair i = (IndexPair)(p._b);

			// The slot is cleared first; if AddCamera then rejects the index, the slot stays
			// empty.
			this.RemoveCamera(i._x, i._y);
			this.AddCamera(i._x, i._y, cameraIndex);
		}

		private void MonitoringWindow_Click_WatchCamera(object sender, RoutedEventArgs e)
		{
			IndexPair i = (IndexPair)((Control)sender).Tag;
			// An empty slot yields SLOT_EMPTY from the layout; any exception while looking up or
			// opening the camera shows the warning.
			int camIndex = _layout.GetSlot(i._x, i._y);
			try
			{
				CameraSettings cameraSettings = _settings.cameras[camIndex];
				MainWindow.ShowCameraWindow(_settings, cameraSettings, null, null);
			}
			catch
			{
				MessageBox.Show("Failed to connect to the remote camera. If you made any changes to the camera configuration, try restarting the monitoring window.",
					"Error", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}

		private void MonitoringWindow_Click_RemoveCamera(object sender, RoutedEventArgs e)
		{
			IndexPair i = (IndexPair)((Control)sender).Tag;
			this.RemoveCamera(i._x, i._y);
		}

		private void MonitoringWindow_Click_CopyToClipboard(object sender, RoutedEventArgs e)
		{
			IndexPair i = (IndexPair)((Control)sender).Tag;
			// Until the first frame arrives, this copies the placeholder bitmap.
			System.Windows.Controls.Image image = _images[i._x, i._y];

			// copy image to clipboard
			System.Windows.Clipboard.SetImage((System.Windows.Media.Imaging.BitmapSource)image.Source);
		}

		private void MonitoringWindow_Click_Settings(object sender, RoutedEventArgs e)
		{
			MainWindow.Instance.ShowSettingsWindow();
		}

		/// <summary>
		/// Row-major index, e.g. x 2, y 1 with 3 columns gives 5.
		/// </summary>
		private int XY2Index(int x, int y)
		{
			return x + y * _numColumns;
		}

		private class Pair
		{
			public object _a;
			public object _b;
			public Pair(object a, object b)
			{
				_a = a;
				_b = b;
			}
		}

		private class IndexPair
		{
			public int _x;
			public int _y;
			public IndexPair(int x, int y)
			{
				_x = x;
				_y = y;
			}
		}
	}
}
