/*
 * Holds a columns-by-rows grid of integer slot values and stores it as XML. Load begins from a
 * grid of the requested size filled with SLOT_EMPTY, remembers the path for Save, then copies over
 * whatever part of the file's grid overlaps; a missing or unreadable file leaves the grid empty.
 * Save flattens the grid into SurveillanceLayoutData and reports success as a bool.
 */
using System;
using System.Xml.Serialization;
using System.IO;

// There are two classes in the file. SurveillanceLayout is full featured and won't be serialized.
// SurveillanceLayoutData is simple and will be XML serialized

namespace HipEye2
{
	public class SurveillanceLayoutData
	{
        [XmlElement(ElementName = "NumberOfColumns")]
		public int _numColumns;

        [XmlElement(ElementName = "NumberOfRows")]
        public int _numRows;

		[XmlArray("SlotContents")]
		public int[] _slotsSerial;

		public SurveillanceLayoutData()
		{
			_numColumns = 0;
			_numRows = 0;
			_slotsSerial = null;
		}
		
		public SurveillanceLayoutData(int cols, int rows, int[,] slots)
		{
			_numColumns = cols;
			_numRows = rows;
			
			_slotsSerial = new int[cols * rows];
			
			for (int x = 0; x < cols; x++)
			{
				for (int y = 0; y < rows; y++)
				{
					// The slots array must be at least cols by rows, or indexing throws.
					_slotsSerial[XY2Index(x, y)] = slots[x, y];
				}
			}
		}
		
		private int XY2Index(int x, int y)
		{
			// Rows are stored one after another: with 3 columns, (x=2, y=1) maps to 2 + 1*3 = 5.
			return x + y * _numColumns;
		}
		
		public int GetSlot(int x, int y)
		{
			return _slotsSerial[XY2Index(x, y)];
		}
	}
	
	public class SurveillanceLayout
	{
        /// <summary>
        /// SLOT_EMPTY is an instance field, and LoadDefault fills a new grid with the new
        /// instance's value, -1.
        /// </summary>
        public int SLOT_EMPTY = -1;
        private string xmlFileName;

        private int _numColumns;
		private int _numRows;
			
		private int[,] _slots;
		
		public SurveillanceLayout()
		{
		}

		public int GetSlot(int x, int y)
		{
			return _slots[x, y];
		}
		
		public void SetSlot(int x, int y, int value)
		{
			_slots[x, y] = value; 
		}

        public void ResetSlot(int x, int y)
        {
            _slots[x, y] = SLOT_EMPTY;
        }

        public static SurveillanceLayout Load(string path, int numColumns, int numRows)
		{
            // Starting from the default grid keeps the requested size whatever the file holds.
            SurveillanceLayout displayLayout = LoadDefault(numColumns, numRows);
            displayLayout.xmlFileName = path;

            SurveillanceLayoutData data = LoadXML(path);
			if (data != null)
			{
				displayLayout.CopyFrom(data);
			}
			
			return displayLayout;
		}
		
		private static SurveillanceLayout LoadDefault(int cols, int rows)
		{
			SurveillanceLayout newLayout = new SurveillanceLayout();
			newLayout._numColumns = cols;
			newLayout._numRows = rows;

            newLayout._slots = new int[cols, rows];
            
			for (int x = 0; x < cols; x++)
			{
				for (int y = 0; y < rows; y++)
				{
					newLayout._slots[x, y] = newLayout.SLOT_EMPTY;
				}
			}
			
			return newLayout;
		}

        private void CopyFrom(SurveillanceLayoutData layout)
        {
			// Data without an array, or whose array does not match its stated size, is ignored,
			// leaving the grid empty.
			if (layout._slotsSerial == null || layout._slotsSerial.Length != layout._numColumns * layout._numRows)
			{
				return;
			}

			// Both sizes bound the copy: a 4x3 file loaded into a 2x2 grid fills only x<2, y<2,
			// and a smaller file leaves the remaining slots SLOT_EMPTY.
			for (int x = 0; x < _numColumns && x < layout._numColumns; x++)
			{
				for (int y = 0; y < _numRows && y < layout._numRows; y++)
				{
					_slots[x, y] = layout.GetSlot(x, y);
				}
			}
		}
		
		private static SurveillanceLayoutData LoadXML(string path)
		{
			try
			{
	            XmlSerializer serializer = new XmlSerializer(typeof(SurveillanceLayoutData));
				using (TextReader reader = new StreamReader(path))
				{
					return (SurveillanceLayoutData)serializer.Deserialize(reader);
				}
			}
			catch (Exception)
			{
				// A missing file, malformed XML or any other read failure gives null, so Load
				// keeps the empty grid.
				return null;
			}
		}

        public bool Save()
        {
            // Writes to the path given to Load; a layout made with the parameterless constructor
            // has no path, and the resulting exception becomes false.
            return SaveXML(xmlFileName);
        }

        private bool SaveXML(string path)
		{
			try
			{
				SurveillanceLayoutData data = new SurveillanceLayoutData(_numColumns, _numRows, _slots);
				
				XmlSerializer serializer = new XmlSerializer(data.GetType());
				using (TextWriter writer = new StreamWriter(path))
				{
					serializer.Serialize(writer, data);
				}
                
            }
			catch (Exception)
			{
				// Any exception while building or writing the data is reported only as false.
				return false;
			}
			return true;
		}
	}
}
