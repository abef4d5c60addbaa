using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Utils.HEXFile
{
	/// <summary>
	/// A data record of an Intel HEX file at its absolute address.
	/// </summary>
	public class HEXRecord
	{
		#region Members
		/// <summary>
		/// Absolute address of the first data byte.
		/// </summary>
		public uint startAddress;

		/// <summary>
		/// Number of data bytes.
		/// </summary>
		public int dataSize;

		private byte[] data;
		#endregion

		#region Methodes
		/// <summary>
		/// Creates a record holding the given data bytes.
		/// </summary>
		public HEXRecord(uint startAddress, byte[] data)
		{
			this.startAddress = startAddress;
			this.dataSize = data.Length;
			// The caller's array is stored by reference, not copied, so changes the caller makes
			// to it later show through CopyTo.
			this.data = data;
		}

		/// <summary>
		/// Copies data bytes of the record into an array.
		/// </summary>
		public void CopyTo(int sourceIndex, byte[] destination, int destinationIndex, int length)
		{
			Array.Copy(data, sourceIndex, destination, destinationIndex, length);
		}
		#endregion
	}

	/// <summary>
	/// Reads Intel HEX files (.hex, .mcs, .hexout).
	/// </summary>
	public static class HEXFile
	{
		/// <summary>
		/// Reads the data records of an Intel HEX file.
		/// </summary>
		/// <exception cref="FormatException">A line is not a valid record or its checksum is wrong.</exception>
		public static List<HEXRecord> Load(string fileName)
		{
			List<HEXRecord> records = new List<HEXRecord>();
			uint baseAddress = 0;
			int lineNumber = 0;

			// baseAddress carries over from line to line until the next type 02 or 04 record
			// replaces it.
			foreach (string text in File.ReadAllLines(fileName))
			{
				string line = text.Trim();
				lineNumber++;
				if (line.Length == 0)
				{
					continue;
				}

				byte[] bytes = ParseLine(line, lineNumber);
				// ParseLine has already checked that the line holds exactly this many data bytes,
				// so the copy below stays in range.
				int length = bytes[0];
				// The two offset bytes are big-endian: 0x12, 0x34 give 0x1234.
				uint offset = (uint)((bytes[1] << 8) | bytes[2]);
				byte type = bytes[3];
				byte[] data = new byte[length];
				Array.Copy(bytes, 4, data, 0, length);

				if (type == 0x00)
				{
					// Data
					records.Add(new HEXRecord(baseAddress + offset, data));
				}
				else if (type == 0x01)
				{
					// End of file
					break;
				}
				else if ((type == 0x02) && (length == 2))
				{
					// Extended segment address
					baseAddress = (uint)((data[0] << 8) | data[1]) << 4;
				}
				else if ((type == 0x04) && (length == 2))
				{
					// Extended linear address
					baseAddress = (uint)((data[0] << 8) | data[1]) << 16;
				}
				else if ((type != 0x03) && (type != 0x05))
				{
					// Types 03 and 05 (start address) are accepted and ignored. Any other type, or
					// a 02/04 record whose length is not 2, is rejected.
					throw new FormatException("Invalid record in line " + lineNumber + " of the HEX file.");
				}
			}

			return (records);
		}

		private static byte[] ParseLine(string line, int lineNumber)
		{
			byte[] bytes = null;
			int sum = 0;

			// line[0] is safe because Load skips empty lines. The length must be odd: the colon
			// followed by whole hex pairs.
			if ((line[0] == ':') && (line.Length >= 11) && (line.Length % 2 == 1))
			{
				// For example, 11 characters give 5 bytes: count, two offset bytes, type and
				// checksum.
				bytes = new byte[(line.Length - 1) / 2];
				for (int i = 0; i < bytes.Length; i++)
				{
					if (!byte.TryParse(line.Substring(1 + 2 * i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i]))
					{
						bytes = null;
						break;
					}
					sum += bytes[i];
				}
			}
			// The count byte must agree with the line: the data bytes plus 5 framing bytes.
			if ((bytes == null) || (bytes.Length != bytes[0] + 5))
			{
				throw new FormatException("Line " + lineNumber + " of the HEX file is not a valid record.");
			}
			// The low byte of the sum of all bytes, checksum included, must be zero.
			if ((sum & 0xFF) != 0)
			{
				throw new FormatException("Checksum error in line " + lineNumber + " of the HEX file.");
			}
			return (bytes);
		}
	}
}
