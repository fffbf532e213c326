/*
 * Hosts the main FTP browser window and hands data work to a MainViewModel that it creates and
 * sets as DataContext when the window is built. The window handlers turn mouse, keyboard and menu
 * input into view-model calls: caption buttons, the settings overlay and its pages, context menus,
 * double-click navigation, column sorting and editing of saved profiles. Drag and drop uses fields
 * shared between handlers. A left press on a row arms the drag and may start preparing local
 * copies of the selected files. The next mouse move past the system threshold starts the drag,
 * either as an internal move or also as a file list for outside targets. Drop and DragOver read
 * the same custom data format to tell internal moves from external uploads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using FTPit.Helpers;
using static FTPit.Helpers.TreeHelpers;
using FTPit.Models;
using FTPit.Services;
using FTPit.ViewModels;
using System.Collections.Specialized;
using System.ComponentModel;

// Classe principale della finestra moderna di FTPit: gestisce l'interfaccia,
// i comandi e le interazioni con l'utente, delegando la logica dati al MainViewModel.
namespace FTPit
{
    public partial class ModernMainWindow : Window
    {
        /// <summary>
        /// Pointer position, relative to the window, where the left button went down on a row;
        /// FileList_MouseMove measures the drag distance from it.
        /// </summary>
        private Point _dragStart;
        /// <summary>
        /// True only from a left press on a row until the first move past the drag threshold; it is
        /// cleared then, so one press starts at most one drag.
        /// </summary>
        private bool _dragging;
        /// <summary>
        /// Set while FileList_MouseMove awaits file preparation, so mouse-move events that arrive
        /// during the await cannot start a second drag.
        /// </summary>
        private bool _preparingExternalDrop;
        private GridViewColumnHeader? _lastHeaderClicked;
        /// <summary>
        /// Sort direction that the next click on the same column header flips. It starts from the
        /// saved default, but a click on a different header resets it to ascending.
        /// </summary>
        private ListSortDirection _lastDirection;
        /// <summary>
        /// Task producing local file paths for _prepItems. It is started on mouse press and reused
        /// by the drag if the same files are still selected.
        /// </summary>
        private Task<IList<string>>? _prepTask;
        /// <summary>
        /// Files whose local copies _prepTask is preparing; null when the selection holds folders
        /// or preparation could not start.
        /// </summary>
        private List<FtpItem>? _prepItems;
        // Formato dati per il drag interno verso le cartelle remote
        private const string DragFormatInternalItems = "FTPit.InternalItems";
        public ModernMainWindow()
        {
            InitializeComponent();
            // Runs before the view model exists and only touches the temp folder, so it does not
            // depend on anything set below.
            CleanupTemp();
            // Every handler reads the view model back from DataContext, directly or through the VM
            // property, and returns early or does nothing when it is not a MainViewModel.
            var vm = new MainViewModel();
            DataContext = vm;

            // Se la stringa di configurazione contiene qualcosa di diverso da "Descending",
            // verrà usato l'ordinamento crescente ("Ascending") come default.
            _lastDirection = string.Equals(vm.DefaultSortDirection, "Descending", StringComparison.Ordinal)
                             ? ListSortDirection.Descending
                             : ListSortDirection.Ascending;

            // Sincronizza titolo finestra con informazioni assembly
            Title = AppInfo.FullTitle;

            // Applica stato iniziale a schermo intero se configurato
            if (vm.StartFullscreen)
            {
                WindowState = WindowState.Maximized;
            }

            // Sincronizzazione pannello log con l'impostazione ShowLogPanel
            vm.PropertyChanged += (_, e) =>
            {
                // Only ShowLogPanel changes resize the log row. The initial height is applied by
                // the call right after, since this handler fires only on later changes.
                if (e.PropertyName == nameof(MainViewModel.ShowLogPanel))
                    UpdateLogRowHeight();
            };
            UpdateLogRowHeight();

            // Lazy load log file quando la tab diventa visibile
            FileLogList.IsVisibleChanged += (_, e) =>
            {
                // Visibility changes to true each time the log tab is shown, so the log file is
                // read again on every show, not only the first.
                if ((bool)e.NewValue)
                    LoadFileLog();
            };
            FileLogList.IsVisibleChanged += (_, e) =>
            {
                // Fills the date/time dropdowns before loading, so the filter reads a "--" (no
                // bound) selection instead of empty boxes.
                if ((bool)e.NewValue)
                {
                    InitDatePickers();
                    LoadFileLog();
                }
            };
        }
        private void Caption_Min_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void Caption_Max_Click(object sender, RoutedEventArgs e)
        {
            // Toggles between maximized and normal; a minimized window goes to maximized, because
            // it is not currently maximized.
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void Caption_Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OpenSettings_Click(object sender, RoutedEventArgs e)
        {
            SettingsOverlay.Visibility = Visibility.Visible;
        }

        private void CloseSettings_Click(object sender, RoutedEventArgs e)
        {
            // Also closes the log filter popup, so it is not left open once the settings are
            // hidden.
            if (FilterPopup != null) FilterPopup.IsOpen = false;
            SettingsOverlay.Visibility = Visibility.Collapsed;
        }

        private void SettingsNav_Checked(object sender, RoutedEventArgs e)
        {
            // The Checked event can run while InitializeComponent is still creating the page
            // controls; until all four exist the switch is skipped.
            if (PageProfiles == null || PageSettings == null || PageLog == null || PageInfo == null)
                return;

            // The sender's Tag picks the one page to show. A null or unknown tag collapses all
            // four pages.
            var tag = (sender as FrameworkElement)?.Tag as string;
            PageProfiles.Visibility = tag == "Profiles" ? Visibility.Visible : Visibility.Collapsed;
            PageSettings.Visibility = tag == "Settings" ? Visibility.Visible : Visibility.Collapsed;
            PageLog.Visibility = tag == "Log" ? Visibility.Visible : Visibility.Collapsed;
            PageInfo.Visibility = tag == "Info" ? Visibility.Visible : Visibility.Collapsed;

            // Leaving the Log page closes its filter popup.
            if (tag != "Log" && FilterPopup != null)
                FilterPopup.IsOpen = false;
        }

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only Escape is handled; every other key passes through untouched.
            if (e.Key != System.Windows.Input.Key.Escape) return;

            // Prima reagisci alla chiusura del popup filtro
            if (FilterPopup != null && FilterPopup.IsOpen)
            {
                FilterPopup.IsOpen = false;
                e.Handled = true;
                return;
            }

            // Poi chiudi l'overlay delle impostazioni
            if (SettingsOverlay.Visibility == Visibility.Visible)
            {
                SettingsOverlay.Visibility = Visibility.Collapsed;
                // Escape closes one level per press, popup first and then the overlay. With
                // neither open, the key is left unhandled for other controls.
                e.Handled = true;
            }
        }

        private void ConnectMenuBtn_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm || vm.Profiles == null) return;
            // Asks WPF to re-query routed command states. The menu items below do not wait for
            // that: each reads CanExecute once, when it is built.
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();

            // The menu is rebuilt on every click, so it lists the profiles as they are now,
            // including ones just added or removed in settings.
            var ctx = new ContextMenu();
            foreach (var prof in vm.Profiles)
            {
                var item = new MenuItem
                {
                    Header = BuildProfileHeader(prof),
                    StaysOpenOnClick = false
                };
                // Each item's click executes the connect command with the profile captured for
                // that iteration.
                item.Click += (_, __) => vm.ConnectToProfileCmd?.Execute(prof);
                // Enabled state is a snapshot taken when the menu opens; a missing command leaves
                // the item disabled.
                item.IsEnabled = vm.ConnectToProfileCmd?.CanExecute(prof) ?? false;
                ctx.Items.Add(item);
            }

            ctx.PlacementTarget = sender as UIElement;
            ctx.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            ctx.IsOpen = true;
        }

        /// <summary>
        /// Double-click acts on the selected item, which must be a directory. Files are ignored
        /// here.
        /// </summary>
        private async void FileList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (DataContext is not MainViewModel vm) return;
            if (FileList.SelectedItem is not FtpItem item) return;
            if (!item.IsDirectory) return;

            // The ".." entry goes up through the view model and is handled before the IsNavigating
            // check below.
            if (item.Name == "..")
            {
                await vm.GoUpAsync();
                return;
            }
            // Any other folder is ignored while a navigation is already running, so two loads do
            // not overlap.
            if (vm.IsNavigating) return;
            // Se l'elemento ha un percorso completo esplicito, usalo direttamente.
            if (!string.IsNullOrWhiteSpace(item.FullPath))
            {
                vm.CurrentPath = item.FullPath;
            }
            else
            {
                // Altrimenti costruisci il percorso unendo il percorso corrente al nome della directory.
                vm.CurrentPath = MainViewModel.NormalizeFtpPath(vm.CurrentPath.TrimEnd('/') + "/" + item.Name);
            }
            // CurrentPath is set before LoadAsync, which loads the listing for the path just set.
            await vm.LoadAsync(askOnError: false);
        }

        /// <summary>
        /// Handler per il menu contestuale della riga del log: copia il messaggio
        /// dell&apos;entry selezionata nella clipboard.
        /// </summary>
        private void LogCopyMessage_Click(object sender, RoutedEventArgs e)
        {
            if (LogList.SelectedItem is TransferLogEntry entry)
            {
                // Only the time of day is copied; the file-log copy handler includes the full date
                // instead.
                var line = $"[{entry.Timestamp:HH:mm:ss}] [{entry.Direction}] {entry.Message}";
                System.Windows.Clipboard.SetText(line);
            }
        }
        private void Cmd_OpenShare_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            var item = e.Parameter as FtpItem;
            // Open-share, copy-link and download share this rule: connected, a non-null FtpItem
            // parameter, and not a directory.
            e.CanExecute = VM != null && VM.Connected && item != null && !item.IsDirectory;
        }

        private void Cmd_OpenShare_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            // The cast depends on the matching CanExecute having already confirmed the parameter
            // is an FtpItem.
            var item = (FtpItem)e.Parameter!;
            VM.OpenShareLinkAction(item);
        }

        /// <summary>
        /// Builds the menu header as a small visual tree: the profile name, plus an "AUTO" badge
        /// for automatic profiles.
        /// </summary>
        private object BuildProfileHeader(FtpProfile prof)
        {
            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 2, 0)
            };

            header.Children.Add(new TextBlock
            {
                Text = prof.Name,
                VerticalAlignment = VerticalAlignment.Center
            });

            if (prof.IsAuto)
            {
                // Uses the theme's AccentBrush when it can be found, otherwise SteelBlue.
                var autoBrush = TryFindResource("AccentBrush") as Brush ?? Brushes.SteelBlue;
                var autoBadge = new Border
                {
                    Margin = new Thickness(6, 0, 0, 0),
                    Padding = new Thickness(4, 0, 4, 0),
                    CornerRadius = new CornerRadius(2),
                    Background = autoBrush,
                    Child = new TextBlock
                    {
                        Text = "AUTO",
                        FontSize = 10.0,
                        Foreground = Brushes.White
                    }
                };
                header.Children.Add(autoBadge);
            }

            return header;
        }

        // Seleziona e mette a fuoco la riga cliccata (tasto sinistro)
        private void ListViewItem_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Sender is the row itself when the handler is attached to the item. Otherwise the
            // code walks up the visual tree from the clicked element to find the row.
            var item = sender as System.Windows.Controls.ListViewItem
                       ?? FindAncestor<System.Windows.Controls.ListViewItem>(e.OriginalSource as DependencyObject);
            if (item != null)
            {
                // Selecting and focusing on press means a following drag or command acts on the
                // row under the pointer.
                item.IsSelected = true;
                item.Focus();
            }
        }

        // Seleziona e mette a fuoco la riga cliccata (tasto destro) prima del menu contestuale
        private void ListViewItem_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Same lookup as the left-button handler. The row is selected before its context menu
            // opens, so the menu's commands receive that row.
            var item = sender as System.Windows.Controls.ListViewItem
                       ?? FindAncestor<System.Windows.Controls.ListViewItem>(e.OriginalSource as DependencyObject);
            if (item != null)
            {
                item.IsSelected = true;
                item.Focus();
            }
        }

        // Menu contestuale sull'area vuota della lista file
        private void FileList_PreviewMouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Right-clicks on a row are left to the row's own menu; this menu is only for the
            // empty area of the list.
            if (FindAncestor<System.Windows.Controls.ListViewItem>(e.OriginalSource as DependencyObject) != null) return;
            // When disconnected, no menu opens and the event is left unhandled.
            if (DataContext is not MainViewModel vm || !vm.Connected) return;

            var ctx = new ContextMenu { DataContext = vm };

            var uploadItem = new MenuItem { Header = "Carica file" };
            uploadItem.Click += (_, __) => vm.UploadCmd?.Execute(null);
            // Each item's enabled state is read from its command once, when the menu is built; a
            // missing command leaves it disabled.
            uploadItem.IsEnabled = vm.UploadCmd?.CanExecute(null) ?? false;

            var createFolderItem = new MenuItem { Header = "Crea cartella" };
            createFolderItem.Click += (_, __) => vm.CreateFolderCmd?.Execute(null);
            createFolderItem.IsEnabled = vm.CreateFolderCmd?.CanExecute(null) ?? false;

            var uploadFolderItem = new MenuItem { Header = "Carica cartella" };
            uploadFolderItem.Click += (_, __) => vm.UploadFolderCmd?.Execute(null);
            uploadFolderItem.IsEnabled = vm.UploadFolderCmd?.CanExecute(null) ?? false;

            ctx.Items.Add(uploadItem);
            ctx.Items.Add(createFolderItem);
            ctx.Items.Add(uploadFolderItem);
            ctx.PlacementTarget = FileList;
            ctx.IsOpen = true;
            // Marked handled so the event goes no further after this menu has opened.
            e.Handled = true;
        }

        private void ChooseDownloadFolder_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm) return;

            // The WinForms folder dialog is disposed when the method exits, through the using
            // declaration.
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Seleziona cartella predefinita per i download",
                ShowNewFolderButton = true
            };
            // Starts in the current default folder only if that folder still exists on disk.
            if (!string.IsNullOrWhiteSpace(vm.DefaultDownloadFolder) && Directory.Exists(vm.DefaultDownloadFolder))
            {
                dialog.SelectedPath = vm.DefaultDownloadFolder;
            }
            // A cancelled dialog or an empty choice leaves the setting unchanged.
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
            {
                vm.DefaultDownloadFolder = dialog.SelectedPath;
            }
        }

        // Avvio potenziale drag: prepara in anticipo i file locali per il drop esterno
        private void FileList_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A press outside any row disarms dragging, so a later move over a row does not start
            // a drag.
            if (FindAncestor<System.Windows.Controls.ListViewItem>(e.OriginalSource as DependencyObject) == null)
            {
                _dragging = false;
                return;
            }

            _dragStart = e.GetPosition(null);
            _dragging = true;

            try
            {
                if (sender is not ListView list) return;
                var selected = GetSelectedFtpItems(list);
                if (selected.Count == 0) return;

                bool hasDirs = selected.Any(x => x.IsDirectory);
                // Early preparation runs only when the selection holds files and no folders; any
                // folder clears the pending state, since folders are never offered to outside
                // targets.
                if (selected.Any(x => !x.IsDirectory) && !hasDirs)
                {
                    _prepItems = selected.Where(x => !x.IsDirectory).ToList();
                    if (DataContext is MainViewModel vm)
                    {
                        // The task is started without waiting. It runs while the user moves the
                        // mouse, and FileList_MouseMove awaits it later.
                        _prepTask = vm.PrepareFilesForDragAsync(_prepItems);
                    }
                }
                else
                {
                    _prepItems = null;
                    _prepTask = null;
                }
            }
            catch
            {
                // Any failure resets the pending state, so FileList_MouseMove decides again from
                // scratch.
                _prepItems = null;
                _prepTask = null;
            }
        }

        // Avvia il drag: interno (spostamento) oppure anche verso l'esterno con i file locali preparati
        private async void FileList_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!_dragging) return;
            if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
            if (sender is not ListView list) return;
            if (_preparingExternalDrop) return;

            var pos = e.GetPosition(null);
            // The move must exceed the system threshold on at least one axis. If both thresholds
            // were 4 px, a move of 3 px right and 2 px down would still count as a click.
            if (Math.Abs(pos.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(pos.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            // Cleared before any await, so this press cannot start another drag.
            _dragging = false;
            // The pointer must still be over a row when the drag begins.
            if (FindAncestor<System.Windows.Controls.ListViewItem>(e.OriginalSource as DependencyObject) == null) return;

            // The selection is read again here because it may differ from the one seen at press
            // time.
            var selected = GetSelectedFtpItems(list);
            if (selected.Count == 0) return;

            bool hasDirs = selected.Any(x => x.IsDirectory);
            bool hasFiles = selected.Any(x => !x.IsDirectory);

            var data = new DataObject();
            // The internal payload is always attached, so dropping back on the list is treated as
            // a move whatever else is added.
            data.SetData(DragFormatInternalItems, selected);

            // Cartelle presenti: solo spostamento interno
            if (hasDirs || !hasFiles)
            {
                DragDrop.DoDragDrop(list, data, DragDropEffects.Move);
                return;
            }

            if (DataContext is not MainViewModel vm)
            {
                // Without a view model there is nothing to prepare local files, so only the
                // internal move is offered.
                DragDrop.DoDragDrop(list, data, DragDropEffects.Move);
                return;
            }

            var files = selected.Where(x => !x.IsDirectory).ToList();
            // Reuses the press-time task only if it covers exactly these files: same count and no
            // prepared item outside the current set, by FtpItem's own equality.
            bool alreadyPrepared = _prepItems != null && _prepItems.Count == files.Count && !_prepItems.Except(files).Any();
            if (!alreadyPrepared)
            {
                _prepItems = files;
                _prepTask = vm.PrepareFilesForDragAsync(_prepItems);
            }

            try
            {
                _preparingExternalDrop = true;
                // Falls back to a new preparation if no task is stored.
                var activeTask = _prepTask ?? vm.PrepareFilesForDragAsync(files);

                // Attende al massimo 400 ms la preparazione dei file locali
                var finished = await Task.WhenAny(activeTask, Task.Delay(400));
                IList<string>? localPaths = null;
                if (finished == activeTask)
                {
                    try
                    {
                        // A failed preparation is treated like a timeout: no local paths, so the
                        // drag is internal-only.
                        localPaths = await activeTask;
                    }
                    catch
                    {
                        localPaths = null;
                    }
                }

                var dropList = new StringCollection();
                if (localPaths != null)
                {
                    foreach (var path in localPaths)
                    {
                        // Blank paths and files missing on disk are skipped. If none are left, the
                        // drag falls back to an internal move.
                        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                            dropList.Add(path);
                    }
                }

                if (dropList.Count == 0)
                {
                    DragDrop.DoDragDrop(list, data, DragDropEffects.Move);
                    return;
                }

                data.SetFileDropList(dropList);
                // Outside targets can copy the local files, and the list itself can still accept a
                // move. DoDragDrop returns only when the drag ends, so the finally block clears
                // the flag afterwards.
                DragDrop.DoDragDrop(list, data, DragDropEffects.Copy | DragDropEffects.Move);
            }
            finally
            {
                _preparingExternalDrop = false;
            }
        }

        /// <summary>Abilita copia link dal menu contestuale.</summary>
        private void Cmd_CopyLink_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            var item = e.Parameter as FtpItem;
            e.CanExecute = VM != null && VM.Connected && item != null && !item.IsDirectory;
        }

        private void Cmd_CopyLink_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            var item = (FtpItem)e.Parameter!;
            VM.CopyLinkAction(item);
        }

        private void Cmd_Download_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            var item = e.Parameter as FtpItem;
            e.CanExecute = VM != null && VM.Connected && item != null && !item.IsDirectory;
        }

        private async void Cmd_Download_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            var item = (FtpItem)e.Parameter!;
            await VM.Download(item);
        }

        private void Cmd_Rename_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            var item = e.Parameter as FtpItem;
            // Rename and delete, unlike download, also accept directories.
            e.CanExecute = VM != null && VM.Connected && item != null;
        }

        private async void Cmd_Rename_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            var item = (FtpItem)e.Parameter!;
            await VM.Rename(item);
        }

        private void Cmd_Delete_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            var item = e.Parameter as FtpItem;
            e.CanExecute = VM != null && VM.Connected && item != null;
        }

        private async void Cmd_Delete_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            var item = (FtpItem)e.Parameter!;
            await VM.Delete(item);
        }

        private void Cmd_OpenEditor_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            var item = e.Parameter as FtpItem;
            // The editor command needs a text-editable file and stays disabled while an editor is
            // already being opened.
            e.CanExecute = VM != null && VM.Connected && item != null && item.IsTextEditable && !VM.IsOpeningEditor;
        }

        private async void Cmd_OpenEditor_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            var item = (FtpItem)e.Parameter!;
            await VM.OpenInEditor(item);
        }

        private void Find_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            // Focuses the search box and selects its text, so typing replaces the previous query.
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        }

        private void Profiles_Add_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm) return;
            var p = new FtpProfile { Name = "Nuovo profilo" };
            // The new profile is added and selected, but nothing here saves it; it is written only
            // when Profiles_Save_Click calls SaveProfiles.
            vm.Profiles.Add(p);
            vm.SelectedProfile = p;
        }

        private void Profiles_Delete_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm || vm.SelectedProfile == null) return;
            var removed = vm.SelectedProfile;
            vm.Profiles.Remove(removed);

            // If the deleted profile was the auto-connect one, the first remaining profile takes
            // that role. With no profiles left, the id becomes null.
            if (vm.AutoConnectProfileId == removed.Id)
            {
                vm.AutoConnectProfileId = vm.Profiles.FirstOrDefault()?.Id;
            }

            // Selection moves to the first remaining profile, or to none when the list is empty.
            vm.SelectedProfile = vm.Profiles.FirstOrDefault();
        }

        private void ProfilesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is not MainViewModel vm || vm.SelectedProfile == null)
            {
                // With no selection, the password box is cleared so it does not show the previous
                // profile's password.
                PwdBox.Password = string.Empty;
                return;
            }

            var p = vm.SelectedProfile;

            // Fills the editable plain fields from their stored protected forms each time a
            // profile is selected. Empty stored values give defaults: host "", user "", path "/".
            p.FtpHost = string.IsNullOrEmpty(p.EncryptedHost) ? "" : CryptoService.Unprotect(p.EncryptedHost);
            // Port example: stored "2121" gives 2121; stored text that is not a number, or nothing
            // stored, gives 21.
            p.FtpPort = string.IsNullOrEmpty(p.EncryptedPort) ? 21 : (int.TryParse(CryptoService.Unprotect(p.EncryptedPort), out var port) ? port : 21);
            p.FtpUsername = string.IsNullOrEmpty(p.EncryptedUsername) ? "" : CryptoService.Unprotect(p.EncryptedUsername);
            p.DefaultRemotePath = string.IsNullOrEmpty(p.EncryptedDefaultRemotePath) ? "/" : CryptoService.Unprotect(p.EncryptedDefaultRemotePath);

            // Mostra la password decifrata nel controllo UI.
            PwdBox.Password = string.IsNullOrEmpty(p.EncryptedPassword) ? "" : CryptoService.Unprotect(p.EncryptedPassword);
        }

        private void Profiles_Save_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm) return;

            if (vm.SelectedProfile != null)
            {
                var p = vm.SelectedProfile;
                // The password is updated only if the PasswordBox named PwdBox can be found in the
                // window.
                if (FindName("PwdBox") is PasswordBox pb)
                {
                    p.EncryptedPassword = CryptoService.Protect(pb.Password);
                }
                p.EncryptedHost = CryptoService.Protect(p.FtpHost ?? "");
                // A port of 0 is saved as "21", matching the default used when loading.
                p.EncryptedPort = CryptoService.Protect(p.FtpPort == 0 ? "21" : p.FtpPort.ToString());
                p.EncryptedUsername = CryptoService.Protect(p.FtpUsername ?? "");
                p.EncryptedDefaultRemotePath = CryptoService.Protect(p.DefaultRemotePath ?? "/");
            }

            // Profiles are saved even when none is selected, so additions and deletions are kept.
            vm.SaveProfiles();
        }
        private void ApplySort(string sortBy, ListSortDirection direction)
        {
            if (DataContext is MainViewModel vm)
            {
                // Sorting works only when ItemsView is a ListCollectionView; for any other view
                // type the click has no effect.
                var view = vm.ItemsView as ListCollectionView;
                if (view != null)
                {
                    // Setting CustomSort replaces the comparer, and the view sorts its items again
                    // with it.
                    view.CustomSort = new FtpItemComparer(sortBy, direction);
                }
            }
        }
        private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is GridViewColumnHeader header)
            {
                // The header's Tag names the sort field; a header without a string Tag sorts by
                // "Name".
                string field = header.Tag as string ?? "Name";
                // Example: first click on Name gives ascending, a second click on Name gives
                // descending, and a click on another header goes back to ascending.
                if (_lastHeaderClicked == header)
                {
                    _lastDirection =
                        _lastDirection == ListSortDirection.Ascending
                        ? ListSortDirection.Descending
                        : ListSortDirection.Ascending;
                }
                else _lastDirection = ListSortDirection.Ascending;
                _lastHeaderClicked = header;
                ApplySort(field, _lastDirection);
            }
        }
        private FtpItem? GetItemUnderMouse(ListView list, DragEventArgs e)
        {
            var pt = e.GetPosition(list);
            // Hit-tests the list at the drag position; empty space with no visual hit gives null.
            var hit = VisualTreeHelper.HitTest(list, pt);
            if (hit?.VisualHit == null)
            {
                return null;
            }
            var container = FindAncestor<System.Windows.Controls.ListViewItem>(hit.VisualHit);
            // The item is the data bound to the row that contains the hit element, or null outside
            // any row.
            return container?.DataContext as FtpItem;
        }
        private static List<FtpItem> GetSelectedFtpItems(ListView list)
        {
            // The "." and ".." entries are dropped from the selection, so they can never be
            // dragged or moved.
            return list.SelectedItems
                .OfType<FtpItem>()
                .Where(it => it != null && it.Name != "." && it.Name != "..")
                .ToList();
        }

        // Drop sulla lista: elementi interni (spostamento) o file esterni (upload)
        private async void FileList_Drop(object sender, DragEventArgs e)
        {
            // Every path through this handler marks the event handled, including drops it ignores.
            if (sender is not ListView list) { e.Handled = true; return; }
            if (DataContext is not MainViewModel vm) { e.Handled = true; return; }

            // Drop interno: spostamento tra FTP
            if (e.Data.GetDataPresent(DragFormatInternalItems))
            {
                // Internal data is checked first because internal drags can also carry a file
                // list; a drag that starts and ends in this list is always a move, never an
                // upload.
                var dragged = e.Data.GetData(DragFormatInternalItems) as List<FtpItem>;
                var target = GetItemUnderMouse(list, e);
                // The drop target must be a real folder row. "." is refused, ".." moves the items
                // to the parent, and any other folder receives them.
                if (dragged != null && dragged.Count > 0 && target is FtpItem dir &&
                    dir.IsDirectory && dir.Name != ".")
                {
                    if (dir.Name == "..")
                    {
                        await vm.MoveItemsToParent(dragged);
                    }
                    else
                    {
                        await vm.MoveItemsIntoFolder(dragged, dir);
                    }
                }
                // Drops on a file row or on empty space do nothing, but are still handled.
                e.Handled = true;
                return;
            }

            // Drop di file esterni: upload nella cartella sotto il mouse o nel percorso corrente
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var arr = e.Data.GetData(DataFormats.FileDrop) as string[];
                var target = GetItemUnderMouse(list, e);
                if (arr != null && arr.Length > 0)
                {
                    // A folder row other than "." and ".." uploads into that folder; anything else
                    // uploads to the current path.
                    if (target is FtpItem dir && dir.IsDirectory && dir.Name != "." && dir.Name != "..")
                    {
                        await vm.UploadFilesIntoFolder(arr, dir);
                    }
                    else
                    {
                        await vm.UploadFiles(arr);
                    }
                }
                e.Handled = true;
                return;
            }

            e.Handled = true;
        }
        // Elimina file temporanei più vecchi di 3 giorni
        private void CleanupTemp()
        {
            // Only files directly in the FTPit folder under the user's temp path are removed;
            // subfolders are not visited.
            var tempDir = Path.Combine(Path.GetTempPath(), "FTPit");
            try
            {
                if (Directory.Exists(tempDir))
                {
                    foreach (var f in Directory.GetFiles(tempDir))
                    {
                        var age = DateTime.Now - File.GetCreationTime(f);
                        // Example: a file created 3.5 days ago is deleted, one created 2 days ago
                        // stays. Age is measured from creation time in local time.
                        if (age.TotalDays > 3)
                            File.Delete(f);
                    }
                }
            }
            catch { }
        }

        // DragOver per ListView (interno, esterno, con supporto drop su cartella)
        private void FileList_DragOver(object sender, DragEventArgs e)
        {
            var list = sender as ListView;
            if (list == null) { e.Effects = DragDropEffects.None; e.Handled = true; return; }
            // Internal data is tested first, mirroring FileList_Drop, so an internal drag over a
            // folder (".." included) shows Move.
            if (e.Data.GetDataPresent(DragFormatInternalItems))
            {
                var over = GetItemUnderMouse(list, e);
                if (over != null && over.IsDirectory && over.Name != ".")
                {
                    e.Effects = DragDropEffects.Move; // movimento in cartella o "risali"
                }
                else
                {
                    // Over anything other than a folder, an internal drag shows Copy only if it
                    // carries local files, otherwise None.
                    e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
                }
                e.Handled = true;
                return;
            }
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var over = GetItemUnderMouse(list, e);
                // External file drops show the Copy effect over folder rows and elsewhere alike.
                e.Effects = (over != null && over.IsDirectory && over.Name != "." && over.Name != "..") ? DragDropEffects.Copy : DragDropEffects.Copy;
                e.Handled = true;
                return;
            }
            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Null when DataContext is not a MainViewModel; the CanExecute handlers check it before
        /// use.
        /// </summary>
        private MainViewModel? VM => DataContext as MainViewModel;
        private void FilterPopup_Closed(object sender, EventArgs e)
        {
        }

        // Sincronizza altezza riga log con l'impostazione ShowLogPanel
        private void UpdateLogRowHeight()
        {
            // Visible log panel takes a 2* share of the grid height; hidden, the row collapses to
            // zero.
            LogRow.Height = VM?.ShowLogPanel == true ? new GridLength(2, GridUnitType.Star) : new GridLength(0);
        }
    }
}
