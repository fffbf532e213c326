/*
 * Code-behind for the main window of an FTP client: it creates the MainViewModel, makes it the
 * DataContext and turns window, menu, keyboard and drag events into view-model calls. Navigation
 * buttons switch which page is visible, and the pop-up menus are rebuilt on each click from the
 * view model's commands and profiles. Routed commands allow file actions only with a connected
 * session and a non-null item. Dragging rows either moves remote items into a folder or, for files
 * alone, offers local copies that the view model prepares. The log page rereads and filters the
 * log file on every filter change, and profile fields are decrypted when a profile is selected and
 * encrypted again on save.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Threading.Tasks;
using FTPit.Helpers;
using static FTPit.Helpers.TreeHelpers;
using FTPit.Models;
using FTPit.Services;
using FTPit.ViewModels;
using FTPit.Views;

namespace FTPit
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Pointer position taken from GetPosition(null) when the left button goes down on a row;
        /// MouseMove measures the distance from here against the system minimum drag distances.
        /// </summary>
        private Point _dragStart;
        /// <summary>
        /// Set only when the press lands on a row, and cleared as soon as a drag begins, so one
        /// press starts at most one DoDragDrop.
        /// </summary>
        private bool _dragging;
        /// <summary>
        /// True while MouseMove awaits the prepared local files, so move events that arrive during
        /// that wait return early and cannot start a second drag.
        /// </summary>
        private bool _preparingExternalDrop;

        /// <summary>
        /// The header clicked last. Clicking the same header again flips _lastDirection, and
        /// clicking a different one resets it to Ascending.
        /// </summary>
        private GridViewColumnHeader? _lastHeaderClicked;
        private ListSortDirection _lastDirection;
        /// <summary>
        /// Download of the selected files, started on mouse down so that local copies may already
        /// exist when the drag begins; _prepItems holds the files it was started for.
        /// </summary>
        private Task<IList<string>>? _prepTask;
        private List<FtpItem>? _prepItems;

        // Claude mascot image assets + animation state
        private static readonly System.Windows.Media.Imaging.BitmapImage[] _mascotFrames
            = LoadMascotFrames();
        /// <summary>
        /// Fixed faces shown in place of the looping animation when the view model's expression is
        /// "Happy" or "Alert".
        /// </summary>
        private static readonly System.Windows.Media.Imaging.BitmapImage _mascotHappy
            = LoadMascotImage("face_happy");
        private static readonly System.Windows.Media.Imaging.BitmapImage _mascotAlert
            = LoadMascotImage("face_alert");
        /// <summary>
        /// Index of the frame shown last; the timer wraps it modulo the frame count.
        /// </summary>
        private int _mascotFrameIndex = 0;

        /// <summary>
        /// Custom data format that marks drags of rows from this list, so DragOver and Drop can
        /// tell an internal move apart from files dropped from Explorer.
        /// </summary>
        private const string DragFormatInternalItems = "FTPit.InternalItems";

        public MainWindow()
        {
            InitializeComponent();
            // Runs before the view model exists and removes old temporary files left by earlier
            // runs.
            CleanupTemp();

            var vm = new MainViewModel();
            DataContext = vm;

            // Only the exact ordinal string "Descending" selects descending order; any other
            // value, null included, gives Ascending.
            _lastDirection = string.Equals(vm.DefaultSortDirection, "Descending", StringComparison.Ordinal)
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;

            Title = FTPit.Helpers.AppInfo.FullTitle;

            if (vm.StartFullscreen)
                WindowState = WindowState.Maximized;

            // PropertyChanged fires only on changes, so the direct call below is what applies the
            // starting state of the log row.
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(MainViewModel.ShowLogPanel))
                    UpdateLogPanelHeight();
            };
            UpdateLogPanelHeight();

            StartMascotAnimation(vm);

            // Each time the log list becomes visible, it is refilled from the log file on disk.
            FileLogList.IsVisibleChanged += (_, e) =>
            {
                if ((bool)e.NewValue)
                    LoadFileLog();
            };

            // On becoming visible, the date and time combo boxes are filled (only the first time)
            // before the log is read, so ApplyLogFilter finds their lists in place.
            FileLogList.IsVisibleChanged += (_, e) =>
            {
                if ((bool)e.NewValue)
                {
                    InitDatePickers();
                    LoadFileLog();
                }
            };

            // A star height of 2 lets the log row share space with the other rows, and a height of
            // 0 hides it entirely.
            void UpdateLogPanelHeight()
            {
                LogRow.Height = vm.ShowLogPanel ? new GridLength(2, GridUnitType.Star) : new GridLength(0);
            }
        }

        private static System.Windows.Media.Imaging.BitmapImage[] LoadMascotFrames()
        {
            // Frame names pad the index to three digits, so index 7 loads "frame007".
            const int count = 126; // frame000..frame125.png
            var frames = new System.Windows.Media.Imaging.BitmapImage[count];
            for (int i = 0; i < count; i++)
                frames[i] = LoadMascotImage($"frame{i:000}");
            return frames;
        }

        private static System.Windows.Media.Imaging.BitmapImage LoadMascotImage(string name)
        {
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            // The pack URI resolves the image from the application's resources, not from the file
            // system.
            bmp.UriSource = new Uri(
                $"pack://application:,,,/Assets/imgs/mascot/{name}.png",
                UriKind.Absolute);
            // OnLoad decodes the pixels at EndInit, so no stream stays open after this call.
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.EndInit();
            // Freezing makes the bitmap immutable so it can be shared across threads; this matters
            // because the static fields are shared by every window.
            bmp.Freeze();
            return bmp;
        }

        /// <summary>
        /// Drives the mascot image on the UI thread. At 33 ms per tick there are about 30 ticks per
        /// second, so one pass through the 126 frames takes about 126 × 33 = 4158 ms. Background
        /// priority lets input and rendering run ahead of the ticks.
        /// </summary>
        private void StartMascotAnimation(MainViewModel vm)
        {
            var timer = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(33),
            };
            timer.Tick += (_, _) =>
            {
                // While the mascot is inactive, neither the image nor the index changes, so the
                // animation picks up where it stopped.
                if (!vm.ClaudeMascotActive) return;

                switch (vm.MascotExpression)
                {
                    case "Happy":
                        MascotFrame.Source = _mascotHappy;
                        break;
                    case "Alert":
                        MascotFrame.Source = _mascotAlert;
                        break;
                    default:
                        // The index moves forward before it is used, so after frame 125 the next
                        // tick shows (125 + 1) % 126 = 0.
                        _mascotFrameIndex = (_mascotFrameIndex + 1) % _mascotFrames.Length;
                        MascotFrame.Source = _mascotFrames[_mascotFrameIndex];
                        break;
                }
            };
            timer.Start();
        }

        private void BtnPickAccentColor_Click(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as MainViewModel;
            // The dialog starts from the current accent color. When there is no view model, null
            // is passed, and the result is only applied if the dialog returns true and a view
            // model exists.
            var dlg = new ColorPickerDialog(vm?.AccentColor) { Owner = this };
            if (dlg.ShowDialog() == true && vm != null)
                vm.AccentColor = dlg.ResultHex;
        }

        private void Caption_Min_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void Caption_Max_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void Caption_Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Nav_Checked(object sender, RoutedEventArgs e)
        {
            // Guard against early Checked events fired during InitializeComponent
            // before PageFiles/PageProfiles/PageSettings are assigned (FindName
            // returns null and the setter below would throw NRE).
            if (PageFiles == null || PageProfiles == null || PageSettings == null ||
                PageLog == null || PageInfo == null)
                return;

            // Exactly one page is shown, the one whose nav button raised the event; any other
            // sender collapses all five pages.
            PageFiles.Visibility    = (sender == NavFiles)    ? Visibility.Visible : Visibility.Collapsed;
            PageProfiles.Visibility = (sender == NavProfiles)  ? Visibility.Visible : Visibility.Collapsed;
            PageSettings.Visibility = (sender == NavSettings)  ? Visibility.Visible : Visibility.Collapsed;
            PageLog.Visibility      = (sender == NavLog)       ? Visibility.Visible : Visibility.Collapsed;
            PageInfo.Visibility     = (sender == NavInfo)      ? Visibility.Visible : Visibility.Collapsed;

            // Close filter popup when leaving Log page
            if (sender != NavLog && FilterPopup != null)
                FilterPopup.IsOpen = false;
        }

        private void GoToProfiles_Click(object sender, RoutedEventArgs e)
        {
            NavProfiles.IsChecked = true;
        }

        /// <summary>
        /// Collects letters typed while exactly Ctrl+Shift are held. Any key with a different
        /// modifier set, such as Ctrl alone or Ctrl+Shift+Alt, clears the buffer. Non-letter keys
        /// pressed with Ctrl+Shift are ignored and leave the buffer as it is. The key event is not
        /// marked handled, so it still reaches other handlers.
        /// </summary>
        private void HandleSecretModeKey(KeyEventArgs e)
        {
            if (Keyboard.Modifiers != (ModifierKeys.Control | ModifierKeys.Shift))
            {
                _secretBuffer = "";
                return;
            }

            char letter = KeyToLetter(e.Key);
            if (letter == '\0') return;
            _secretBuffer += letter;
            // Keeps only the last 16 letters: a 17-letter buffer drops its first character.
            if (_secretBuffer.Length > 16) _secretBuffer = _secretBuffer.Substring(_secretBuffer.Length - 16);

            // Codes are matched in array order against the end of the buffer, ignoring case. The
            // first match toggles that mode and empties the buffer, so the same letters cannot
            // trigger it twice.
            foreach (var code in SecretCodes)
            {
                if (_secretBuffer.EndsWith(code, StringComparison.OrdinalIgnoreCase))
                {
                    (DataContext as MainViewModel)?.ToggleSecretMode(code);
                    _secretBuffer = "";
                    return;
                }
            }
        }

        private string _secretBuffer = "";
        private static readonly string[] SecretCodes = { "ZENVIZA", "CLAUDE", "RBW" };

        /// <summary>
        /// Key.A through Key.Z are consecutive enum values, so the offset maps Key.C to 'C'. Any
        /// other key returns '\0', which the caller treats as no letter.
        /// </summary>
        private static char KeyToLetter(Key k)
        {
            if (k >= Key.A && k <= Key.Z)
                return (char)('A' + (k - Key.A));
            return '\0';
        }

        /// <summary>
        /// A preview (tunneling) handler, so it sees keys before the focused control does. With the
        /// filter pop-up open, Escape closes it. Otherwise Escape returns to the Files page. On the
        /// Files page with the pop-up closed, Escape is left unhandled.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Secret mode detection: Ctrl+Shift + letters
            HandleSecretModeKey(e);

            // Global Escape: close filter popup if open, otherwise switch to Files page
            if (e.Key == Key.Escape)
            {
                if (FilterPopup != null && FilterPopup.IsOpen)
                {
                    FilterPopup.IsOpen = false;
                    e.Handled = true;
                }
                else if (PageFiles != null && PageFiles.Visibility != Visibility.Visible)
                {
                    NavFiles.IsChecked = true;
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Builds a new menu on every click. Each item's IsEnabled is read from CanExecute once,
        /// when the menu is built, and does not update while the menu is open; a null command gives
        /// a disabled item.
        /// </summary>
        private void UploadMenuBtn_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm) return;

            // Refresh canExecute flags just before showing the menu
            CommandManager.InvalidateRequerySuggested();

            var menu = new ContextMenu();

            var fileItem = new MenuItem { Header = "Carica file…" };
            fileItem.Click += (_, _) => vm.UploadCmd?.Execute(null);
            fileItem.IsEnabled = vm.UploadCmd?.CanExecute(null) ?? false;

            var folderItem = new MenuItem { Header = "Carica cartella (zip)…" };
            folderItem.Click += (_, _) => vm.UploadFolderCmd?.Execute(null);
            folderItem.IsEnabled = vm.UploadFolderCmd?.CanExecute(null) ?? false;

            var newFolderItem = new MenuItem { Header = "Crea cartella…" };
            newFolderItem.Click += (_, _) => vm.CreateFolderCmd?.Execute(null);
            newFolderItem.IsEnabled = vm.CreateFolderCmd?.CanExecute(null) ?? false;

            menu.Items.Add(fileItem);
            menu.Items.Add(folderItem);
            menu.Items.Add(newFolderItem);

            // Opens directly below the clicked button; sender must be a UIElement for this cast to
            // succeed.
            menu.PlacementTarget = (UIElement)sender;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        private void ConnectMenuBtn_Click(object sender, RoutedEventArgs e)
        {
            // No menu appears when Profiles is null; an empty profile list opens an empty menu.
            if (DataContext is not MainViewModel vm || vm.Profiles == null) return;

            // Refresh CanExecute flags before showing menu
            CommandManager.InvalidateRequerySuggested();

            var menu = new ContextMenu();

            foreach (var prof in vm.Profiles)
            {
                var item = new MenuItem
                {
                    Header = BuildProfileHeader(prof),
                    StaysOpenOnClick = false
                };
                // Each iteration's foreach variable is a separate capture, so every item connects
                // to its own profile and not to the last one.
                item.Click += (_, _) => vm.ConnectToProfileCmd?.Execute(prof);
                item.IsEnabled = vm.ConnectToProfileCmd?.CanExecute(prof) ?? false;
                menu.Items.Add(item);
            }

            menu.PlacementTarget = (UIElement)sender;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Acts on the selected row, not the point under the pointer, and only when that row is a
        /// directory. ".." always goes up, even during navigation; any other folder is ignored
        /// while IsNavigating is true. The new path is FullPath when set. Otherwise it is built by
        /// joining: "/pub/" trimmed to "/pub" plus "/docs" gives "/pub/docs", which is then passed
        /// through NormalizeFtpPath before loading.
        /// </summary>
        private async void FileList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (!(DataContext is MainViewModel vm))
                return;

            var item = FileList.SelectedItem as FtpItem;
            if (item == null)
                return;

            if (!item.IsDirectory)
                return;

            if (item.Name == "..")
            {
                await vm.GoUpAsync();
                return;
            }

            if (vm.IsNavigating)
                return;

            if (!string.IsNullOrWhiteSpace(item.FullPath))
            {
                vm.CurrentPath = item.FullPath;
            }
            else
            {
                vm.CurrentPath = MainViewModel.NormalizeFtpPath(vm.CurrentPath.TrimEnd('/') + "/" + item.Name);
            }

            await vm.LoadAsync(false);
        }

        private void LogCopyMessage_Click(object sender, RoutedEventArgs e)
        {
            var entry = LogList.SelectedItem as TransferLogEntry;
            if (entry == null) return;
            // Copies a single entry with its time of day only; the log page's multi-copy below
            // includes the full date.
            var text = $"[{entry.Timestamp:HH:mm:ss}] [{entry.Direction}] {entry.Message}";
            Clipboard.SetText(text);
        }

        private MainViewModel? VM => DataContext as MainViewModel;

        /// <summary>
        /// Open-share, copy-link and download need a connected session and a file rather than a
        /// directory. Rename and delete also accept directories. Each Executed handler casts the
        /// parameter directly and relies on its CanExecute having already accepted it.
        /// </summary>
        private void Cmd_OpenShare_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var item = e.Parameter as FtpItem;
            e.CanExecute = VM != null && VM.Connected && item != null && !item.IsDirectory;
        }

        private void Cmd_OpenShare_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var item = (FtpItem)e.Parameter;
            VM!.OpenShareLinkAction(item);
        }

        /// <summary>
        /// Menu header made of the profile name, followed by an "AUTO" badge for profiles with
        /// IsAuto set.
        /// </summary>
        private object BuildProfileHeader(FtpProfile prof)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 2, 0)
            };
            panel.Children.Add(new TextBlock
            {
                Text = prof.Name,
                VerticalAlignment = VerticalAlignment.Center
            });

            if (prof.IsAuto)
            {
                // TryFindResource returns null when the key is missing, and a resource that is not
                // a Brush also fails the cast; both cases fall back to SteelBlue.
                var accent = TryFindResource("AccentBrush") as Brush ?? Brushes.SteelBlue;
                var badge = new Border
                {
                    Margin = new Thickness(6, 0, 0, 0),
                    Padding = new Thickness(4, 0, 4, 0),
                    CornerRadius = new CornerRadius(2),
                    Background = accent,
                    Child = new TextBlock { Text = "AUTO", FontSize = 10, Foreground = Brushes.White }
                };
                panel.Children.Add(badge);
            }

            return panel;
        }

        /// <summary>
        /// Selects and focuses the row under the press. When the handler is attached to something
        /// other than a row, the row is found by walking up from the original source. For right
        /// clicks this makes the row's context menu act on the row that was clicked, not on an
        /// earlier selection.
        /// </summary>
        private void ListViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var item = sender as ListViewItem ?? FindAncestor<ListViewItem>(e.OriginalSource as DependencyObject);
            if (item != null)
            {
                item.IsSelected = true;
                item.Focus();
            }
        }

        private void ListViewItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var item = sender as ListViewItem ?? FindAncestor<ListViewItem>(e.OriginalSource as DependencyObject);
            if (item != null)
            {
                item.IsSelected = true;
                item.Focus();
            }
        }

        /// <summary>
        /// Opens a menu when right-clicking empty list space, but only with a connected session.
        /// The menu is rebuilt on each click, its enabled states are captured at that moment, and
        /// the event is marked handled.
        /// </summary>
        private void FileList_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Right click on an item uses the item's own context menu
            if (FindAncestor<ListViewItem>(e.OriginalSource as DependencyObject) != null)
                return;

            if (DataContext is not MainViewModel vm || !vm.Connected) return;

            var menu = new ContextMenu { DataContext = vm };

            var fileItem = new MenuItem { Header = "Carica file" };
            fileItem.Click += (_, _) => vm.UploadCmd?.Execute(null);
            fileItem.IsEnabled = vm.UploadCmd?.CanExecute(null) ?? false;

            var newFolderItem = new MenuItem { Header = "Crea cartella" };
            newFolderItem.Click += (_, _) => vm.CreateFolderCmd?.Execute(null);
            newFolderItem.IsEnabled = vm.CreateFolderCmd?.CanExecute(null) ?? false;

            var folderItem = new MenuItem { Header = "Carica cartella" };
            folderItem.Click += (_, _) => vm.UploadFolderCmd?.Execute(null);
            folderItem.IsEnabled = vm.UploadFolderCmd?.CanExecute(null) ?? false;

            menu.Items.Add(fileItem);
            menu.Items.Add(newFolderItem);
            menu.Items.Add(folderItem);

            menu.PlacementTarget = FileList;
            menu.IsOpen = true;
            e.Handled = true;
        }

        private void ChooseDownloadFolder_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm) return;

            // The WinForms dialog is disposed by the using block. The current folder is only
            // preselected if it still exists, and a cancelled dialog or a blank path leaves the
            // setting unchanged.
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = "Seleziona cartella predefinita per i download";
                dlg.ShowNewFolderButton = true;

                if (!string.IsNullOrWhiteSpace(vm.DefaultDownloadFolder) && Directory.Exists(vm.DefaultDownloadFolder))
                    dlg.SelectedPath = vm.DefaultDownloadFolder;

                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(dlg.SelectedPath))
                    vm.DefaultDownloadFolder = dlg.SelectedPath;
            }
        }

        private void Cmd_CopyLink_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var item = e.Parameter as FtpItem;
            e.CanExecute = VM != null && VM.Connected && item != null && !item.IsDirectory;
        }

        private void Cmd_CopyLink_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var item = (FtpItem)e.Parameter;
            VM!.CopyLinkAction(item);
        }

        private void Cmd_Download_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var item = e.Parameter as FtpItem;
            e.CanExecute = VM != null && VM.Connected && item != null && !item.IsDirectory;
        }

        private async void Cmd_Download_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var item = (FtpItem)e.Parameter;
            await VM!.Download(item);
        }

        private void Cmd_Rename_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var item = e.Parameter as FtpItem;
            e.CanExecute = VM != null && VM.Connected && item != null;
        }

        private async void Cmd_Rename_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var item = (FtpItem)e.Parameter;
            await VM!.Rename(item);
        }

        private void Cmd_Delete_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var item = e.Parameter as FtpItem;
            e.CanExecute = VM != null && VM.Connected && item != null;
        }

        private async void Cmd_Delete_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var item = (FtpItem)e.Parameter;
            await VM!.Delete(item);
        }

        private void Cmd_OpenEditor_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var item = e.Parameter as FtpItem;
            // Also blocked while IsOpeningEditor is true, so a second open cannot start while one
            // is still in progress.
            e.CanExecute = VM != null && VM.Connected && item != null && item.IsTextEditable && !VM.IsOpeningEditor;
        }

        private async void Cmd_OpenEditor_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var item = (FtpItem)e.Parameter;
            await VM!.OpenInEditor(item);
        }

        private void Find_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SearchBox.Focus();
            // Selecting the existing text means the next typed character replaces the old query.
            SearchBox.SelectAll();
            e.Handled = true;
        }

        private void Profiles_Add_Click(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is MainViewModel vm))
                return;

            // The new profile is only added to the in-memory list and selected; nothing is written
            // until Save calls SaveProfiles.
            var p = new FtpProfile { Name = "Nuovo profilo" };
            vm.Profiles.Add(p);
            vm.SelectedProfile = p;
        }

        private void Profiles_Delete_Click(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is MainViewModel vm) || vm.SelectedProfile == null)
                return;

            var item = vm.SelectedProfile;
            vm.Profiles.Remove(item);

            // If the deleted profile was the auto-connect target, the first remaining profile
            // takes over, or none when the list is now empty.
            if (vm.AutoConnectProfileId == item.Id)
                vm.AutoConnectProfileId = vm.Profiles.FirstOrDefault()?.Id;

            vm.SelectedProfile = vm.Profiles.FirstOrDefault();
        }

        /// <summary>
        /// Fills the plain-text fields of the selected profile from its encrypted values, replacing
        /// any unsaved edits to those fields. Empty values default to an empty host, port 21 and
        /// path "/". Decrypted port text that does not parse also gives 21. The password goes only
        /// into the PasswordBox and never onto the profile.
        /// </summary>
        private void ProfilesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(DataContext is MainViewModel vm) || vm.SelectedProfile == null)
            {
                PwdBox.Password = string.Empty;
                return;
            }

            // decrypt fields for editing in the UI
            var sel = vm.SelectedProfile;
            sel.FtpHost = string.IsNullOrEmpty(sel.EncryptedHost) ? "" : CryptoService.Unprotect(sel.EncryptedHost);
            sel.FtpPort = string.IsNullOrEmpty(sel.EncryptedPort) ? 21 : (int.TryParse(CryptoService.Unprotect(sel.EncryptedPort), out var p) ? p : 21);
            sel.FtpUsername = string.IsNullOrEmpty(sel.EncryptedUsername) ? "" : CryptoService.Unprotect(sel.EncryptedUsername);
            sel.DefaultRemotePath = string.IsNullOrEmpty(sel.EncryptedDefaultRemotePath) ? "/" : CryptoService.Unprotect(sel.EncryptedDefaultRemotePath);

            PwdBox.Password = string.IsNullOrEmpty(sel.EncryptedPassword) ? "" : CryptoService.Unprotect(sel.EncryptedPassword);
        }

        /// <summary>
        /// Encrypts the selected profile's fields back from the plain-text values and the
        /// PasswordBox, then saves the whole profile list, which happens even when no profile is
        /// selected.
        /// </summary>
        private void Profiles_Save_Click(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is MainViewModel vm))
                return;

            if (vm.SelectedProfile != null)
            {
                var pwd = (FindName("PwdBox") as PasswordBox)?.Password;

                if (pwd != null)
                    vm.SelectedProfile.EncryptedPassword = CryptoService.Protect(pwd);

                vm.SelectedProfile.EncryptedHost = CryptoService.Protect(vm.SelectedProfile.FtpHost ?? "");
                // A port of 0 is stored as "21"; any other number is stored as its decimal text.
                vm.SelectedProfile.EncryptedPort = CryptoService.Protect(vm.SelectedProfile.FtpPort == 0 ? "21" : vm.SelectedProfile.FtpPort.ToString());
                vm.SelectedProfile.EncryptedUsername = CryptoService.Protect(vm.SelectedProfile.FtpUsername ?? "");
                vm.SelectedProfile.EncryptedDefaultRemotePath = CryptoService.Protect(vm.SelectedProfile.DefaultRemotePath ?? "/");
            }

            vm.SaveProfiles();
        }

        /// <summary>
        /// Replaces any earlier comparer on the view. Nothing happens when ItemsView is not a
        /// ListCollectionView, because CustomSort exists only on that type.
        /// </summary>
        private void ApplySort(string sortBy, ListSortDirection direction)
        {
            if (DataContext is not MainViewModel vm)
                return;

            if (vm.ItemsView is not ListCollectionView collection)
                return;

            collection.CustomSort = new FtpItemComparer(sortBy, direction);
        }

        /// <summary>
        /// Header clicks arrive as routed events, so only events whose original source is a header
        /// are used. The header's Tag names the sort key, with "Name" as the default. Clicking the
        /// same header twice gives Ascending and then Descending; clicking a different header after
        /// that gives Ascending again.
        /// </summary>
        private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            if (!(e.OriginalSource is GridViewColumnHeader header))
                return;

            var sortBy = header.Tag as string ?? "Name";

            if (_lastHeaderClicked == header)
            {
                _lastDirection = _lastDirection == ListSortDirection.Ascending
                    ? ListSortDirection.Descending
                    : ListSortDirection.Ascending;
            }
            else
            {
                _lastDirection = ListSortDirection.Ascending;
            }

            _lastHeaderClicked = header;
            ApplySort(sortBy, _lastDirection);
        }

        private FtpItem? GetItemUnderMouse(ListView list, DragEventArgs e)
        {
            // Hit-tests at the drag point and walks up to the row. The result is null over empty
            // space, the header or anything that is not an FtpItem.
            var hit = VisualTreeHelper.HitTest(list, e.GetPosition(list));
            if (hit?.VisualHit == null) return null;
            var listItem = FindAncestor<ListViewItem>(hit.VisualHit);
            return listItem?.DataContext as FtpItem;
        }

        private void FileList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Avoid starting drag when clicking directly on header or scrollbars
            var originalSource = e.OriginalSource as DependencyObject;
            var listViewItem = FindAncestor<ListViewItem>(originalSource);
            if (listViewItem == null)
            {
                _dragging = false;
                return;
            }

            // Position relative to the window root; MouseMove uses the same reference, so the two
            // points can be compared.
            _dragStart = e.GetPosition(null);
            _dragging = true;

            try
            {
                var list = sender as ListView;
                if (list == null) return;

                var selected = GetSelectedFtpItems(list);
                if (selected.Count == 0) return;

                // If dragging one or more directories, proceed directly to internal directory drag
                var hasDir = selected.Any(x => x.IsDirectory);
                var hasFile = selected.Any(x => !x.IsDirectory);

                // Only a selection made entirely of files starts preparing local copies early. Any
                // directory in the selection clears the preparation, because such drags stay
                // internal moves.
                if (hasFile && !hasDir)
                {
                    _prepItems = selected.Where(x => !x.IsDirectory).ToList();
                    if (DataContext is MainViewModel vm)
                    {
                        _prepTask = vm.PrepareFilesForDragAsync(_prepItems);
                    }
                }
                else
                {
                    _prepItems = null;
                    _prepTask = null;
                }
            }
            catch { _prepItems = null; _prepTask = null; }
        }

        /// <summary>
        /// Starts the drag once the pointer has moved past the system threshold since the press.
        /// The internal-items format is always attached. Selections that include a directory, or
        /// that lack a view model, are dragged as Move only. For files, DoDragDrop also carries a
        /// file drop list of local paths and allows Copy, so targets outside the app can accept
        /// them.
        /// </summary>
        private async void FileList_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging) return;
            if (e.LeftButton != MouseButtonState.Pressed) return;

            if (!(sender is ListView list)) return;
            if (_preparingExternalDrop) return;

            Point p = e.GetPosition(null);
            if (Math.Abs(p.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(p.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            // Cleared before anything else, so later moves during the same press cannot start
            // another drag.
            _dragging = false;

            var originalSource = e.OriginalSource as DependencyObject;
            var listViewItem = FindAncestor<ListViewItem>(originalSource);
            if (listViewItem == null) return;

            var selected = GetSelectedFtpItems(list);
            if (selected.Count == 0) return;

            var hasDir = selected.Any(x => x.IsDirectory);
            var hasFile = selected.Any(x => !x.IsDirectory);

            var data = new DataObject();
            data.SetData(DragFormatInternalItems, selected);

            if (hasDir || !hasFile)
            {
                DragDrop.DoDragDrop(list, data, DragDropEffects.Move);
                return;
            }

            if (!(DataContext is MainViewModel vm))
            {
                DragDrop.DoDragDrop(list, data, DragDropEffects.Move);
                return;
            }

            var files = selected.Where(x => !x.IsDirectory).ToList();
            // The early preparation is reused only if it covers the same files. For example, if
            // {a, b} was prepared but {a, b, c} is now selected, the counts differ, so a new
            // preparation starts.
            if (_prepItems == null || _prepItems.Count != files.Count || _prepItems.Except(files).Any())
            {
                _prepItems = files;
                _prepTask = vm.PrepareFilesForDragAsync(_prepItems);
            }

            try
            {
                _preparingExternalDrop = true;
                var preparedNow = _prepTask ?? vm.PrepareFilesForDragAsync(files);

                // Waits at most 400 ms. If preparation has not finished by then, the drag goes
                // ahead as internal only, and a preparation that fails within the window is
                // treated the same way.
                var done = await Task.WhenAny(preparedNow, Task.Delay(400));
                IList<string>? localPaths = null;
                if (done == preparedNow)
                {
                    try { localPaths = await preparedNow; } catch { localPaths = null; }
                }

                var sc = new StringCollection();
                if (localPaths != null)
                {
                    foreach (var lp in localPaths)
                    {
                        // Only paths that exist on disk are offered, so an empty result also falls
                        // back to an internal-only drag.
                        if (!string.IsNullOrWhiteSpace(lp) && File.Exists(lp))
                            sc.Add(lp);
                    }
                }

                if (sc.Count == 0)
                {
                    DragDrop.DoDragDrop(list, data, DragDropEffects.Move);
                    return;
                }

                data.SetFileDropList(sc);
                DragDrop.DoDragDrop(list, data, DragDropEffects.Move | DragDropEffects.Copy);
            }
            finally
            {
                // Runs after DoDragDrop returns, which happens only once the drop completes or is
                // cancelled, so moves during the drag itself are still blocked.
                _preparingExternalDrop = false;
            }
        }
        
        /// <summary>
        /// Deletes files directly in the temp folder's FTPit directory whose creation time is more
        /// than 3 days ago. A file created 4 days ago goes, while one exactly 3.0 days old stays.
        /// Subfolders are not touched. Any error ends the pass silently, skipping the files that
        /// remain.
        /// </summary>
        private void CleanupTemp()
        {
            string tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "FTPit");
            try
            {
                if (System.IO.Directory.Exists(tempDir))
                {
                    foreach (string f in System.IO.Directory.GetFiles(tempDir))
                    {
                        if ((DateTime.Now - System.IO.File.GetCreationTime(f)).TotalDays > 3)
                            System.IO.File.Delete(f);
                    }
                }
            }
            catch { }
        }

        private void FileList_DragOver(object sender, DragEventArgs e)
        {
            if (!(sender is ListView list))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            // An internal drag over a folder row, including "..", shows Move. Elsewhere it shows
            // Copy only if the data also carries a file list, and None otherwise.
            if (e.Data.GetDataPresent(DragFormatInternalItems))
            {
                var target = GetItemUnderMouse(list, e);
                if (target != null && target.IsDirectory && target.Name != ".")
                    e.Effects = DragDropEffects.Move;
                else
                    e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
                e.Handled = true;
            }
            else if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var target = GetItemUnderMouse(list, e);
                if (target != null && target.IsDirectory && target.Name != "." && target.Name != "..")
                    e.Effects = DragDropEffects.Copy;
                else
                    e.Effects = DragDropEffects.Copy;
                e.Handled = true;
            }
            else
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }

        /// <summary>
        /// OfType drops anything that is not an FtpItem, and the "." and ".." rows are excluded, so
        /// they are never dragged or moved.
        /// </summary>
        private static List<FtpItem> GetSelectedFtpItems(ListView list)
        {
            return list.SelectedItems
                .OfType<FtpItem>()
                .Where(it => it != null && it.Name != "." && it.Name != "..")
                .ToList();
        }

        /// <summary>
        /// Internal data is checked first, so a drag from this list that also carries a file list
        /// is handled as a move when dropped back here, never as an upload. A move needs a folder
        /// target other than ".": ".." moves the items to the parent, and a drop on a file does
        /// nothing. External files go into the folder under the pointer, or into the current folder
        /// when there is none. Every path marks the event handled.
        /// </summary>
        private async void FileList_Drop(object sender, DragEventArgs e)
        {
            if (!(sender is ListView list))
            {
                e.Handled = true;
                return;
            }

            if (!(DataContext is MainViewModel vm))
            {
                e.Handled = true;
                return;
            }

            if (e.Data.GetDataPresent(DragFormatInternalItems))
            {
                if (e.Data.GetData(DragFormatInternalItems) is List<FtpItem> items && items.Count > 0)
                {
                    var target = GetItemUnderMouse(list, e);
                    if (target != null && target.IsDirectory && target.Name != ".")
                    {
                        if (target.Name == "..")
                            await vm.MoveItemsToParent(items);
                        else
                            await vm.MoveItemsIntoFolder(items, target);
                    }
                }

                e.Handled = true;
                return;
            }

            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                if (e.Data.GetData(DataFormats.FileDrop) is string[] localPaths && localPaths.Length > 0)
                {
                    var target = GetItemUnderMouse(list, e);
                    if (target != null && target.IsDirectory && target.Name != "." && target.Name != "..")
                        await vm.UploadFilesIntoFolder(localPaths, target);
                    else
                        await vm.UploadFiles(localPaths);
                }

                e.Handled = true;
                return;
            }

            e.Handled = true;
        }

        private void LoadFileLog()
        {
            ApplyLogFilter();
        }

        /// <summary>
        /// Reads a log line into an entry. The timestamp comes from the first bracket pair and must
        /// match "yyyy-MM-dd HH:mm:ss" exactly in the invariant culture. The direction is the
        /// trimmed text inside the next bracket pair, and the message is the trimmed remainder.
        /// Lines shorter than 22 characters, lines without the brackets, and any exception all give
        /// null.
        /// </summary>
        private static TransferLogEntry? ParseLogLine(string line)
        {
            try
            {
                // Format: [2026-05-21 10:09:40] [INFO]  message
                if (line.Length < 22) return null;
                int id1 = line.IndexOf('[');
                int id2 = line.IndexOf(']');
                if (id1 < 0 || id2 < 0) return null;
                string tsPart = line.Substring(id1 + 1, id2 - id1 - 1);
                if (!DateTime.TryParseExact(tsPart, "yyyy-MM-dd HH:mm:ss",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out DateTime ts))
                    return null;
                int dir1 = line.IndexOf('[', id2 + 1);
                int dir2 = line.IndexOf(']', dir1 + 1);
                if (dir1 < 0 || dir2 < 0) return null;
                string dir = line.Substring(dir1 + 1, dir2 - dir1 - 1).Trim();
                string msg = line.Substring(dir2 + 1).Trim();
                return new TransferLogEntry { Timestamp = ts, Direction = dir, Message = msg };
            }
            catch { return null; }
        }

        private void FileLogList_CopySelected_Click(object sender, RoutedEventArgs e)
        {
            // Copies every selected entry, one line each with the full date. With nothing selected
            // the joined text is empty and the clipboard is left as it is.
            var selected = FileLogList.SelectedItems.OfType<TransferLogEntry>();
            var text = string.Join(Environment.NewLine,
                selected.Select(x => $"[{x.Timestamp:yyyy-MM-dd HH:mm:ss}] [{x.Direction}] {x.Message}"));
            if (!string.IsNullOrEmpty(text)) Clipboard.SetText(text);
        }

        private void BtnFiltri_Click(object sender, RoutedEventArgs e)
        {
            FilterPopup.IsOpen = !FilterPopup.IsOpen;
        }

        private void FilterPopup_Closed(object sender, EventArgs e)
        {
        }

        private void FilterClose_Click(object sender, RoutedEventArgs e)
        {
            FilterPopup.IsOpen = false;
        }

        /// <summary>
        /// Does nothing until the date combo boxes have been filled, so change events raised while
        /// the controls load do not trigger a log read.
        /// </summary>
        private void Filter_Changed(object sender, EventArgs e)
        {
            if (!_datePickerInitialized) return;
            ApplyLogFilter();
        }

        private bool _datePickerInitialized = false;

        /// <summary>
        /// Runs its body only once. Every list starts with "--" at index 0, meaning no bound. The
        /// year count is currentYear − 2020 + 3, so the last entry is two years ahead. Days always
        /// run 1 to 31, so an impossible date such as month 02 with day 30 fails to parse later and
        /// gives no bound. The From and To boxes share the same list instances.
        /// </summary>
        private void InitDatePickers()
        {
            if (_datePickerInitialized) return;
            // Set before the boxes are filled, so any re-entry through ApplyLogFilter while they
            // are being filled returns at once.
            _datePickerInitialized = true;
            // year range: 2020..current+2, "--" sentinel per l'assenza del filtro
            var yearsFrom = Enumerable.Range(2020, DateTime.Now.Year - 2020 + 3).Select(y => y.ToString()).ToList();
            yearsFrom.Insert(0, "--");
            var monthsFrom = Enumerable.Range(1, 12).Select(m => m.ToString("D2")).ToList();
            monthsFrom.Insert(0, "--");
            var daysFrom = Enumerable.Range(1, 31).Select(d => d.ToString("D2")).ToList();
            daysFrom.Insert(0, "--");
            var hoursFrom = Enumerable.Range(0, 24).Select(h => h.ToString("D2")).ToList();
            hoursFrom.Insert(0, "--");
            var minsFrom = Enumerable.Range(0, 60).Select(m => m.ToString("D2")).ToList();
            minsFrom.Insert(0, "--");

            CbFromYear.ItemsSource = yearsFrom;
            CbFromYear.SelectedIndex = 0;
            CbFromMonth.ItemsSource = monthsFrom;
            CbFromMonth.SelectedIndex = 0;
            CbFromDay.ItemsSource = daysFrom;
            CbFromDay.SelectedIndex = 0;
            CbFromHour.ItemsSource = hoursFrom;
            CbFromHour.SelectedIndex = 0;
            CbFromMin.ItemsSource = minsFrom;
            CbFromMin.SelectedIndex = 0;

            CbToYear.ItemsSource = yearsFrom;
            CbToYear.SelectedIndex = 0;
            CbToMonth.ItemsSource = monthsFrom;
            CbToMonth.SelectedIndex = 0;
            CbToDay.ItemsSource = daysFrom;
            CbToDay.SelectedIndex = 0;
            CbToHour.ItemsSource = hoursFrom;
            CbToHour.SelectedIndex = 0;
            CbToMin.ItemsSource = minsFrom;
            CbToMin.SelectedIndex = 0;
        }

        private void FilterDateTime_Changed(object sender, SelectionChangedEventArgs e)
        {
            ApplyLogFilter();
        }

        /// <summary>
        /// Needs year, month and day all chosen; otherwise there is no lower bound. An hour or
        /// minute left at "--" becomes 00, so hour 14 with minute "--" starts at 14:00:00 of that
        /// day.
        /// </summary>
        private DateTime? ReadDateTimeFrom()
        {
            string? y = CbFromYear.SelectedItem as string;
            string? mo = CbFromMonth.SelectedItem as string;
            string? d = CbFromDay.SelectedItem as string;
            string h = CbFromHour.SelectedItem as string ?? "00";
            string mi = CbFromMin.SelectedItem as string ?? "00";

            if (y == "--" || mo == "--" || d == "--") return null;
            if (h == "--") h = "00";
            if (mi == "--") mi = "00";

            string str = $"{y}-{mo}-{d} {h}:{mi}";
            if (DateTime.TryParseExact(str, "yyyy-MM-dd HH:mm",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out DateTime dt))
            {
                return dt;
            }
            return null;
        }

        /// <summary>
        /// An hour or minute left at "--" becomes 23 or 59, and seconds are always 59, so the bound
        /// covers the whole chosen minute. For example, hour 10 with minute "--" ends at 10:59:59.
        /// </summary>
        private DateTime? ReadDateTimeTo()
        {
            string? y = CbToYear.SelectedItem as string;
            string? mo = CbToMonth.SelectedItem as string;
            string? d = CbToDay.SelectedItem as string;
            string h = CbToHour.SelectedItem as string ?? "23";
            string mi = CbToMin.SelectedItem as string ?? "59";

            if (y == "--" || mo == "--" || d == "--") return null;
            if (h == "--") h = "23";
            if (mi == "--") mi = "59";

            string str = $"{y}-{mo}-{d} {h}:{mi}:59";
            if (DateTime.TryParseExact(str, "yyyy-MM-dd HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out DateTime dt))
            {
                return dt;
            }
            return null;
        }

        private void FilterResetDate_Click(object sender, RoutedEventArgs e)
        {
            // Puts every date and time box back on "--", which removes both the lower and the
            // upper bound.
            CbFromYear.SelectedIndex = 0;
            CbFromMonth.SelectedIndex = 0;
            CbFromDay.SelectedIndex = 0;
            CbFromHour.SelectedIndex = 0;
            CbFromMin.SelectedIndex = 0;
            CbToYear.SelectedIndex = 0;
            CbToMonth.SelectedIndex = 0;
            CbToDay.SelectedIndex = 0;
            CbToHour.SelectedIndex = 0;
            CbToMin.SelectedIndex = 0;
        }

        private void FilterResetAll_Click(object sender, RoutedEventArgs e)
        {
            FilterResetDate_Click(sender, e);
            FilterText.Text = string.Empty;
            // Turns all eight type filters back on, so every known direction shows again.
            foreach (var cb in new[] { FilterInfo, FilterUp, FilterDown, FilterMove, FilterDel, FilterErr, FilterDebug, FilterWarn })
                cb.IsChecked = true;
        }

        /// <summary>
        /// Rereads the whole log file on every call and keeps only the newest 2000 lines, listed
        /// newest first; blank and unparseable lines are skipped. A missing file leaves the current
        /// list untouched. Any read or filter failure replaces the list with a single ERROR entry
        /// that carries the exception message.
        /// </summary>
        private void ApplyLogFilter()
        {
            // May be called before InitializeComponent has assigned the named controls.
            if (FileLogList == null) return;
            InitDatePickers();

            string path = LogManager.LogFilePath;
            if (!File.Exists(path)) return;

            try
            {
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                var entries = new List<TransferLogEntry>();
                // newest entries first, last 2000 lines at most
                for (int i = lines.Length - 1; i >= Math.Max(0, lines.Length - 2000); i--)
                {
                    string ln = lines[i];
                    if (string.IsNullOrWhiteSpace(ln)) continue;
                    var entry = ParseLogLine(ln);
                    if (entry != null) entries.Add(entry);
                }

                // Active type filters
                var activeTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Entries are shown only if their direction is in this set, so a direction with no
                // matching checkbox never appears.
                if (FilterInfo.IsChecked == true) activeTypes.Add("INFO");
                if (FilterUp.IsChecked == true) activeTypes.Add("UP");
                if (FilterDown.IsChecked == true) activeTypes.Add("DOWN");
                if (FilterMove.IsChecked == true) activeTypes.Add("MOVE");
                if (FilterDel.IsChecked == true) activeTypes.Add("DEL");
                // The error checkbox covers both the "ERR" and "ERROR" spellings.
                if (FilterErr.IsChecked == true) { activeTypes.Add("ERR"); activeTypes.Add("ERROR"); }
                if (FilterDebug.IsChecked == true) activeTypes.Add("DEBUG");
                if (FilterWarn.IsChecked == true) activeTypes.Add("WARN");

                DateTime? dtFrom = ReadDateTimeFrom();
                DateTime? dtTo = ReadDateTimeTo();

                string? txt = FilterText.Text?.Trim();

                var filtered = entries.Where(en =>
                {
                    if (!activeTypes.Contains(en.Direction)) return false;
                    // Both bounds are inclusive: an entry stamped exactly at the From or To time
                    // is kept.
                    if (dtFrom.HasValue && en.Timestamp < dtFrom.Value) return false;
                    if (dtTo.HasValue && en.Timestamp > dtTo.Value) return false;
                    // The text search looks only at the message and ignores case; the direction
                    // and the timestamp are not searched.
                    if (!string.IsNullOrEmpty(txt) && en.Message.IndexOf(txt, StringComparison.OrdinalIgnoreCase) < 0) return false;
                    return true;
                }).ToList();

                FileLogList.ItemsSource = filtered;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("FTPit: Error to read LOG");
                // il log non si legge: l'errore prende il posto della lista
                FileLogList.ItemsSource = new[] { new TransferLogEntry { Timestamp = DateTime.Now, Direction = "ERROR", Message = $"Impossibile leggere il log: {ex.Message}" } };
            }
        }
    }
}
