/// <summary>
/// Picks a text encoding for a file from the byte-order mark in its first four bytes, falling back
/// to ASCII when no known mark matches.
/// </summary>
public static class EncodingDetector
{
	public static System.Text.Encoding DetectEncoding(string filePath)
	{
		// Unread positions stay zero, because the count returned by Read is not checked and a file
		// shorter than four bytes fills only part of the array.
		byte[] bom = new byte[4];
		System.IO.FileStream stream = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
		try
		{
			stream.Read(bom, 0, 4);
		}
		finally
		{
			stream.Dispose();
		}
		bool isUtf7 = bom[0] == 0x2B && bom[1] == 0x2F && bom[2] == 0x76;
		System.Text.Encoding encoding;
		if (isUtf7)
		{
			encoding = System.Text.Encoding.UTF7;
		}
		else
		{
			bool isUtf8 = bom[0] == 0xEF && bom[1] == 0xBB && bom[2] == 0xBF;
			if (isUtf8)
			{
				encoding = System.Text.Encoding.UTF8;
			}
			else
			{
				// This test must come before the UTF-16 test, because a UTF-32 little-endian mark
				// starts with the same FF FE pair.
				bool isUtf32LittleEndian = bom[0] == 0xFF && bom[1] == 0xFE && bom[2] == 0x00 && bom[3] == 0x00;
				if (isUtf32LittleEndian)
				{
					encoding = System.Text.Encoding.UTF32;
				}
				else
				{
					bool isUtf16LittleEndian = bom[0] == 0xFF && bom[1] == 0xFE;
					if (isUtf16LittleEndian)
					{
						encoding = System.Text.Encoding.Unicode;
					}
					else
					{
						bool isUtf16BigEndian = bom[0] == 0xFE && bom[1] == 0xFF;
						if (isUtf16BigEndian)
						{
							encoding = System.Text.Encoding.BigEndianUnicode;
						}
						else
						{
							bool isUtf32BigEndian = bom[0] == 0x00 && bom[1] == 0x00 && bom[2] == 0xFE && bom[3] == 0xFF;
							if (isUtf32BigEndian)
							{
								// The first argument selects big-endian byte order; the second
								// makes the encoding emit a byte-order mark.
								encoding = new System.Text.UTF32Encoding(true, true);
							}
							else
							{
								// Reached when no recognised mark is present.
								encoding = System.Text.Encoding.ASCII;
							}
						}
					}
				}
			}
		}
		return encoding;
	}
}
