/*
 * round-trips SettingsData through an XML file in the temp folder. Each test gets a fresh path, so
 * the first Load finds no file and the test expects defaults. Save or SaveXML then writes to that
 * path, and a second Load reads it back. The tests that write the file delete it at the end.
 */
using System;
using System.IO;
using HipEye2;
using Xunit;

namespace HipEye2.Tests
{
	public class SettingsDataTests
	{
		/// <summary>
		/// xunit builds a new instance for each test, so each test gets its own Guid and the tests
		/// never share a file.
		/// </summary>
		private readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");

		[Fact]
		public void MissingFileGivesDefaultsWithFourButtons()
		{
			SettingsData settings = SettingsData.Load(_path);

			Assert.Equal(320, settings.resolutionX);
			Assert.Equal(240, settings.resolutionY);
			Assert.Equal(160, settings.slotResolutionX);
			Assert.Equal(120, settings.slotResolutionY);
			Assert.Empty(settings.cameras);
			Assert.Equal(4, settings.buttonSettings.Length);
			Assert.All(settings.buttonSettings, b => Assert.Equal(ButtonSettings.HIDE, b._function));
		}

		[Fact]
		public void SaveThenLoadGivesBackCamerasButtonsAndValues()
		{
			SettingsData settings = SettingsData.Load(_path);
			settings.cameras.Add(new CameraSettings("127.0.0.1:8080", "Front door", false));
			// index 2 is filled instead of the first button, and its function is set away from the
			// HIDE default the first test sees, so the round trip proves each field is stored per
			// slot.
			settings.buttonSettings[2] = new ButtonSettings("Light", ButtonSettings.SWITCH3, ButtonIcons.Light, true);
			settings.zoom = 3;
			settings.monitoringSlotsX = 5;
			// Save takes no path, so it writes to the path given to Load; the second Load below
			// reads that same file.
			Assert.True(settings.Save());

			SettingsData loaded = SettingsData.Load(_path);

			Assert.Single(loaded.cameras);
			Assert.Equal("127.0.0.1:8080", loaded.cameras[0]._address);
			Assert.Equal("Front door", loaded.cameras[0]._name);
			Assert.False(loaded.cameras[0]._displayInMenu);
			Assert.Equal("Light", loaded.buttonSettings[2]._name);
			Assert.Equal(ButtonSettings.SWITCH3, loaded.buttonSettings[2]._function);
			Assert.Equal(ButtonIcons.Light, loaded.buttonSettings[2]._icon);
			Assert.True(loaded.buttonSettings[2]._hangup);
			Assert.Equal(3, loaded.zoom);
			Assert.Equal(5, loaded.monitoringSlotsX);
			File.Delete(_path);
		}

		[Fact]
		public void FileWithFewerButtonsLoadsWithFour()
		{
			SettingsData settings = SettingsData.Load(_path);
			// writing a single-button array with SaveXML gives a file with fewer buttons than the
			// four Load is expected to return; the asserts check that the missing entries are
			// filled rather than left null.
			settings.buttonSettings = new ButtonSettings[] { new ButtonSettings("Door", ButtonSettings.SWITCH1, ButtonIcons.Unlock, false) };
			Assert.True(settings.SaveXML(_path));

			SettingsData loaded = SettingsData.Load(_path);

			Assert.Equal(4, loaded.buttonSettings.Length);
			Assert.All(loaded.buttonSettings, Assert.NotNull);
			File.Delete(_path);
		}
	}
}
