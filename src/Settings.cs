using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Windows.Media;
using Microsoft.Win32;
using System.Windows;

namespace HipEye2
{
	/// <summary>
	/// XmlSerializer writes the public fields, so renaming them breaks reading existing settings
	/// files.
	/// </summary>
	public class CameraSettings
	{
		public string _address;				// url of camera, in the form of an internet address, eg. 10.42.22.253:8003
		public string _name;				// name or description of a camera; optional - leave empty "" if not specified
		public bool	_displayInMenu;			// whether or not the camera should be displayed in the context menu 
											// of the HipEye2, when the application is running in the background

		public CameraSettings()
		{
			// This constructor is used by the serializer, so a camera element without a display
			// flag is shown in the menu.
			_displayInMenu = true;
		}
		
		public CameraSettings( string address, string name, bool display)
		{
			_address       = address;
			_name          = name;
			_displayInMenu = display;
		}
	}
	
	public class CameraResolution
	{
		public int w, h, f;									// width, height and framerate, respectively
		
		public CameraResolution(int width, int height, int framerate)
		{
			w = width;
			h = height;
			f = framerate;
		}
	}
	
	public class ButtonSettings
	{

		/// <summary>
		/// These values are stored as numbers in the settings XML, so changing them alters the
		/// meaning of saved files.
		/// </summary>
		public const int HIDE     = 0;
		public const int SWITCH1  = 1;
		public const int SWITCH2  = 2;
		public const int SWITCH3  = 3;
		public const int SWITCH4  = 4;

		public string _name;		// name of the button
		public int 	_function; 		// what to do on button click (HIDE or one of the switch events)
		public int	_icon;			// icon index of the button
		public bool _hangup;		// weather to hang up when the button is clicked
		
		public ButtonSettings()
		{
			_function = HIDE; 
		}
		
		public ButtonSettings(string name, int function, int icon, bool hangup)
		{
			_name     = name;
			_function = function;
			_icon     = icon;
			_hangup   = hangup;
		}
	}
	
	public static class ButtonIcons
	{
		public const int Unlock = 0;
		public const int Light  = 1;
		
		public static ImageSource GetIcon(int index)
		{
			// Any unknown index falls back to the unlock icon.
			switch(index)
			{
				case Light:
					return ((System.Windows.Controls.Image)Application.Current.FindResource("rImageLight")).Source;
				case Unlock:
				default:
					return ((System.Windows.Controls.Image)Application.Current.FindResource("rImageUnlock")).Source;
			}
		}
	}
	
	public class SettingsData
	{
		private const int NUMBER_OF_BUTTONS = 4;
		
		public int resolutionX, resolutionY, framerate, zoom;			// required resolution for a camera window
		public int resolutionIndex, framerateIndex, zoomIndex;			// related combo box indexes
		public bool	multipleCameraWindows;								// whether or not to open new camera window for every monitored camera
		public bool displayCameraTitle;									// whether or not to display a camera title within the window header
		public bool	stayOnTop;											// whether or not to pin windows be kept on top of all other windows
		public bool	runOnStartup;										// whether or not to run application on system startup
		public int  monitoringSlotsX, monitoringSlotsY;					// number of rows and columns of the monitoring slots tiles
		public int  slotResolutionIndex, slotResolutionX, slotResolutionY;	// slot resolution parameters on camera monitoring window
		public int  slotFramerateIndex, slotFramerate;				// slot framerate parameters on camera monitoring window
		public List<CameraSettings> cameras;							// list of camera settings
		public ButtonSettings[] buttonSettings; // array of settings for on camera buttons
		
		public int NumberOfCameras { get { return cameras.Count; } }  	// number of monitored cameras at a time
		
		string  xmlFileName;											// path to the XML storage
		bool	runOnStartupRegistryValue;								// last registry value of the runOnStartup setting
		
		private SettingsData() {}										// construction only allowed as a result of Load method
		
		/// <summary>
		/// The cameras list and the buttonSettings array are shared with the original, so editing
		/// them through the copy changes the original too.
		/// </summary>
		public SettingsData ShallowCopy()
		{
			return (SettingsData)this.MemberwiseClone();
		}
		
		public static SettingsData Load(string path)
		{
			SettingsData settingsData = LoadXML(path);
			
			// Any failure, such as a missing file or bad XML, falls back to defaults. Nothing is
			// written to disk until Save is called.
			if (settingsData == null)									// XML load failed 
				settingsData = LoadDefault();							// try loading the default settings 
				
			// Anything other than exactly NUMBER_OF_BUTTONS entries is replaced by a fresh array,
			// so buttons from a file with a different count are dropped. Defaults also pass
			// through here, because LoadDefault leaves the array slots null.
			if (settingsData.buttonSettings == null || settingsData.buttonSettings.Length != NUMBER_OF_BUTTONS)
				settingsData.buttonSettings = new ButtonSettings[NUMBER_OF_BUTTONS];
			
			for (int i = 0; i < settingsData.buttonSettings.Length; i ++)
			{
				if (settingsData.buttonSettings[i] == null)
					settingsData.buttonSettings[i] = new ButtonSettings();
			}
			
			// These private fields are not written by XmlSerializer, so they must be set after
			// deserialization.
			settingsData.xmlFileName = path;							// set the path of the XML setting for persistency purposes
			// This assumes the registry already matches the stored setting when loading.
			settingsData.runOnStartupRegistryValue = settingsData.runOnStartup;
		
			return settingsData;
		}
		
		
		private static SettingsData LoadDefault()
		{
			SettingsData settingsData = new SettingsData();
		
			// set default settings values
			
			settingsData.resolutionIndex     = 1;
			settingsData.framerateIndex      = 1;
			settingsData.zoomIndex           = 0;
			settingsData.slotResolutionIndex = 0;
			settingsData.slotFramerateIndex  = 1;
			
			settingsData.resolutionX         = 320;
			settingsData.resolutionY         = 240;
			settingsData.framerate           = 3;
			settingsData.zoom                = 1;
			
			settingsData.slotFramerate       = 3;
			settingsData.slotResolutionX     = 160;
			settingsData.slotResolutionY     = 120;
		
			settingsData.stayOnTop           = false;
			settingsData.runOnStartup        = false;
			
			// A 3 x 3 grid gives 9 monitoring slots.
			settingsData.monitoringSlotsX    = 3;
			settingsData.monitoringSlotsY    = 3;
			
			settingsData.multipleCameraWindows = false;
			settingsData.displayCameraTitle    = true;
			
			settingsData.cameras             = new List<CameraSettings>();
			settingsData.buttonSettings      = new ButtonSettings[NUMBER_OF_BUTTONS];
			
			return settingsData;
		}
		
		
		private static SettingsData LoadXML(string path) 
		{
			try
			{
				XmlSerializer xml    = new XmlSerializer(typeof(SettingsData));
				using (TextReader reader = new StreamReader(path))
				{
					// Any exception from opening or parsing makes this return null.
					return (SettingsData)xml.Deserialize(reader);
				}
			}
			catch (Exception)
			{
				return null;
			}
		}
		
		
		public bool Save()
		{
			return Save(xmlFileName);
		}
		
		
		public bool Save(string path)
		{
			// The registry is written only when the setting differs from the last value written. A
			// failed write leaves them different, so the next save tries again.
			if (runOnStartupRegistryValue != runOnStartup)				// check if registry entry needs to be updated 
				UpdateRegistryRunOnStartup();
			
			// The XML is saved even when the registry update failed.
			return SaveXML(path);
		}
		
		
		public bool SaveXML(string path)
		{
			try
			{
				// GetType serializes the runtime type of this object.
				XmlSerializer xml      = new XmlSerializer  (GetType());
				using (TextWriter writer = new StreamWriter(path))
				{
					xml.Serialize(writer, this);
				}
			}
			catch (Exception)
			{
				return false;
			}
			
			return true;
		}
		
		
		private void UpdateRegistryRunOnStartup()
		{
			try 
			{
				using (RegistryKey rkeyHKCU = Registry.CurrentUser)
				{
    				using (RegistryKey rkeyRun = rkeyHKCU.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", RegistryKeyPermissionCheck.ReadWriteSubTree))
    				{
    					if (runOnStartup)
    						rkeyRun.SetValue("BRILEVIO Helios IP Eye", "\"" + System.Windows.Forms.Application.ExecutablePath + "\"");
						else
							rkeyRun.DeleteValue("BRILEVIO Helios IP Eye");
							
						// This is reached only when SetValue or DeleteValue did not throw.
						runOnStartupRegistryValue = runOnStartup;
					}
				}
			} 
			catch (Exception)
			{
    			System.Windows.MessageBox.Show("Failed to change the registry value.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
  			}
		}
	}
}
