/*
 * Edits a SettingsData object through a WPF window built from SettingsWindow.xaml. On construction
 * the settings are copied into the controls, one row of camera controls is built per saved camera,
 * and window-level handlers for routed change events set a dirty flag. On OK, SaveChanges reads
 * every control back into the same settings object, turns display strings into numbers and checks
 * the slot grid size. When something changed, it then calls the owner's callback and restarts the
 * monitoring window, and finally saves. Camera rows are appended to ListOfCameras after the
 * panel's own XAML children, so a row sits at camera number plus ListOfCameras_StartIndex. Removed
 * rows are collapsed rather than deleted, so those indexes stay stable.
 */
namespace HipEye2 {
    
    
    /// <summary>
    /// SettingsWindow
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    public class SettingsWindow : global::System.Windows.Window, global::System.Windows.Markup.IComponentConnector {
        
        /// <summary>
        /// Upper bound on monitoring slots across. SaveChanges rejects larger values, and its
        /// warning quotes this bound for both dimensions.
        /// </summary>
        private const int MONITORING_WINDOW_MAX_SLOTS_X = 10;
        
        /// <summary>
        /// Upper bound on monitoring slots down, checked together with the X bound in SaveChanges.
        /// </summary>
        private const int MONITORING_WINDOW_MAX_SLOTS_Y = 10;
        
        /// <summary>
        /// Number of camera rows ever created, collapsed ones included. It starts at the saved
        /// camera count, grows by one per Add click and is never reduced, so SaveChanges visits
        /// every row built so far.
        /// </summary>
        private int _numCameras;
        
        /// <summary>
        /// The caller's settings object. Initialize reads it, SaveChanges overwrites its fields in
        /// place, and Save persists it.
        /// </summary>
        private SettingsData settings;
        
        /// <summary>
        /// Set by any watched change event or delete click. Cleared after construction, after a
        /// successful save and on Cancel. SaveChanges notifies the owner only while it is set.
        /// </summary>
        private bool dirty;
        
        /// <summary>
        /// Count of XAML children ListOfCameras held before camera rows were added. For example, if
        /// it held one child, camera 0 is at Children[1] and camera 2 at Children[3].
        /// </summary>
        private int ListOfCameras_StartIndex;
        
        /// <summary>
        /// Owner callback, called from SaveChanges only when the dirty flag is set.
        /// </summary>
        private SettingsWindow.OnChangesCommited _onDataChanged;
        
#line 19 "SettingsWindow.xaml"
        internal System.Windows.Controls.TabControl tabControl;
        
#line default
#line hidden
        
#line 23 "SettingsWindow.xaml"
        internal System.Windows.Controls.Grid gridCameras;
        
#line default
#line hidden
        
#line 24 "SettingsWindow.xaml"
        /// <summary>
        /// Camera rows are appended here, after the children it already has when the window loads.
        /// </summary>
        internal System.Windows.Controls.StackPanel ListOfCameras;
        
#line default
#line hidden
        
#line 28 "SettingsWindow.xaml"
        internal System.Windows.Controls.StackPanel ListOfCameras_Title;
        
#line default
#line hidden
        
#line 34 "SettingsWindow.xaml"
        /// <summary>
        /// Receives the hidden controls of a dummy camera row, one per grid column, from
        /// InitializeTitles.
        /// </summary>
        internal System.Windows.Controls.Grid ListOfCameras_TitleGrid;
        
#line default
#line hidden
        
#line 51 "SettingsWindow.xaml"
        internal System.Windows.Controls.Image Button_AddCamera_Image;
        
#line default
#line hidden
        
#line 59 "SettingsWindow.xaml"
        internal System.Windows.Controls.ComboBox comboBoxResolution;
        
#line default
#line hidden
        
#line 66 "SettingsWindow.xaml"
        internal System.Windows.Controls.ComboBox comboBoxFramerate;
        
#line default
#line hidden
        
#line 73 "SettingsWindow.xaml"
        internal System.Windows.Controls.ComboBox comboBoxZoom;
        
#line default
#line hidden
        
#line 78 "SettingsWindow.xaml"
        internal System.Windows.Controls.CheckBox checkboxMultipleCameraWindows;
        
#line default
#line hidden
        
#line 86 "SettingsWindow.xaml"
        internal System.Windows.Controls.TextBox textboxButton1;
        
#line default
#line hidden
        
#line 96 "SettingsWindow.xaml"
        internal System.Windows.Controls.TextBox textboxButton2;
        
#line default
#line hidden
        
#line 106 "SettingsWindow.xaml"
        internal System.Windows.Controls.TextBox textboxButton3;
        
#line default
#line hidden
        
#line 116 "SettingsWindow.xaml"
        internal System.Windows.Controls.TextBox textboxButton4;
        
#line default
#line hidden
        
#line 126 "SettingsWindow.xaml"
        internal System.Windows.Controls.ComboBox comboboxButton1;
        
#line default
#line hidden
        
#line 137 "SettingsWindow.xaml"
        internal System.Windows.Controls.ComboBox comboboxButton2;
        
#line default
#line hidden
        
#line 147 "SettingsWindow.xaml"
        internal System.Windows.Controls.ComboBox comboboxButton3;
        
#line default
#line hidden
        
#line 157 "SettingsWindow.xaml"
        internal System.Windows.Controls.ComboBox comboboxButton4;
        
#line default
#line hidden
        
#line 168 "SettingsWindow.xaml"
        internal System.Windows.Controls.ComboBox comboboxButton1Image;
        
#line default
#line hidden
        
#line 171 "SettingsWindow.xaml"
        internal System.Windows.Controls.Image imageUnlock1;
        
#line default
#line hidden
        
#line 172 "SettingsWindow.xaml"
        internal System.Windows.Controls.Image imageLight1;
        
#line default
#line hidden
        
#line 184 "SettingsWindow.xaml"
        internal System.Windows.Controls.ComboBox comboboxButton2Image;
        
#line default
#line hidden
        
#line 187 "SettingsWindow.xaml"
        internal System.Windows.Controls.Image imageUnlock2;
        
#line default
#line hidden
        
#line 188 "SettingsWindow.xaml"
        internal System.Windows.Controls.Image imageLight2;
        
#line default
#line hidden
        
#line 200 "SettingsWindow.xaml"
        internal System.Windows.Controls.ComboBox comboboxButton3Image;
        
#line default
#line hidden
        
#line 203 "SettingsWindow.xaml"
        internal System.Windows.Controls.Image imageUnlock3;
        
#line default
#line hidden
        
#line 204 "SettingsWindow.xaml"
        internal System.Windows.Controls.Image imageLight3;
        
#line default
#line hidden
        
#line 216 "SettingsWindow.xaml"
        internal System.Windows.Controls.ComboBox comboboxButton4Image;
        
#line default
#line hidden
        
#line 219 "SettingsWindow.xaml"
        internal System.Windows.Controls.Image imageUnlock4;
        
#line default
#line hidden
        
#line 220 "SettingsWindow.xaml"
        internal System.Windows.Controls.Image imageLight4;
        
#line default
#line hidden
        
#line 233 "SettingsWindow.xaml"
        internal System.Windows.Controls.CheckBox checkboxHangupButton1;
        
#line default
#line hidden
        
#line 237 "SettingsWindow.xaml"
        internal System.Windows.Controls.CheckBox checkboxHangupButton2;
        
#line default
#line hidden
        
#line 241 "SettingsWindow.xaml"
        internal System.Windows.Controls.CheckBox checkboxHangupButton3;
        
#line default
#line hidden
        
#line 245 "SettingsWindow.xaml"
        internal System.Windows.Controls.CheckBox checkboxHangupButton4;
        
#line default
#line hidden
        
#line 249 "SettingsWindow.xaml"
        internal System.Windows.Controls.TextBox textboxSlotsX;
        
#line default
#line hidden
        
#line 254 "SettingsWindow.xaml"
        internal System.Windows.Controls.TextBox textboxSlotsY;
        
#line default
#line hidden
        
#line 263 "SettingsWindow.xaml"
        internal System.Windows.Controls.ComboBox comboboxSlotResolution;
        
#line default
#line hidden
        
#line 270 "SettingsWindow.xaml"
        internal System.Windows.Controls.ComboBox comboboxSlotFramerate;
        
#line default
#line hidden
        
#line 281 "SettingsWindow.xaml"
        internal System.Windows.Controls.CheckBox checkboxDisplayCameraTitle;
        
#line default
#line hidden
        
#line 282 "SettingsWindow.xaml"
        internal System.Windows.Controls.CheckBox checkBoxStayOnTop;
        
#line default
#line hidden
        
#line 283 "SettingsWindow.xaml"
        internal System.Windows.Controls.CheckBox checkBoxRunOnStartup;
        
#line default
        
        /// <summary>
        /// Makes InitializeComponent load the XAML only once.
        /// </summary>
        private bool _contentLoaded;
        
        /// <summary>
        /// The controls only exist after InitializeComponent, so the settings and callback are
        /// stored first, then the controls are filled.
        /// </summary>
        public SettingsWindow(SettingsData settingsData, SettingsWindow.OnChangesCommited onDataChanged) {
            settings = settingsData;
            _onDataChanged = onDataChanged;
            InitializeComponent();
            Initialize();
            // Filling the controls can raise change events, so the flag is reset here so that
            // loaded values don't count as user edits.
            dirty = false;
        }
        
        private void Initialize() {
            // Row count starts from the saved cameras; rows added later extend it.
            _numCameras = settings.NumberOfCameras;
            
            // Set defaults from the XML file
            comboBoxResolution.SelectedIndex = settings.resolutionIndex;
            comboBoxFramerate.SelectedIndex = settings.framerateIndex;
            comboBoxZoom.SelectedIndex = settings.zoomIndex;
            comboboxSlotResolution.SelectedIndex = settings.slotResolutionIndex;
            comboboxSlotFramerate.SelectedIndex = settings.slotFramerateIndex;
            checkBoxStayOnTop.IsChecked = settings.stayOnTop;
            checkBoxRunOnStartup.IsChecked = settings.runOnStartup;
            checkboxDisplayCameraTitle.IsChecked = settings.displayCameraTitle;
            checkboxMultipleCameraWindows.IsChecked = settings.multipleCameraWindows;
            
            // Slot counts are shown as text; SaveChanges parses them back and checks their range.
            textboxSlotsX.Text = ""+settings.monitoringSlotsX;
            textboxSlotsY.Text = ""+settings.monitoringSlotsY;

            // Button names, functions and hang-up flags are copied only when at least four entries
            // exist; otherwise those controls keep their XAML values.
            if(settings.buttonSettings != null && settings.buttonSettings.Length >= 4) {
                textboxButton1.Text = settings.buttonSettings[0]._name;
                textboxButton2.Text = settings.buttonSettings[1]._name;
                textboxButton3.Text = settings.buttonSettings[2]._name;
                textboxButton4.Text = settings.buttonSettings[3]._name;
                comboboxButton1.SelectedIndex = settings.buttonSettings[0]._function;
                comboboxButton2.SelectedIndex = settings.buttonSettings[1]._function;
                comboboxButton3.SelectedIndex = settings.buttonSettings[2]._function;
                comboboxButton4.SelectedIndex = settings.buttonSettings[3]._function;
                checkboxHangupButton1.IsChecked = settings.buttonSettings[0]._hangup;
                checkboxHangupButton2.IsChecked = settings.buttonSettings[1]._hangup;
                checkboxHangupButton3.IsChecked = settings.buttonSettings[2]._hangup;
                checkboxHangupButton4.IsChecked = settings.buttonSettings[3]._hangup;
            }
            
            // Retrieve button icons from the helper class
            System.Windows.Media.ImageSource unlockIcon = ButtonIcons.GetIcon( ButtonIcons.Unlock );
            System.Windows.Media.ImageSource lightIcon = ButtonIcons.GetIcon( ButtonIcons.Light );
            
            // One unlock and one light image source are shared by the images of all four buttons.
            imageUnlock1.Source= unlockIcon;
            imageUnlock2.Source = unlockIcon;
            imageUnlock3.Source = unlockIcon;
            imageUnlock4.Source = unlockIcon;
            
            imageLight1.Source = lightIcon;
            imageLight2.Source = lightIcon;
            imageLight3.Source = lightIcon;
            imageLight4.Source = lightIcon;
            
            // Restores each button's icon choice from the index SaveChanges stores from the
            // matching image combo box.
            comboboxButton1Image.SelectedIndex = settings.buttonSettings[0]._icon;
            comboboxButton2Image.SelectedIndex = settings.buttonSettings[1]._icon;
            comboboxButton3Image.SelectedIndex = settings.buttonSettings[2]._icon;
            comboboxButton4Image.SelectedIndex = settings.buttonSettings[3]._icon;
            
            // Rows are built first so the start index is fixed before any row exists. Change
            // handlers are attached last, after the controls are filled.
            InitializeListOfCameras();
            InitializeTitles();
            InitializeOnChangeHandlers();
        }
        
        private void InitializeListOfCameras() {
            // Add new entries for each camera
            // Remember where to start handling modifications to the StackPanel
            ListOfCameras_StartIndex = this.ListOfCameras.Children.Count;
            
            // Builds rows 0 to _numCameras - 1, each filled from the matching saved camera.
            for( int i=0; i<_numCameras; ++i ) {
                AddNewCamera(i);
            } 
        }
        
        private void InitializeOnChangeHandlers() {
            // One handler instance serves all four routed events below.
            System.Windows.RoutedEventHandler handler = new System.Windows.RoutedEventHandler( SettingsWindow_OnChange );
            
            // Check for events on this window
            this.AddHandler(System.Windows.Controls.TextBox.TextChangedEvent, handler);
            this.AddHandler(System.Windows.Controls.Primitives.Selector.SelectionChangedEvent, handler);
            this.AddHandler(System.Windows.Controls.Primitives.ToggleButton.CheckedEvent, handler);
            this.AddHandler(System.Windows.Controls.Primitives.ToggleButton.UncheckedEvent, handler);
            
        }
        
        private void InitializeTitles() {
            // Use a fake entry to set the titles of each camera's parameters
            System.Windows.Controls.StackPanel titlePanel = CreateNewCameraEntry(0);
            int gridColumn = 0;
            
            // Always takes child 0, because removing it shifts the rest down. Each child leaves
            // the panel before being added to the grid, since a WPF element can have only one
            // parent panel.
            while( titlePanel.Children.Count > 0) {
                System.Windows.UIElement child = titlePanel.Children[0];
                titlePanel.Children.Remove( child );
                // Hidden elements still take up layout space, so each grid column keeps the width
                // of the matching row control while showing nothing.
                child.Visibility= System.Windows.Visibility.Hidden;
                
                // Columns 0 to 5 follow the child order set in CreateNewCameraEntry.
                System.Windows.Controls.Grid.SetColumn(child, gridColumn);
                ++gridColumn;
                
                // Add it to the Title Grid
                this.ListOfCameras_TitleGrid.Children.Add(child);
            }
            
        }
        
        private void AddNewCamera(int num) {
            // Rows are only appended, so row num always lands at index num +
            // ListOfCameras_StartIndex.
            System.Windows.Controls.StackPanel cameraPanel = CreateNewCameraEntry(num);
            
            // Add it to the List Grid           
            this.ListOfCameras.Children.Add( cameraPanel );
        }
        
        private void RemoveCamera(int num) {
            // Note the + ListOfCameras_StartIndex: We don't want to count the Title entry
            System.Windows.Controls.StackPanel ele = this.ListOfCameras.Children[num + ListOfCameras_StartIndex] as System.Windows.Controls.StackPanel;
            
            // Hide, rather than delete 
            ele.Visibility = System.Windows.Visibility.Collapsed;
            
        }
        /// <summary>
        /// Builds one horizontal row of six controls for camera num. It is filled from
        /// settings.cameras[num] when that entry exists, else from a new CameraSettings. Tags on
        /// the controls carry num back to the click handlers.
        /// </summary>
        private System.Windows.Controls.StackPanel CreateNewCameraEntry(int num) {
            CameraSettings camera;
            
            // The first item in the titlePanel ListOfCameras will contain dummy placeholders.
            if( num < settings.NumberOfCameras ) {
                camera = settings.cameras[num];
            } else {
                // No settings in the xml - Create a dummy fake
                camera = new CameraSettings();
            }
            
            System.Windows.Controls.StackPanel cameraPanel = new System.Windows.Controls.StackPanel();
            cameraPanel.Orientation = System.Windows.Controls.Orientation.Horizontal;
            
            System.Windows.Controls.Label cameraLabel = new System.Windows.Controls.Label();
            // Shows the 1-based number padded to two digits: num 0 gives "Camera #01", num 9 gives
            // "Camera #10", and num 99 gives "Camera #100".
            cameraLabel.Content = "Camera #" + ((num+1) < 10 ? "0" : "" ) + ( num + 1 );
            cameraLabel.Margin = new System.Windows.Thickness(5);
            
            System.Windows.Controls.TextBox addressBox = new System.Windows.Controls.TextBox();
            addressBox.Width = 150;
            addressBox.Margin = new System.Windows.Thickness(5);
            addressBox.Text = camera._address;
            addressBox.ToolTip = "Address of remote camera";
            
            System.Windows.Controls.TextBox nameBox = new System.Windows.Controls.TextBox();
            nameBox.Width = 150;
            nameBox.Margin = new System.Windows.Thickness(5);
            nameBox.Text = camera._name;
            nameBox.ToolTip = "Custom name";

            // Reuse existing images in XAML through Dictionary Resources, since they are there already
            
            System.Windows.Controls.Image deleteImage = new System.Windows.Controls.Image();
            // Copies the picture of the XAML resource image. FindResource throws if the key is not
            // found.
            deleteImage.Source = (this.FindResource("rImageDelete") as System.Windows.Controls.Image).Source;
            deleteImage.Width=16;
            // Two handlers fire on a click: the first collapses the row, and the second sets
            // dirty, since collapsing raises none of the events the window listens for.
            deleteImage.MouseLeftButtonDown  += new System.Windows.Input.MouseButtonEventHandler(ButtonRemoveCamera_Click);
            deleteImage.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(SettingsWindow_OnChange);
            deleteImage.Margin = new System.Windows.Thickness(20,5,20,5);
            // The camera number lets the click handlers find this row's panel.
            deleteImage.Tag = num;
            deleteImage.ToolTip = "Remove this camera from the list";
            
            System.Windows.Controls.Image searchImage = new System.Windows.Controls.Image();
            searchImage.Source = (this.FindResource("rImageSearch") as System.Windows.Controls.Image).Source;
            searchImage.Width=16;
            // No dirty handler here; filling the text boxes after a search raises TextChanged,
            // which sets dirty.
            searchImage.MouseLeftButtonDown  += new System.Windows.Input.MouseButtonEventHandler(ButtonFindCameras_Click);
            searchImage.Margin = new System.Windows.Thickness(20,5,20,5);
            searchImage.Tag = num;
            searchImage.ToolTip = "Search for remote cameras";
            
            
            System.Windows.Controls.CheckBox checkbox = new System.Windows.Controls.CheckBox();
            checkbox.IsChecked = camera._displayInMenu;
            checkbox.Margin = new System.Windows.Thickness(20,5,20,5);
            checkbox.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            checkbox.Tag = num;
            checkbox.ToolTip = "Show this camera in main menu";

            // ORDER MATTERS! This will add the contents of the StackPanel to the XAML form
            cameraPanel.Children.Add(cameraLabel);
            // Children 1, 2 and 3 are read by index as the address box, name box and menu checkbox
            // in ButtonFindCameras_Click and SaveChanges. The title grid also uses these positions
            // as column numbers.
            cameraPanel.Children.Add(addressBox);
            cameraPanel.Children.Add(nameBox);
            cameraPanel.Children.Add(checkbox);
            cameraPanel.Children.Add(searchImage);
            cameraPanel.Children.Add(deleteImage);
            
            return cameraPanel;
        }
        
        private void OnClose(object sender, System.EventArgs e) {
            // Wired to Closed in Connect, so it runs however the window closes, OK and Cancel
            // included.
            ActiveWindows.UnregisterSettingsWindow();
        }
        
        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e) {
        }
        
        private void ButtonCancel_Click(object sender, System.Windows.RoutedEventArgs e) {
            // Closes without reading the controls back into settings and without calling the
            // owner.
            dirty = false;
            Close();
        }
        
        private void ButtonOk_Click(object sender, System.Windows.RoutedEventArgs e) {
            // SaveChanges writes and saves even when it returns false. It returns false only for a
            // bad slot count, so the window stays open for correction.
            bool valid = SaveChanges();
            
            // Only close if everything is sane
            if (valid) {
                Close();
            }
        }
        
        private void ButtonAddCamera_Click(object sender, System.Windows.RoutedEventArgs e) {
            // Incrementing first makes the new row's number the old count. With 3 cameras, row 3
            // is added and _numCameras becomes 4. Adding a row raises no watched event, so dirty
            // is set only once the row is edited.
            ++_numCameras;
            AddNewCamera(_numCameras - 1);
        }
        
        private void ButtonFindCameras_Click(object sender, System.EventArgs e) {
            // A Windows Forms dialog shown modally and disposed when the using block ends.
            using (HipEye.NetScanDialog dialog = new HipEye.NetScanDialog()) {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                    HipEye.DeviceInfo selectedDevice = dialog.SelectedDevice;
                    if (selectedDevice != null) {
                        string address = selectedDevice.ipAddress;
                        // The port is appended unless it is "80". Host "cam" with port "8080"
                        // gives "cam:8080"; port "80" leaves just "cam".
                        if (selectedDevice.httpPort != "80") {
                            address = (address + ":" + selectedDevice.httpPort);
                        }
                        string name = selectedDevice.description;
                        // The Tag holds the camera number set in CreateNewCameraEntry, which leads
                        // to this row's panel.
                        int camNum = (int)((System.Windows.FrameworkElement)sender).Tag;
                        
                        // Note the + ListOfCameras_StartIndex: We don't want to count the Title entry
                        System.Windows.Controls.StackPanel ele = this.ListOfCameras.Children[camNum + ListOfCameras_StartIndex] as System.Windows.Controls.StackPanel;
                        // Positions 1 and 2 are the address and name boxes. Writing them raises
                        // TextChanged, which marks the window dirty.
                        System.Windows.Controls.TextBox tboxAddr = ele.Children[1] as System.Windows.Controls.TextBox;
                        System.Windows.Controls.TextBox tboxName = ele.Children[2] as System.Windows.Controls.TextBox;
                        tboxAddr.Text = address;
                        tboxName.Text = name;
                    }
                }
            }
        }
        
        private void ButtonRemoveCamera_Click(object sender, System.EventArgs e) {
            // The delete image's Tag gives the camera number of its row.
            int camNum = (int)((System.Windows.FrameworkElement)sender).Tag;
            RemoveCamera(camNum);
        }

        /// <summary>
        /// Copies every control into settings, turning display text into numbers and checking the
        /// slot grid. When dirty, it notifies the owner and restarts monitoring, then saves.
        /// Returns false only for an unparsable or out-of-range slot count; all other fields are
        /// written either way.
        /// </summary>
        private bool SaveChanges() {
            bool ok = true;
            // Read input fields
            System.Windows.Controls.ComboBoxItem cbitem_resolution = comboBoxResolution.SelectedValue as System.Windows.Controls.ComboBoxItem;
            System.Windows.Controls.ComboBoxItem cbitem_framerate = comboBoxFramerate.SelectedValue as System.Windows.Controls.ComboBoxItem;
            System.Windows.Controls.ComboBoxItem cbitem_slotresolution = comboboxSlotResolution.SelectedValue as System.Windows.Controls.ComboBoxItem;
            
            // Zoom (digital magnifier) value and index
            System.Windows.Controls.ComboBoxItem cbitem_zoom = comboBoxZoom.SelectedValue as System.Windows.Controls.ComboBoxItem;
            string zoom = cbitem_zoom.Content as string; //"x 2";
            int zoomIndex = comboBoxZoom.SelectedIndex;
            
            
            // Slot framerate is parsed from the selected item's Tag string with Convert.ToInt32;
            // the other choices are mapped from their displayed Content below.
            int slotFramerate = System.Convert.ToInt32( (string)(comboboxSlotFramerate.SelectedValue as System.Windows.Controls.ComboBoxItem).Tag );
            string resolution = cbitem_resolution.Content as string; //"640x480";
            string timelapse = cbitem_framerate.Content as string;
            string slotResolution = cbitem_slotresolution.Content as string;
            int resolutionIndex = comboBoxResolution.SelectedIndex;
            int framerateIndex = comboBoxFramerate.SelectedIndex;
            int slotResolutionIndex = comboboxSlotResolution.SelectedIndex;
            int slotFramerateIndex = comboboxSlotFramerate.SelectedIndex;

            
            bool stayOnTop = checkBoxStayOnTop.IsChecked.Value;
            bool runOnStartup = checkBoxRunOnStartup.IsChecked.Value;
            bool useTitle = checkboxDisplayCameraTitle.IsChecked.Value;
            bool multipleWindows = checkboxMultipleCameraWindows.IsChecked.Value;
            
            // Iterate over list of addresses
            System.Collections.Generic.List<CameraSettings> list = new System.Collections.Generic.List<CameraSettings>();
            int num;
            
            
            // Visits every row ever built, collapsed ones too, and keeps only visible rows. If
            // rows 0, 1 and 2 exist and row 1 is collapsed, the new list holds cameras 0 and 2 at
            // positions 0 and 1.
            for( num=0; num<_numCameras; ++num) {
                // Note the + ListOfCameras_StartIndex: We don't want to count the Title entry
                System.Windows.Controls.StackPanel ele = this.ListOfCameras.Children[num + ListOfCameras_StartIndex] as System.Windows.Controls.StackPanel;
                
                // Only parse non empty entries (invisible elements are empty)               
                if( ele.Visibility== System.Windows.Visibility.Visible && ele.Name != "ListOfCameras_Title") {
                    System.Windows.Controls.TextBox tbAddr = ele.Children[1] as System.Windows.Controls.TextBox;
                    System.Windows.Controls.TextBox tbName = ele.Children[2] as System.Windows.Controls.TextBox;
                    System.Windows.Controls.CheckBox cbShow = ele.Children[3] as System.Windows.Controls.CheckBox;
                    string addr = tbAddr.Text;
                    string name = tbName.Text;
                    bool show = cbShow.IsChecked.Value;
                    list.Add(new CameraSettings(addr, name, show));
                }
            }
            // Replaces the whole camera list, so cameras are renumbered by the order of the
            // visible rows.
            settings.cameras = list;
            settings.resolutionIndex = resolutionIndex;
            settings.framerateIndex = framerateIndex;
            settings.zoomIndex = zoomIndex;
            settings.slotResolutionIndex = slotResolutionIndex;
            settings.slotFramerateIndex = slotFramerateIndex;
            settings.stayOnTop = stayOnTop;
            settings.runOnStartup = runOnStartup;
            settings.displayCameraTitle = useTitle;
            settings.multipleCameraWindows = multipleWindows;
            settings.slotFramerate = slotFramerate;
            
            // Set up some additional fields
            
            // Defaults if no match is found:
            int resX = 160;
            int resY = 120;

            // Maps the resolution text to pixel sizes; "320x240" gives 320 and 240. Any other text
            // keeps the 160x120 defaults.
            switch(resolution) {
                
                case("160x120"): {
                    resX = 160; 
                    resY = 120;
                    break;
                    }
                    
                case("320x240"): {
                    resX = 320; 
                    resY = 240;
                    break;
                    }    
                    
                case("352x288"): {
                    resX = 352; 
                    resY = 288;
                    break;
                    }    
                case("640x480"): {
                    resX = 640; 
                    resY = 480;
                    break;
                    }    
                
                // Don't deal with invalid values
            }
            
            settings.resolutionX = resX;
            settings.resolutionY = resY;
            
            
            // Timelapse
            int fps = 1;
            
            // Maps framerate text to frames per second; "10 fps" gives 10, and any other text
            // keeps 1.
            switch(timelapse) {
                
                case("1 fps"): fps = 1; break;
                case("3 fps"): fps = 3; break;
                case("5 fps"): fps = 5; break;
                case("10 fps"): fps = 10; break;
                case("15 fps"): fps = 15; break;
                
                // Don't deal with invalid values
            }
            settings.framerate = fps;
            
            // Zoom
            int zoomOffset = 1;
            // Maps zoom text to a factor; "x 2" gives 2, and any other text keeps 1.
            switch( zoom ) {
                case("x 1"): zoomOffset = 1; break;
                case("x 2"): zoomOffset = 2; break;
                case("x 3"): zoomOffset = 3; break;
            }
            settings.zoom = zoomOffset;
            
            // Slot resolution
            int slotResX = 160;
            int slotResY = 120;
            
            // Uses the same mapping and defaults as the main resolution, for monitoring slots.
            switch(slotResolution) {
                case("160x120"): {
            
                    slotResX = 160; 
                    slotResY = 120;
                    break;
                    }
                    
                case("320x240"): {
                    slotResX = 320; 
                    slotResY = 240;
                    break;
                    }    
                    
                case("352x288"): {
                    slotResX = 352; 
                    slotResY = 288;
                    break;
                    }    
                case("640x480"): {
                    slotResX = 640; 
                    slotResY = 480;
                    break;
                    }                        
            }
            settings.slotResolutionX = slotResX;
            settings.slotResolutionY = slotResY;
            
            // Monitor layout
            try {
                // Convert.ToInt32 throws on non-numeric or too-large text. Range failures throw
                // too, so all bad input reaches one warning. "0" and "11" are rejected; "1" and
                // "10" pass.
                int slotsX = System.Convert.ToInt32( textboxSlotsX.Text );
                int slotsY = System.Convert.ToInt32( textboxSlotsY.Text );
                
                //its size MUST BE between 1x1 and 10x10
                if( slotsX < 1 || slotsY < 1 || slotsX > MONITORING_WINDOW_MAX_SLOTS_X || slotsY > MONITORING_WINDOW_MAX_SLOTS_Y) { 
                    throw new System.Exception();
                }
                // Both counts are stored only when both are valid; otherwise the previous counts
                // stay while the other fields are already updated.
                settings.monitoringSlotsX = slotsX;
                settings.monitoringSlotsY = slotsY;
            } catch (System.Exception) {
                System.Windows.MessageBox.Show( "You have entered an invalid number of slots. For each dimension, enter an integer number between " + 1 + " and " + MONITORING_WINDOW_MAX_SLOTS_X + ".", "Invalid input", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning );
                ok = false;
            }
            
            // Set buttons
            settings.buttonSettings[0] = new ButtonSettings( textboxButton1.Text, comboboxButton1.SelectedIndex, comboboxButton1Image.SelectedIndex, checkboxHangupButton1.IsChecked.Value );
            settings.buttonSettings[1] = new ButtonSettings( textboxButton2.Text, comboboxButton2.SelectedIndex, comboboxButton2Image.SelectedIndex, checkboxHangupButton2.IsChecked.Value );
            settings.buttonSettings[2] = new ButtonSettings( textboxButton3.Text, comboboxButton3.SelectedIndex, comboboxButton3Image.SelectedIndex, checkboxHangupButton3.IsChecked.Value );
            settings.buttonSettings[3] = new ButtonSettings( textboxButton4.Text, comboboxButton4.SelectedIndex, comboboxButton4Image.SelectedIndex, checkboxHangupButton4.IsChecked.Value );
            
            // Tell the MainWindow to read the new settings, if something has changed
            if( dirty ) {
                _onDataChanged();
                
                // Restart MonitoringWindow if it's still open
                ActiveWindows.RestartMonitoringWindow();
            }
            
            // Runs even when slot validation failed. Dirty is cleared only on success, so after a
            // failed save the next OK notifies the owner again.
            if( !settings.Save() ) {
                System.Windows.MessageBox.Show( "Failed to store settings changes in a XML file", "IO Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning );
            } else {
                dirty = false;
            }
            return ok;
            
        }
        
        // We had a change here
        private void SettingsWindow_OnChange(object sender, System.EventArgs e) {
            // Shared by the four routed change events and the delete-image click; it ignores
            // sender and event data.
            dirty = true;
        }
        
        private void tabControl_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            // Combo box SelectionChanged events bubble through the TabControl as well, so only the
            // tab control's own events are marked handled. That also keeps tab switches from
            // reaching the window-level dirty handler, which was added without handledEventsToo.
            if (e.OriginalSource == tabControl) {
                e.Handled=true; // Handle ONLY actual tab changes
            }
        }
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/HipEye2;component/settingswindow.xaml", System.UriKind.Relative);
            
#line 1 "SettingsWindow.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
#line default
#line hidden
        }
        
        /// <summary>
        /// WPF calls this while loading the XAML, passing a connection ID for each named element or
        /// wired event. Each case stores the element in its field or attaches handlers. Cases 1, 7,
        /// 44 and 45 hook window and button events without storing a field.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        void global::System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.Closed += new System.EventHandler(this.OnClose);

#line 13 "SettingsWindow.xaml"
            this.Closing += new System.ComponentModel.CancelEventHandler(this.OnClosing);

#line default
#line hidden
            return;
            case 2:
            this.tabControl = ((System.Windows.Controls.TabControl)(target));

#line 19 "SettingsWindow.xaml"
            this.tabControl.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.tabControl_SelectionChanged);

#line default
#line hidden
            return;
            case 3:
            this.gridCameras = ((System.Windows.Controls.Grid)(target));
            return;
            case 4:
            this.ListOfCameras = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 5:
            this.ListOfCameras_Title = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 6:
            this.ListOfCameras_TitleGrid = ((System.Windows.Controls.Grid)(target));
            return;
            case 7:

#line 51 "SettingsWindow.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ButtonAddCamera_Click);

#line default
#line hidden
            return;
            case 8:
            this.Button_AddCamera_Image = ((System.Windows.Controls.Image)(target));
            return;
            case 9:
            this.comboBoxResolution = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 10:
            this.comboBoxFramerate = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 11:
            this.comboBoxZoom = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 12:
            this.checkboxMultipleCameraWindows = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 13:
            this.textboxButton1 = ((System.Windows.Controls.TextBox)(target));
            return;
            case 14:
            this.textboxButton2 = ((System.Windows.Controls.TextBox)(target));
            return;
            case 15:
            this.textboxButton3 = ((System.Windows.Controls.TextBox)(target));
            return;
            case 16:
            this.textboxButton4 = ((System.Windows.Controls.TextBox)(target));
            return;
            case 17:
            this.comboboxButton1 = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 18:
            this.comboboxButton2 = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 19:
            this.comboboxButton3 = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 20:
            this.comboboxButton4 = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 21:
            this.comboboxButton1Image = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 22:
            this.imageUnlock1 = ((System.Windows.Controls.Image)(target));
            return;
            case 23:
            this.imageLight1 = ((System.Windows.Controls.Image)(target));
            return;
            case 24:
            this.comboboxButton2Image = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 25:
            this.imageUnlock2 = ((System.Windows.Controls.Image)(target));
            return;
            case 26:
            this.imageLight2 = ((System.Windows.Controls.Image)(target));
            return;
            case 27:
            this.comboboxButton3Image = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 28:
            this.imageUnlock3 = ((System.Windows.Controls.Image)(target));
            return;
            case 29:
            this.imageLight3 = ((System.Windows.Controls.Image)(target));
            return;
            case 30:
            this.comboboxButton4Image = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 31:
            this.imageUnlock4 = ((System.Windows.Controls.Image)(target));
            return;
            case 32:
            this.imageLight4 = ((System.Windows.Controls.Image)(target));
            return;
            case 33:
            this.checkboxHangupButton1 = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 34:
            this.checkboxHangupButton2 = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 35:
            this.checkboxHangupButton3 = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 36:
            this.checkboxHangupButton4 = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 37:
            this.textboxSlotsX = ((System.Windows.Controls.TextBox)(target));
            return;
            case 38:
            this.textboxSlotsY = ((System.Windows.Controls.TextBox)(target));
            return;
            case 39:
            this.comboboxSlotResolution = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 40:
            this.comboboxSlotFramerate = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 41:
            this.checkboxDisplayCameraTitle = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 42:
            this.checkBoxStayOnTop = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 43:
            this.checkBoxRunOnStartup = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 44:

#line 401 "SettingsWindow.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ButtonOk_Click);

#line default
#line hidden
            return;
            case 45:

#line 404 "SettingsWindow.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ButtonCancel_Click);

#line default
#line hidden
            return;
            }
            // Reached only for an ID outside the cases above, since every case returns first.
            this._contentLoaded = true;
        }

        /// <summary>
        /// Callback signature with no arguments; the owner must read the shared settings object
        /// itself.
        /// </summary>
        public delegate void OnChangesCommited();
    }
}
