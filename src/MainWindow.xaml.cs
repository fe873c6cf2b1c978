/*
 * Lets the user choose a .out file, either through a browse dialog or by dropping it onto the path
 * text box, and shows the version that OutFile.GetOutVersion reads from it as "Version: ..." in
 * textBlockInfo. Once the window has loaded, it adds an About item to the window's system menu and
 * hooks the native message loop. When the user picks that item, the hook opens an AboutWindow as a
 * modal dialog.
 */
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
            /// <summary>
            /// This value is passed as the menu item's command ID and comes back in wParam of
            /// WM_SYSCOMMAND, where Main_MessageHandler matches it.
            /// </summary>
            About = 1000
        }

        public MainWindow()
        {
            InitializeComponent();
            // The menu and the hook need the native window handle, which is zero in the
            // constructor, so this setup waits for Loaded.
            this.Loaded += new RoutedEventHandler(MainWindow_Loaded);
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            var hWnd = new WindowInteropHelper(this).Handle;
            IntPtr HMENU = Win32API.GetSystemMenu(hWnd, false);
            // The separator goes in at position 5 and the About item at position 6, so the
            // separator sits directly above the new item.
            Win32API.InsertMenu(HMENU, 5, (uint)(Win32API.MF_BYPOSITION | Win32API.MF_SEPARATOR), 0, string.Empty); // Add a separator
            Win32API.InsertMenu(HMENU, 6, (uint)(Win32API.MF_STRING | Win32API.MF_BYPOSITION), (uint)MenuID.About, "&About...");

            HwndSource hWndSource = PresentationSource.FromVisual(this) as HwndSource;
            // If the window has no HwndSource, no hook is added and choosing About does nothing.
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
                            // Only the About command is marked handled; every other system
                            // command, such as move or close, keeps its default processing.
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

            if (!String.IsNullOrWhiteSpace(textBoxPath.Text))
            {
                // When a path is already entered, the dialog opens in that path's folder.
                dlg.InitialDirectory = Path.GetDirectoryName(textBoxPath.Text);
            }

            string version;

            // Display OpenFileDialog by calling ShowDialog method
            bool? result = dlg.ShowDialog();
            if (result == true)
            {
                textBoxPath.Text = dlg.FileName;

                version = OutFile.GetOutVersion(textBoxPath.Text);

                // A null, empty or whitespace version is shown as "Version: ?".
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
                // Only file drops get the Copy cursor; any other dragged data shows the no-drop
                // cursor.
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        private void textBoxPath_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Marking drag-over as handled stops the TextBox's own text drag logic from taking
            // over, so file drops reach textBoxPath_Drop.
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

                // The path is cleared first, so a dropped file that is not .out leaves the box
                // empty and textBlockInfo unchanged.
                textBoxPath.Text = string.Empty;

                files = data.GetFileDropList();
                if (files[0] == null)
                {
                    return;
                }
                // Only the first dropped file is used, and its extension is compared
                // case-insensitively.
                fileExt = Path.GetExtension(files[0]);
                if (fileExt.ToLower() == ".out")
                {
                    version = OutFile.GetOutVersion(files[0]);
                    // Here only a null version becomes "?"; an empty string would show as
                    // "Version: " with nothing after it.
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
