/*
 * checks that the embedded tray icon is 16 pixels wide and that both menu images are 16 by 16.
 */
using System.Drawing;
using Xunit;

namespace HipEye2.Tests
{
	public class ResourcesTests
	{
		[Fact]
		public void TrayIconAndMenuImagesLoad()
		{
			Assert.Equal(16, HipEye2.Properties.Resources.hipeye.Width);
			Assert.Equal(new Size(16, 16), HipEye2.Properties.Resources.Show.Size);
			Assert.Equal(new Size(16, 16), HipEye2.Properties.Resources.Settings.Size);
		}
	}
}
