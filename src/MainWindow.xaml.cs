using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.IO;
using System.Collections.Specialized;
using Microsoft.Win32;

namespace GetOutInfo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        // The enum flag for Sending the custom menuitem message after it is clicked
        enum MenuID
        {
            About = 1000
        }

        public MainWindow()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(MainWindow_Loaded);
        }

        /// <summary>
        /// Little-endian 32-bit read of bytes index to index+3; bytes 78 56 34 12 give 0x12345678.
        /// </summary>
        private int Mem4(byte[] data, int index)
        {
            return (int)data[index + 3] << 24 |
                   (int)data[index + 2] << 16 |
                   (int)data[index + 1] << 8 |
                   (int)data[index];
        }

        private int Mem4(char[] data, int index)
        {
            return (int)data[index + 3] << 24 |
                   (int)data[index + 2] << 16 |
                   (int)data[index + 1] << 8 |
                   (int)data[index];
        }

        private bool OutAnalyze(byte[] data, string searchSectionName, out int fileOffset)
        {
            const int sectionRecord = 48;
            const int sectionHeaderOffset = 22;
            const int nameOffset = 40;
            const int FILE_OFFSET_Offset = 16;
            const int RAW_DATA_Offset = 20;
            int i, stringTableAddr, optionalHeaderSize, sectionNum, symbolTableAddr, stringTableCount;
            uint rawDataPointer;
            ushort FILE_eader_Offset_Size;
            ushort numOfSections;
            string stringSectionName;
            char[] sectionName = new char[8 + 1];

            // Header fields: section count at byte 2, symbol table position at 8, symbol count at
            // 12, optional header size at 16; section records begin at 22 plus that size.
            FILE_eader_Offset_Size = (ushort)((ushort)data[17] << 8 | (ushort)data[16]);
            numOfSections = (ushort)((ushort)data[3] << 8 | (ushort)data[2]);
            symbolTableAddr = Mem4(data, 8);
            stringTableCount = Mem4(data, 12);
            // The string table starts right after the symbol table, whose entries are 18 bytes
            // each; e.g. a symbol table at 0x1000 with 10 entries puts it at 0x1000 + 180 =
            // 0x10B4.
            stringTableAddr = symbolTableAddr + stringTableCount * 18;

            for (sectionNum = 0; sectionNum < numOfSections; sectionNum++)
            {
                // This holds the word at offset 40 of the 48-byte record and is tested as flags;
                // offset 20 gives the data position and offset 16 the size.
                rawDataPointer = (uint)Mem4(data, sectionHeaderOffset + FILE_eader_Offset_Size + sectionNum * sectionRecord + nameOffset);
                fileOffset = Mem4(data, sectionHeaderOffset + FILE_eader_Offset_Size + sectionNum * sectionRecord + RAW_DATA_Offset);
                int size = Mem4(data, sectionHeaderOffset + FILE_eader_Offset_Size + sectionNum * sectionRecord + FILE_OFFSET_Offset);
                // Sections with flag bit 0x10 set or a size of zero are never matched.
                if ((rawDataPointer & 0x00000010) == 0x0 && size != 0)
                {
                    for (i = 0; i < 8; i++)
                    {
                        sectionName[i] = (char)data[sectionHeaderOffset + FILE_eader_Offset_Size + sectionNum * sectionRecord + i];
                    }

                    stringSectionName = "";
                    // A leading zero byte means bytes 4 to 7 hold a little-endian offset into the
                    // string table.
                    if (sectionName[0] == 0)
                    {
                        int pos = stringTableAddr + Mem4(sectionName, 4);
                        // Long names compare on at most their first 32 characters.
                        for (i = 0; i < 32 && data[pos + i] != 0; i++)
                        {
                            stringSectionName = stringSectionName + (char)(data[pos + i]);
                        }
                    }
                    else
                    {
                        // All eight bytes are kept, padding zeros included, so an inline name
                        // matches only an 8-character search string; "VersionDate" has 11 and is
                        // found only through the string table.
                        for (i = 0; i < 8; i++)
                        {
                            stringSectionName = stringSectionName + sectionName[i];
                        }
                    }

                    if (stringSectionName == searchSectionName)
                    {
                        return (true);
                    }
                }
            }

            fileOffset = 0;
            return (false);
        }

        private String GetOutVersion(byte[] buffer)
        {
            if (OutAnalyze(buffer, "VersionDate", out int fileOffset))
            {
                string version;
                version = "";

                // Copies at most 63 bytes, stopping at the first zero, one char per byte. A zero
                // first byte gives an empty string, not null.
                for (int i = 0; buffer[fileOffset + i] != 0 && i < 64 - 1; i++)
                {
                    version = version + (char)(buffer[fileOffset + i]);
                }

                return (version);
            }
            return (null);
        }

        private String GetOutVersion(String fileName)
        {
            byte[] buffer;
            try
            {
                buffer = File.ReadAllBytes(fileName);
            }
            catch (Exception ex)
            {
                // Read failures give null, which both callers show as "Version: ?".
                Console.WriteLine(ex.Message);
                return (null);
            }
            return (GetOutVersion(buffer));
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The handle exists only after loading, so the system menu is edited here and not in
            // the constructor.
            var hWnd = new WindowInteropHelper(this).Handle;
            IntPtr HMENU = Win32API.GetSystemMenu(hWnd, false);
            Win32API.InsertMenu(HMENU, 5, (uint)(Win32API.MF_BYPOSITION | Win32API.MF_SEPARATOR), 0, string.Empty); // Add a separator
            Win32API.InsertMenu(HMENU, 6, (uint)(Win32API.MF_STRING | Win32API.MF_BYPOSITION), (uint)MenuID.About, "&About...");

            HwndSource hWndSource = PresentationSource.FromVisual(this) as HwndSource;
            if (hWndSource != null)
            {
                hWndSource.AddHook(new HwndSourceHook(Main_MessageHandler));
            }
        }

        private IntPtr Main_MessageHandler(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == Win32API.WM_SYSCOMMAND)
            {
                int SystemMenuItemID = wParam.ToInt32();
                switch (SystemMenuItemID)
                {
                    case (int)MenuID.About:
                        {
                            AboutWindow aboutWindow = new AboutWindow();
                            aboutWindow.Owner = Window.GetWindow(this);
                            aboutWindow.ShowDialog();
                            // Only About is marked handled; other system commands keep their
                            // default behavior.
                            handled = true;
                            break;
                        }
                }
            }
            return IntPtr.Zero;
        }

        private void ButtonBrowse_Click(object sender, RoutedEventArgs e)
        {
            // Create OpenFileDialog
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog
            {
                FileName = "File",
                DefaultExt = ".out", // Required file extension 
                Filter = "VisonBoxBinary (*.out)|*.out", // Optional file extensions
                ValidateNames = true
            };

            if (String.IsNullOrWhiteSpace(textBoxPath.Text))
            {
            }
            else
            {
                dlg.InitialDirectory = Path.GetDirectoryName(textBoxPath.Text);
            }

            string version;

            // Display OpenFileDialog by calling ShowDialog method
            bool? result = dlg.ShowDialog();
            if (result == true && result != null)
            {
                textBoxPath.Text = dlg.FileName;

                version = GetOutVersion(textBoxPath.Text);

                // Unlike the drop handler, an empty version also shows "?".
                if (String.IsNullOrWhiteSpace(version))
                {
                    textBlockInfo.Text = "Version: ?";
                    return;
                }
                textBlockInfo.Text = "Version: " + version;
            }
        }

        private void textBoxPath_PreviewDragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        private void textBoxPath_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Marking this handled keeps the TextBox's own text drag handling from rejecting file
            // drops.
            e.Handled = true;
        }

        private void textBoxPath_Drop(object sender, DragEventArgs e)
        {
            DataObject data;

            data = e.Data as DataObject;
            if (data.ContainsFileDropList())
            {
                string fileExt, version;
                StringCollection files;

                // Cleared first so the box stays empty when the first dropped file is not .out;
                // any other files are ignored.
                textBoxPath.Text = string.Empty;

                files = data.GetFileDropList();
                if (files[0] == null)
                {
                    return;
                }
                fileExt = Path.GetExtension(files[0]);
                if (fileExt.ToLower() == ".out")
                {
                    version = GetOutVersion(files[0]);
                    if (version == null)
                    {
                        textBlockInfo.Text = "Version: ?";
                    }
                    else
                    {
                        textBlockInfo.Text = "Version: " + version;
                    }
                    textBoxPath.Text = files[0];
                }
            }
        }

    }
}
