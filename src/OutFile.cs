/*
 * Locates a named section in a COFF image and reads the zero-terminated text stored at its file
 * offset. GetOutVersion(String) loads the file and passes the bytes on, and GetOutVersion(byte[])
 * asks OutAnalyze for the VersionDate section's offset and copies up to 63 bytes from there. It
 * gives null when the file can't be read or no section matches.
 */
using System;
using System.IO;

namespace GetOutInfo
{
    /// <summary>
    /// Reads the version text held in the VersionDate section of a TI COFF .out file.
    /// </summary>
    public static class OutFile
    {
        /// <summary>
        /// Reads a little-endian 32-bit value, so bytes 01 02 03 00 at index give 0x030201.
        /// </summary>
        private static int Mem4(byte[] data, int index)
        {
            return (int)data[index + 3] << 24 |
                   (int)data[index + 2] << 16 |
                   (int)data[index + 1] << 8 |
                   (int)data[index];
        }

        /// <summary>
        /// Same reading over the section name copied into chars, used on name bytes 4 to 7.
        /// </summary>
        private static int Mem4(char[] data, int index)
        {
            return (int)data[index + 3] << 24 |
                   (int)data[index + 2] << 16 |
                   (int)data[index + 1] << 8 |
                   (int)data[index];
        }

        private static bool OutAnalyze(byte[] data, string searchSectionName, out int fileOffset)
        {
            const int sectionRecord = 48;
            const int sectionHeaderOffset = 22;
            const int flagsOffset = 40;
            const int sizeOffset = 16;
            const int rawDataOffset = 20;
            int i, stringTableAddr, optionalHeaderSize, sectionNum, symbolTableAddr, symbolCount;
            uint flags;
            ushort numOfSections;
            string stringSectionName;
            char[] sectionName = new char[8 + 1];

            // File header fields, all little-endian: section count at 2, symbol table offset at 8,
            // symbol count at 12, optional header size at 16.
            optionalHeaderSize = data[17] << 8 | data[16];
            numOfSections = (ushort)(data[3] << 8 | data[2]);
            symbolTableAddr = Mem4(data, 8);
            symbolCount = Mem4(data, 12);
            // Symbols take 18 bytes each and the string table follows them, so 3 symbols at offset
            // 500 put it at 554.
            stringTableAddr = symbolTableAddr + symbolCount * 18;

            for (sectionNum = 0; sectionNum < numOfSections; sectionNum++)
            {
                // Records start after the 22-byte file header and the optional header, 48 bytes
                // each; with a 28-byte optional header the second record starts at 98, with its
                // size at 114, data offset at 118 and flags at 138.
                flags = (uint)Mem4(data, sectionHeaderOffset + optionalHeaderSize + sectionNum * sectionRecord + flagsOffset);
                fileOffset = Mem4(data, sectionHeaderOffset + optionalHeaderSize + sectionNum * sectionRecord + rawDataOffset);
                int size = Mem4(data, sectionHeaderOffset + optionalHeaderSize + sectionNum * sectionRecord + sizeOffset);
                // Sections with flag bit 0x10 set or a size of zero are passed over.
                if ((flags & 0x00000010) == 0x0 && size != 0)
                {
                    for (i = 0; i < 8; i++)
                    {
                        sectionName[i] = (char)data[sectionHeaderOffset + optionalHeaderSize + sectionNum * sectionRecord + i];
                    }

                    stringSectionName = "";
                    // A zero first byte means bytes 4 to 7 give the name's offset into the string
                    // table, where it is read up to a zero byte or 32 characters.
                    if (sectionName[0] == 0)
                    {
                        int pos = stringTableAddr + Mem4(sectionName, 4);
                        for (i = 0; i < 32 && data[pos + i] != 0; i++)
                        {
                            stringSectionName = stringSectionName + (char)(data[pos + i]);
                        }
                    }
                    else
                    {
                        // All 8 characters are appended, zero padding included, so an inline name
                        // equals the search text only when it fills all 8 bytes.
                        for (i = 0; i < 8; i++)
                        {
                            stringSectionName = stringSectionName + sectionName[i];
                        }
                    }

                    // fileOffset was set from this record before the check, so a match returns
                    // this section's data offset.
                    if (stringSectionName == searchSectionName)
                    {
                        return (true);
                    }
                }
            }

            fileOffset = 0;
            return (false);
        }

        public static String GetOutVersion(byte[] buffer)
        {
            if (OutAnalyze(buffer, "VersionDate", out int fileOffset))
            {
                string version;
                version = "";

                // Copies until a zero byte or 63 characters; a zero at the offset itself gives an
                // empty string rather than null.
                for (int i = 0; buffer[fileOffset + i] != 0 && i < 64 - 1; i++)
                {
                    version = version + (char)(buffer[fileOffset + i]);
                }

                return (version);
            }
            return (null);
        }

        public static String GetOutVersion(String fileName)
        {
            byte[] buffer;
            try
            {
                buffer = File.ReadAllBytes(fileName);
            }
            catch (Exception ex)
            {
                // Any read failure, such as a missing file, is printed and gives null.
                Console.WriteLine(ex.Message);
                return (null);
            }
            return (GetOutVersion(buffer));
        }
    }
}
