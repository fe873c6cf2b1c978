/*
 * Tests OutFile.GetOutVersion against small COFF files built in memory. WriteOut lays out a
 * header, section records, their texts, empty symbols and a string table, then writes them under a
 * counted name into a temporary folder. Each test checks whether a text, an empty string or null
 * comes back.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace GetOutInfo.Tests
{
    public class OutFileTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, removed in
        /// Dispose.
        /// </summary>
        private readonly String folder = Directory.CreateTempSubdirectory("GetOutInfo").FullName;
        private int fileCount;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Writes a TI COFF file: the 22-byte header, an optional header of the given size, the
        /// 48-byte section records, their texts, three 18-byte symbols and the string table. A name
        /// longer than 8 bytes goes to the string table; a shorter one stands inline, zero padded.
        /// </summary>
        private String WriteOut(int optionalHeaderSize, params (String name, int flags, int size, String text)[] sections)
        {
            const int symbolCount = 3;
            // Texts start right after the last record: with an 8-byte optional header and two
            // sections, at 22 + 8 + 96 = 126.
            int dataOffset = 22 + optionalHeaderSize + sections.Length * 48;
            int symbolTableOffset = dataOffset + sections.Sum(s => s.text.Length);
            MemoryStream strings = new MemoryStream();
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);

            // The string table opens with its 4-byte length, which the reader does not use.
            strings.Write(new byte[4]);
            // Fields land where OutAnalyze reads them: section count at 2, symbol table offset at
            // 8, symbol count at 12, optional header size at 16.
            writer.Write((ushort)0xC2);
            writer.Write((ushort)sections.Length);
            writer.Write(0);
            writer.Write(symbolTableOffset);
            writer.Write(symbolCount);
            writer.Write((ushort)optionalHeaderSize);
            writer.Write(0);
            writer.Write(new byte[optionalHeaderSize]);
            foreach (var section in sections)
            {
                byte[] name = new byte[8];
                if (section.name.Length > 8)
                {
                    // The offset is the string table's length so far, so each name follows the
                    // previous one and its zero; three VersionDate names get 4, 16 and 28.
                    BitConverter.GetBytes((int)strings.Length).CopyTo(name, 4);
                    strings.Write(Encoding.ASCII.GetBytes(section.name + "\0"));
                }
                else
                {
                    Encoding.ASCII.GetBytes(section.name).CopyTo(name, 0);
                }
                writer.Write(name);
                // The zero fill keeps size at record offset 16, data offset at 20 and flags at 40.
                writer.Write(new byte[8]);
                writer.Write(section.size);
                writer.Write(dataOffset);
                writer.Write(new byte[16]);
                writer.Write(section.flags);
                writer.Write(0);
                dataOffset += section.text.Length;
            }
            foreach (var section in sections)
            {
                writer.Write(Encoding.ASCII.GetBytes(section.text));
            }
            // Zeroed symbols fill the 18-byte slots the reader steps over to find the string
            // table.
            writer.Write(new byte[symbolCount * 18]);
            writer.Write(strings.ToArray());

            String path = Path.Combine(folder, (fileCount++) + ".out");
            File.WriteAllBytes(path, stream.ToArray());
            return (path);
        }

        [Fact]
        public void GetOutVersion_ReadsTheVersionDateSectionNamedThroughTheStringTable()
        {
            // The code is large enough that the offsets after it fill three bytes.
            String code = new String('c', 0x12345);
            // The VersionDate text starts at 146 + 0x12345 = 0x123D7. ProgramCode passes the flag
            // check, since 0x20 lacks bit 0x10, and is passed over by its name.
            String path = WriteOut(28,
                ("ProgramCode", 0x20, code.Length, code),
                ("VersionDate", 0x40, 17, "V1.04 2026-12-01\0"));

            Assert.Equal("V1.04 2026-12-01", OutFile.GetOutVersion(path));
        }

        [Fact]
        public void GetOutVersion_PassesOverCopyEmptyAndInlineNamedSections()
        {
            // Only the fourth section passes: the 8-byte inline name differs, the second has flag
            // 0x10 and the third has size zero.
            String path = WriteOut(0,
                ("VersionD", 0, 7, "inline\0"),
                ("VersionDate", 0x10, 5, "copy\0"),
                ("VersionDate", 0, 0, "empty\0"),
                ("VersionDate", 0x40, 3, "v2\0"));

            Assert.Equal("v2", OutFile.GetOutVersion(path));
        }

        [Fact]
        public void GetOutVersion_CutsTheTextAt63BytesAndGivesEmptyOrNull()
        {
            String longText = new String('x', 70);

            // 70 characters are cut to the first 63.
            Assert.Equal(longText.Substring(0, 63), OutFile.GetOutVersion(WriteOut(0, ("VersionDate", 0, 71, longText + "\0"))));
            // A zero at the section start gives an empty string, not null.
            Assert.Equal("", OutFile.GetOutVersion(WriteOut(0, ("VersionDate", 0, 3, "\0v3"))));
            // A file with no VersionDate section gives null.
            Assert.Null(OutFile.GetOutVersion(WriteOut(0, (".text", 0x20, 5, "code\0"))));
            // A missing file fails to read and also gives null.
            Assert.Null(OutFile.GetOutVersion(Path.Combine(folder, "missing.out")));
        }
    }
}
