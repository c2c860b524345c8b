/*
 * saves a camera grid to a temp XML file and loads it back. The tests check that slot values
 * survive, that loading with a different width and height keeps the cells both sizes share, and
 * that stored data whose length does not fit its size leaves every slot empty. SaveLayout is the
 * shared setup: a 3 by 2 grid with three slots set, and (1,0) left unset so it should read back as
 * SLOT_EMPTY.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using HipEye2;
using Xunit;

namespace HipEye2.Tests
{
	public class SurveillanceLayoutTests
	{
		private readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");

		private void SaveLayout()
		{
			SurveillanceLayout layout = SurveillanceLayout.Load(_path, 3, 2);
			layout.SetSlot(0, 0, 4);
			layout.SetSlot(1, 1, 2);
			layout.SetSlot(2, 1, 0);
			Assert.True(layout.Save());
		}

		[Fact]
		public void SaveThenLoadGivesBackTheSlots()
		{
			SaveLayout();

			SurveillanceLayout loaded = SurveillanceLayout.Load(_path, 3, 2);

			Assert.Equal(4, loaded.GetSlot(0, 0));
			Assert.Equal(2, loaded.GetSlot(1, 1));
			Assert.Equal(0, loaded.GetSlot(2, 1));
			Assert.Equal(loaded.SLOT_EMPTY, loaded.GetSlot(1, 0));
			File.Delete(_path);
		}

		[Fact]
		public void LoadWithOtherSizeKeepsTheOverlap()
		{
			SaveLayout();

			// 3 by 2 is loaded as 2 by 3: (0,0) and (1,1) lie in both grids, (2,1) falls outside
			// the new width, and row y = 2 is new, so it holds SLOT_EMPTY.
			SurveillanceLayout loaded = SurveillanceLayout.Load(_path, 2, 3);

			Assert.Equal(4, loaded.GetSlot(0, 0));
			Assert.Equal(2, loaded.GetSlot(1, 1));
			Assert.Equal(loaded.SLOT_EMPTY, loaded.GetSlot(0, 2));
			Assert.Equal(loaded.SLOT_EMPTY, loaded.GetSlot(1, 2));
			File.Delete(_path);
		}

		[Fact]
		public void DataThatDoesNotFitItsSizeIsIgnored()
		{
			// a short array, and none at all (the file then has no SlotContents element)
			foreach (int[] slots in new int[][] { new int[] { 1, 2, 3 }, null })
			{
				SurveillanceLayoutData data = new SurveillanceLayoutData(2, 2, new int[2, 2]);
				// _slotsSerial is replaced after construction, so the file declares a 2 by 2 grid
				// while holding 3 values or none instead of the 4 that size needs.
				data._slotsSerial = slots;
				using (StreamWriter writer = new StreamWriter(_path))
				{
					new XmlSerializer(typeof(SurveillanceLayoutData)).Serialize(writer, data);
				}

				SurveillanceLayout loaded = SurveillanceLayout.Load(_path, 2, 2);

				for (int x = 0; x < 2; x++)
					for (int y = 0; y < 2; y++)
						Assert.Equal(loaded.SLOT_EMPTY, loaded.GetSlot(x, y));
			}
			File.Delete(_path);
		}
	}
}
