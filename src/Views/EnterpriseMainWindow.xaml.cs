/*
 * Main window of an FTP client. It sets a MainViewModel as DataContext and switches pages through
 * nav toggles. It builds context menus on each click, sends file-list commands to the view model,
 * and handles drag and drop both ways. A left press on a row starts preparing local copies of the
 * selected files. Once the pointer passes the system drag threshold, a drag begins that always
 * carries the items in a private format and adds a file drop list if those copies are ready within
 * 400 ms. Profiles are decrypted into editable fields on selection and re-encrypted on save, and
 * the log page re-reads and filters the log file on each change.
 */
using FTPit.Helpers;
using static FTPit.Helpers.TreeHelpers;
using FTPit.Models;
using FTPit.Services;
using FTPit.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using DragDropEffects = System.Windows.DragDropEffects;
using DataObject = System.Windows.DataObject;
using DataFormats = System.Windows.DataFormats;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using WpfMessageBox = System.Windows.MessageBox;
using WpfButton = System.Windows.MessageBoxButton;
using WpfIcon = System.Windows.MessageBoxImage;
using WpfResult = System.Windows.MessageBoxResult;


namespace FTPit
{
    public partial class EnterpriseMainWindow : Window
    {
        /// <summary>
        /// Pointer position relative to the window (GetPosition(null)) where a left press on a row
        /// began; FileList_MouseMove measures movement against it in the same frame of reference.
        /// </summary>
        private Point _dragStart;
        /// <summary>
        /// True only from a left press on a row until the first move past the drag threshold. It is
        /// cleared when a press lands outside any row or when a drag starts, so one press can start
        /// at most one DoDragDrop.
        /// </summary>
        private bool _dragging;
        /// <summary>
        /// Raised while FileList_MouseMove awaits the preparation task. Further MouseMove events
        /// that arrive during that await return at once instead of starting a second drag. Cleared
        /// in a finally block.
        /// </summary>
        private bool _preparingExternalDrop;

        /// <summary>
        /// Header of the last sort click; clicking the same header again flips the direction
        /// instead of resetting it.
        /// </summary>
        private GridViewColumnHeader? _lastHeaderClicked;
        /// <summary>
        /// Current sort direction. It is seeded from the view model's default, but a first header
        /// click always switches to Ascending.
        /// </summary>
        private ListSortDirection _lastDirection;

        // Pre-populamento drag
        private Task<IList<string>>? _prepTask;
        /// <summary>
        /// The files the _prepTask above was started for. FileList_MouseMove compares this list
        /// with the current selection to decide whether the running task can be reused or must be
        /// restarted.
        /// </summary>
        private List<FtpItem>? _prepItems;

        /// <summary>
        /// Private drag data format holding a List&lt;FtpItem&gt;. Its presence marks a drag as
        /// coming from this list, which is how DragOver and Drop tell an internal move apart from
        /// files dropped from the shell.
        /// </summary>
        private const string DragFormatInternalItems = "FTPit.InternalItems";

        public EnterpriseMainWindow()
        {
            InitializeComponent();
            // Runs right after InitializeComponent, before the view model exists, and deletes
            // stale files from the temp folder that drag preparation can leave behind.
            CleanupTemp();

            var vm = new MainViewModel();
            DataContext = vm;

            // Only the exact, case-sensitive text "Descending" selects Descending; any other
            // value, including "descending" or null, gives Ascending.
            _lastDirection = string.Equals(vm.DefaultSortDirection, "Descending", StringComparison.Ordinal)
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;

            Title = AppInfo.FullTitle;

            // Maps the fullscreen setting to a maximized window state.
            if (vm.StartFullscreen)
                WindowState = WindowState.Maximized;

            // Show/hide log panel in Files page
            vm.PropertyChanged += (_, e) =>
            {
                // The handler reacts only to ShowLogPanel. Shown, the log row takes a 2* star
                // share of the grid; hidden, its height collapses to 0.
                if (e.PropertyName == nameof(MainViewModel.ShowLogPanel))
                    LogRow.Height = vm.ShowLogPanel
                        ? new GridLength(2, GridUnitType.Star)
                        : new GridLength(0);
            };
            // Applies the same rule once now, because PropertyChanged fires only on later changes
            // and the row would otherwise keep its XAML height.
            LogRow.Height = vm.ShowLogPanel
                ? new GridLength(2, GridUnitType.Star)
                : new GridLength(0);

            // Carica log categorizzato ogni volta che la pagina diventa visibile
            FileLogList.IsVisibleChanged += (_, e) =>
            {
                // NewValue is true only when the list becomes visible, so the log is reloaded each
                // time the page is shown and left alone when it is hidden.
                if ((bool)e.NewValue) LoadFileLog();
            };

            FileLogList.IsVisibleChanged += (_, e) =>
            {
                // InitDatePickers guards itself with _datePickerInitialized, so calling it on
                // every show fills the combo boxes only the first time.
                if ((bool)e.NewValue)
                {
                    InitDatePickers();
                    LoadFileLog();
                }
            };
        }

        // ─────────────────────────── TITLE BAR BUTTONS ────────────────────────

        private void Caption_Min_Click(object sender, RoutedEventArgs e)
            => WindowState = WindowState.Minimized;

        /// <summary>
        /// Toggles between maximized and normal; a minimized window is restored to maximized.
        /// </summary>
        private void Caption_Max_Click(object sender, RoutedEventArgs e)
            => WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;

        /// <summary>
        /// Custom caption buttons stand in for the system title bar; this one closes the window
        /// through the normal Close path.
        /// </summary>
        private void Caption_Close_Click(object sender, RoutedEventArgs e)
            => Close();

        // ─────────────────────────── NAV ─────────────────────────────────────

        private void Nav_Checked(object sender, RoutedEventArgs e)
        {
            // Guard: Nav_Checked può scattare durante InitializeComponent prima che i Grid siano assegnati
            if (PageFiles == null || PageProfiles == null || PageSettings == null || PageLog == null || PageInfo == null)
                return;

            // Aggiorna la visibilità delle pagine
            PageFiles.Visibility = sender == NavFiles ? Visibility.Visible : Visibility.Collapsed;
            // Each page is visible only when its own toggle is the sender. All five pages are set
            // on every call, so one checked toggle leaves exactly one page showing.
            PageProfiles.Visibility = sender == NavProfiles ? Visibility.Visible : Visibility.Collapsed;
            PageSettings.Visibility = sender == NavSettings ? Visibility.Visible : Visibility.Collapsed;
            PageLog.Visibility = sender == NavLog ? Visibility.Visible : Visibility.Collapsed;
            PageInfo.Visibility = sender == NavInfo ? Visibility.Visible : Visibility.Collapsed;

            // Chiude il popup dei filtri se navighiamo verso un'altra sezione
            if (sender != NavLog && FilterPopup != null)
                FilterPopup.IsOpen = false;
        }

        private void GoToProfiles_Click(object sender, RoutedEventArgs e)
        {
            // Checking the toggle raises Nav_Checked, which does the page switch, so this handler
            // changes no visibility itself.
            NavProfiles.IsChecked = true;
        }

        /// <summary>
        /// Uses the preview (tunneling) event so Escape is seen before the focused control. An open
        /// filter popup is closed first. Otherwise Escape returns to the Files page from any other
        /// page. On the Files page with no popup open, the key is left unhandled.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
                return;

            // Chiudi popup dei filtri se aperto
            if (FilterPopup != null && FilterPopup.IsOpen)
            {
                FilterPopup.IsOpen = false;
                e.Handled = true;
                return;
            }

            // A second Escape after the popup has closed reaches this branch and navigates back to
            // Files.
            if (PageFiles != null && PageFiles.Visibility != Visibility.Visible)
            {
                NavFiles.IsChecked = true;
                e.Handled = true;
            }
        }

        // ─────────────────────────── UPLOAD MENU ──────────────────────────────

        private void UploadMenuBtn_Click(object sender, RoutedEventArgs e)
        {
            // Without a MainViewModel there are no commands to offer, so no menu opens.
            if (DataContext is not MainViewModel vm) return;
            // Asks commands to re-evaluate CanExecute. The IsEnabled values below are read once
            // while the menu is built and do not update while it is open.
            CommandManager.InvalidateRequerySuggested();

            // A fresh menu is built on every click, so its enabled states match the moment it is
            // opened.
            var ctx = new ContextMenu();

            var miFiles = new MenuItem { Header = "Carica file…" };
            miFiles.Click += (_, __) => vm.UploadCmd?.Execute(null);
            // A missing command leaves the item disabled through the ?? false fallback, and the
            // null-conditional Execute makes a click on it do nothing.
            miFiles.IsEnabled = vm.UploadCmd?.CanExecute(null) ?? false;

            var miFolder = new MenuItem { Header = "Carica cartella (zip)…" };
            miFolder.Click += (_, __) => vm.UploadFolderCmd?.Execute(null);
            miFolder.IsEnabled = vm.UploadFolderCmd?.CanExecute(null) ?? false;

            var miNewFolder = new MenuItem { Header = "Crea cartella…" };
            miNewFolder.Click += (_, __) => vm.CreateFolderCmd?.Execute(null);
            miNewFolder.IsEnabled = vm.CreateFolderCmd?.CanExecute(null) ?? false;

            ctx.Items.Add(miFiles);
            ctx.Items.Add(miFolder);
            ctx.Items.Add(new Separator());
            ctx.Items.Add(miNewFolder);

            // Anchors the menu under the clicked button; the cast assumes the handler is attached
            // to a UIElement.
            ctx.PlacementTarget = (UIElement)sender;
            ctx.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            ctx.IsOpen = true;
        }

        // ─────────────────────────── CONNECT MENU ─────────────────────────────

        private void ConnectMenuBtn_Click(object sender, RoutedEventArgs e)
        {
            // A null profile list opens no menu; an empty list opens a menu with no items.
            if (DataContext is not MainViewModel vm || vm.Profiles == null) return;
            CommandManager.InvalidateRequerySuggested();

            var ctx = new ContextMenu();
            // One item per profile. Each lambda captures its own loop variable, so every item
            // connects to the profile it was built for.
            foreach (var prof in vm.Profiles)
            {
                var miProfile = new MenuItem
                {
                    Header = BuildProfileHeader(prof),
                    StaysOpenOnClick = false,
                };
                miProfile.Click += (_, __) => vm.ConnectToProfileCmd?.Execute(prof);
                // CanExecute receives the profile as its parameter, so each profile can be enabled
                // or disabled on its own.
                miProfile.IsEnabled = vm.ConnectToProfileCmd?.CanExecute(prof) ?? false;
                ctx.Items.Add(miProfile);
            }

            ctx.PlacementTarget = (UIElement)sender;
            ctx.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            ctx.IsOpen = true;
        }

        // ─────────────────────────── FILE LIST EVENTS ────────────────────────

        private async void FileList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-click acts on SelectedItem, which the press has already selected; files and
            // non-FtpItem rows are ignored.
            if (DataContext is not MainViewModel vm) return;

            if (FileList.SelectedItem is not FtpItem it) return;
            if (!it.IsDirectory) return;

            // The ".." entry goes to GoUpAsync and is handled before the IsNavigating check below.
            if (it.Name == "..")
            {
                await vm.GoUpAsync();
                return;
            }

            // Other folders are ignored while a navigation is running, so rapid double-clicks do
            // not stack loads.
            if (vm.IsNavigating) return;

            if (it.Name == "." && it.Name == "..")
            {
                vm.CurrentPath = MainViewModel.NormalizeFtpPath(vm.CurrentPath + "/..");
                await vm.LoadAsync(askOnError: false);
                return;
            }

            // Prefers the item's FullPath. Otherwise it joins the name to the current path:
            // CurrentPath "/pub/" and Name "docs" give "/pub" after TrimEnd, then "/pub/docs",
            // which is then normalized.
            if (!string.IsNullOrWhiteSpace(it.FullPath))
                vm.CurrentPath = it.FullPath;
            else
                vm.CurrentPath = MainViewModel.NormalizeFtpPath(vm.CurrentPath.TrimEnd('/') + "/" + it.Name);

            // Loads the new path with askOnError set to false.
            await vm.LoadAsync(askOnError: false);
        }

        private void LogCopyMessage_Click(object sender, RoutedEventArgs e)
        {
            // Copies only LogList's selected entry, with a time-of-day stamp only. Nothing is
            // copied when the selection isn't a TransferLogEntry.
            if (LogList.SelectedItem is TransferLogEntry entry)
                System.Windows.Clipboard.SetText($"[{entry.Timestamp:HH:mm:ss}] [{entry.Direction}] {entry.Message}");
        }

        // ─────────────────────────── COMMAND CAN/EXEC ────────────────────────

        private void Cmd_OpenShare_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var it = e.Parameter as FtpItem;
            // Open-share is offered only while connected and only for a file, never a folder or a
            // null parameter.
            e.CanExecute = (VM != null && VM.Connected && it != null && !it.IsDirectory);
        }

        private void Cmd_OpenShare_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Relies on CanExecute having already rejected parameters that are not files, so the
            // direct cast is reached only with an FtpItem.
            var it = (FtpItem)e.Parameter;
            VM.OpenShareLinkAction(it);
        }

        // ─────────────────────────── PROFILE HEADER ──────────────────────────

        private object BuildProfileHeader(FtpProfile prof)
        {
            // The header is a small visual tree rather than a string, so an AUTO badge can sit
            // beside the profile name.
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 2, 0) };
            panel.Children.Add(new TextBlock { Text = prof.Name, VerticalAlignment = VerticalAlignment.Center });

            if (prof.IsAuto)
            {
                // Uses the theme's AccentBrush when the resource lookup finds a Brush, and
                // SteelBlue otherwise.
                var brush = TryFindResource("AccentBrush") as Brush ?? Brushes.SteelBlue;

                var badge = new Border
                {
                    Margin = new Thickness(6, 0, 0, 0),
                    Padding = new Thickness(4, 0, 4, 0),
                    CornerRadius = new CornerRadius(2),
                    Background = brush,
                    Child = new TextBlock
                    {
                        Text = "AUTO",
                        FontSize = 10,
                        Foreground = Brushes.White
                    }
                };
                panel.Children.Add(badge);
            }

            return panel;
        }

        // ─────────────────────────── MOUSE / DRAG EVENTS ─────────────────────

        private void ListViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Ruolo: seleziona sempre l'item cliccato (SingleSelection)
            var item = sender as System.Windows.Controls.ListViewItem
                       ?? FindAncestor<System.Windows.Controls.ListViewItem>(e.OriginalSource as DependencyObject);
            // The sender is the row when the handler is attached to items. Otherwise the row is
            // found by walking up from the original source, and a press outside any row changes
            // nothing.
            if (item != null)
            {
                item.IsSelected = true;
                item.Focus();
            }
        }

        private void ListViewItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Ruolo: seleziona SEMPRE l'item cliccato con il tasto destro, così il menu
            // contestuale (elementi già nel XAML) agisce sull'item sotto il cursore.
            var item = sender as System.Windows.Controls.ListViewItem
                       ?? FindAncestor<System.Windows.Controls.ListViewItem>(e.OriginalSource as DependencyObject);
            // Selects and focuses the row under the pointer before the right button is released,
            // so the row's context menu acts on that row and not on an earlier selection.
            if (item != null)
            {
                item.IsSelected = true;
                item.Focus();
            }
        }

        private void FileList_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A right-click on a row returns here so the row's own context menu is used; only
            // empty list space gets the menu built below.
            if (FindAncestor<System.Windows.Controls.ListViewItem>(e.OriginalSource as DependencyObject) != null)
                return;

            // While disconnected the event is left unhandled and no menu appears.
            if (DataContext is not MainViewModel vm || !vm.Connected)
                return;

            // DataContext is set to the view model so any bindings inside the menu resolve against
            // it.
            var ctx = new ContextMenu { DataContext = vm };

            var miFiles = new MenuItem { Header = "Carica file" };
            miFiles.Click += (_, __) => vm.UploadCmd?.Execute(null);
            miFiles.IsEnabled = vm.UploadCmd?.CanExecute(null) ?? false;

            var miNewFolder = new MenuItem { Header = "Crea cartella" };
            miNewFolder.Click += (_, __) => vm.CreateFolderCmd?.Execute(null);
            miNewFolder.IsEnabled = vm.CreateFolderCmd?.CanExecute(null) ?? false;

            var miFolder = new MenuItem { Header = "Carica cartella" };
            miFolder.Click += (_, __) => vm.UploadFolderCmd?.Execute(null);
            miFolder.IsEnabled = vm.UploadFolderCmd?.CanExecute(null) ?? false;

            // Unlike the toolbar menu, this one has no separator and lists "Crea cartella" second.
            ctx.Items.Add(miFiles);
            ctx.Items.Add(miNewFolder);
            ctx.Items.Add(miFolder);

            // Placement is left at the ContextMenu default, the mouse point, relative to FileList.
            ctx.PlacementTarget = FileList;
            ctx.IsOpen = true;

            // Marks the right-button-up as handled so it stops routing past this handler once the
            // menu is open.
            e.Handled = true;
        }

        // ─────────────────────────── SETTINGS HANDLERS ───────────────────────

        private void ChooseDownloadFolder_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm)
                return;

            // WinForms folder picker; the using declaration disposes it when the method returns.
            using var dlg = new System.Windows.Forms.FolderBrowserDialog();
            dlg.Description = "Seleziona cartella predefinita per i download";
            dlg.ShowNewFolderButton = true;
            // Pre-selects the current folder only if it is set and still exists on disk.
            if (!string.IsNullOrWhiteSpace(vm.DefaultDownloadFolder) && Directory.Exists(vm.DefaultDownloadFolder))
                dlg.SelectedPath = vm.DefaultDownloadFolder;
            // Cancel, or an empty path, leaves the current default folder unchanged.
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(dlg.SelectedPath))
                vm.DefaultDownloadFolder = dlg.SelectedPath;
        }

        private void FileList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A press outside any row stops drag tracking, so a later move cannot start a drag
            // from empty space.
            if (FindAncestor<System.Windows.Controls.ListViewItem>(e.OriginalSource as DependencyObject) == null)
            {
                _dragging = false;
                return;
            }

            // Captured relative to the window, the same reference FileList_MouseMove uses for its
            // threshold check.
            _dragStart = e.GetPosition(null);
            _dragging = true;

            try
            {
                // Any exception while starting preparation clears the prepared state in the catch,
                // so FileList_MouseMove starts over cleanly.
                if (sender is not ListView lv) return;

                // The selection excludes "." and "..". If it changes after this press,
                // FileList_MouseMove sees the mismatch and restarts preparation.
                var items = GetSelectedFtpItems(lv);
                if (items.Count == 0) return;

                var hasDir = items.Any(x => x.IsDirectory);
                var hasFile = items.Any(x => !x.IsDirectory);

                // Solo file (nessuna cartella): avvia PrepareFilesForDragAsync in background
                if (hasFile && !hasDir)
                {
                    // Preparation starts at press time so it can run while the pointer travels to
                    // the drag threshold.
                    _prepItems = items.Where(x => !x.IsDirectory).ToList();
                    if (DataContext is MainViewModel vm)
                        _prepTask = vm.PrepareFilesForDragAsync(_prepItems);
                }
                else
                {
                    // A selection with any folder, or with no files, prepares nothing; such drags
                    // are internal moves only.
                    _prepItems = null;
                    _prepTask = null;
                }
            }
            catch
            {
                _prepItems = null;
                _prepTask = null;
            }
        }

        private async void FileList_MouseMove(object sender, MouseEventArgs e)
        {
            // Acts only while a press on a row is being tracked and the left button is still down.
            if (!_dragging || e.LeftButton != MouseButtonState.Pressed)
                return;

            if (sender is not ListView lv)
                return;

            // Previene doppio drag se già in corso
            if (_preparingExternalDrop)
                return;

            // The drag starts once either axis reaches its minimum. With a 4-pixel minimum, a move
            // of (3, 3) returns here, while (4, 0) goes on.
            var cur = e.GetPosition(null);
            if (Math.Abs(cur.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(cur.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            // Cleared before any await, so further moves during the same press cannot start
            // another drag.
            _dragging = false;

            // The pointer must still be over a row when the threshold is crossed.
            if (FindAncestor<System.Windows.Controls.ListViewItem>(e.OriginalSource as DependencyObject) == null)
                return;

            var items = GetSelectedFtpItems(lv);
            if (items.Count == 0)
                return;

            var hasDir = items.Any(x => x.IsDirectory);
            var hasFile = items.Any(x => !x.IsDirectory);

            var data = new DataObject();
            // The item list is always attached, so a drop back onto this list is recognised as an
            // internal move even when shell files are added too.
            data.SetData(DragFormatInternalItems, items);

            // Drag interno (solo cartelle): nessuna logica FileDrop
            if (hasDir || !hasFile)
            {
                // Any folder in the selection makes this a move-only drag with no file list for
                // the shell.
                System.Windows.DragDrop.DoDragDrop(lv, data, DragDropEffects.Move);
                return;
            }

            if (DataContext is not MainViewModel vm)
            {
                // Without a view model no local copies can be prepared, so only the internal move
                // drag is offered.
                System.Windows.DragDrop.DoDragDrop(lv, data, DragDropEffects.Move);
                return;
            }

            var filesOnly = items.Where(x => !x.IsDirectory).ToList();

            // Se _prepTask esiste ed è ancora per gli stessi file, riutilizzalo; altrimenti riavvialo
            if (_prepItems == null
                || _prepItems.Count != filesOnly.Count
                || _prepItems.Except(filesOnly).Any())
            {
                // Restarts when the counts differ or any prepared item is missing from the current
                // files. Prepared {a, b} against current {a, c} has equal counts, but b is absent,
                // so the task is restarted for {a, c}.
                _prepItems = filesOnly;
                _prepTask = vm.PrepareFilesForDragAsync(_prepItems);
            }

            try
            {
                // Set before the first await so that moves arriving during the wait bail out at
                // the _preparingExternalDrop check.
                _preparingExternalDrop = true;

                // Aspetta fino a 400ms per il task già in corso; se non completa, fallback immediato
                var activeTask = _prepTask ?? vm.PrepareFilesForDragAsync(filesOnly);
                // Races the preparation against 400 ms. If the delay wins, the task keeps running
                // but its result is not used for this drag, and paths stays null.
                var completed = await Task.WhenAny(activeTask, Task.Delay(400));
                IList<string>? paths = null;
                if (completed == activeTask)
                {
                    try
                    {
                        // Awaiting the finished task rethrows any fault, which is caught and
                        // treated as no paths.
                        paths = await activeTask;
                    }
                    catch
                    {
                        paths = null;
                    }
                }

                // SetFileDropList needs a StringCollection rather than a list.
                var sc = new StringCollection();
                if (paths != null)
                {
                    foreach (var p in paths)
                    {
                        // Keeps only non-blank paths that exist on disk, so missing copies are
                        // left out of the file list.
                        if (!string.IsNullOrWhiteSpace(p) && File.Exists(p))
                            sc.Add(p);
                    }
                }

                // With no usable local file, the drag falls back to the internal move only.
                if (sc.Count == 0)
                {
                    System.Windows.DragDrop.DoDragDrop(lv, data, DragDropEffects.Move);
                    return;
                }

                data.SetFileDropList(sc);
                // Copy lets shell targets copy the local files, while a drop on this list still
                // finds the private format and moves.
                System.Windows.DragDrop.DoDragDrop(lv, data, DragDropEffects.Copy | DragDropEffects.Move);
            }
            finally
            {
                // Cleared even if DoDragDrop throws, so later drags are not blocked.
                _preparingExternalDrop = false;
            }
        }

        private void CleanupTemp()
        {
            // Only top-level files in this temp subfolder are swept; subfolders are not searched.
            var dir = Path.Combine(Path.GetTempPath(), "FTPit");
            try
            {
                if (Directory.Exists(dir))
                {
                    foreach (var file in Directory.GetFiles(dir))
                    {
                        // Age is measured from the creation time, and only strictly over 3 days
                        // counts: a file created 3.5 days ago is deleted, one created 2.9 days ago
                        // is kept. An exception on any file ends the sweep silently.
                        if ((DateTime.Now - File.GetCreationTime(file)).TotalDays > 3)
                            File.Delete(file);
                    }
                }
            }
            catch { }
        }

        private void FileList_DragOver(object sender, DragEventArgs e)
        {
            // A non-ListView sender refuses the drop outright.
            if (sender is not ListView lv)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            // INTERNAL DRAG
            if (e.Data.GetDataPresent(DragFormatInternalItems))
            {
                // For internal drags, Move is shown only over a folder row other than "."; ".." is
                // accepted and means the parent.
                var destItem = GetItemUnderMouse(lv, e);
                if (destItem != null && destItem.IsDirectory && destItem.Name != ".")
                    e.Effects = DragDropEffects.Move;
                else
                    e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;

                e.Handled = true;
                return;
            }

            // External drop (da Explorer, ecc.)
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // External file drops show Copy anywhere on the list; FileList_Drop decides
                // between the folder under the pointer and the current path.
                var destItem = GetItemUnderMouse(lv, e);
                e.Effects = (destItem != null && destItem.IsDirectory && destItem.Name != "." && destItem.Name != "..")
                    ? DragDropEffects.Copy
                    : DragDropEffects.Copy;

                e.Handled = true;
                return;
            }

            // Any other data format cannot be dropped here.
            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        // ─────────────────────────── HELPERS ─────────────────────────────────

        private MainViewModel? VM => DataContext as MainViewModel;

        private void Cmd_CopyLink_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var it = e.Parameter as FtpItem;
            // Copy-link follows the same rule as open-share: only while connected and only for
            // files.
            e.CanExecute = (VM != null && VM.Connected && it != null && !it.IsDirectory);
        }

        private void Cmd_CopyLink_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var it = (FtpItem)e.Parameter;
            // The parameter has already passed CanExecute, so it is a file while the view model is
            // connected.
            VM.CopyLinkAction(it);
        }

        private void Cmd_Download_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var it = e.Parameter as FtpItem;
            // Download is offered only for files; folders are refused here.
            e.CanExecute = (VM != null && VM.Connected && it != null && !it.IsDirectory);
        }

        private async void Cmd_Download_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var it = (FtpItem)e.Parameter;
            // Awaited inside an async void handler, so the UI thread stays free during the
            // transfer.
            await VM.Download(it);
        }

        private void Cmd_Rename_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var it = e.Parameter as FtpItem;
            // Rename and delete accept folders as well as files, unlike download and link
            // commands.
            e.CanExecute = (VM != null && VM.Connected && it != null);
        }

        private async void Cmd_Rename_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var it = (FtpItem)e.Parameter;
            // Delegates the whole rename, including any user prompt, to the view model.
            await VM.Rename(it);
        }

        private void Cmd_Delete_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var it = e.Parameter as FtpItem;
            // Same rule as rename: any item, while connected.
            e.CanExecute = (VM != null && VM.Connected && it != null);
        }

        private async void Cmd_Delete_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var it = (FtpItem)e.Parameter;
            // Delegates the delete, including any confirmation, to the view model.
            await VM.Delete(it);
        }

        private void Cmd_OpenEditor_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var it = e.Parameter as FtpItem;
            // The editor is offered only for text-editable items and not while another open is in
            // progress, which keeps a second editor from starting.
            e.CanExecute = (VM != null && VM.Connected && it != null && it.IsTextEditable && !VM.IsOpeningEditor);
        }

        private async void Cmd_OpenEditor_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var it = (FtpItem)e.Parameter;
            await VM.OpenInEditor(it);
        }

        private void Find_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Selecting the existing text means typing replaces the previous search.
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        }

        // ─────────────────────────── PROFILES LIST UI ────────────────────────

        private void Profiles_Add_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm)
                return;
            // A new profile starts with only a name and becomes the selected one at once so it can
            // be edited.
            var p = new FtpProfile { Name = "Nuovo profilo" };
            vm.Profiles.Add(p);
            vm.SelectedProfile = p;
        }

        private void Profiles_Delete_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm || vm.SelectedProfile == null)
                return;

            var p = vm.SelectedProfile;
            vm.Profiles.Remove(p);

            // If the deleted profile was the auto-connect target, the target moves to the first
            // remaining profile, or to null when none remain.
            if (vm.AutoConnectProfileId == p.Id)
                vm.AutoConnectProfileId = vm.Profiles.FirstOrDefault()?.Id;

            // Selects the first remaining profile, or null, so the editor never points at the
            // removed one.
            vm.SelectedProfile = vm.Profiles.FirstOrDefault();
        }

        private void ProfilesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is not MainViewModel vm || vm.SelectedProfile == null)
            {
                // With no selected profile, the password box is cleared so no earlier password
                // stays visible.
                if (PwdBox != null)
                    PwdBox.Password = string.Empty;
                return;
            }

            var p = vm.SelectedProfile;

            // Each editable field is decrypted from its stored form, with defaults when that form
            // is empty: host "", port 21, username "", remote path "/". A decrypted port of "2121"
            // gives 2121; a non-numeric one like "abc" gives 21.
            p.FtpHost = string.IsNullOrEmpty(p.EncryptedHost) ? "" : FTPit.Services.CryptoService.Unprotect(p.EncryptedHost);
            p.FtpPort = string.IsNullOrEmpty(p.EncryptedPort) ? 21 : (int.TryParse(FTPit.Services.CryptoService.Unprotect(p.EncryptedPort), out int port) ? port : 21);
            p.FtpUsername = string.IsNullOrEmpty(p.EncryptedUsername) ? "" : FTPit.Services.CryptoService.Unprotect(p.EncryptedUsername);
            p.DefaultRemotePath = string.IsNullOrEmpty(p.EncryptedDefaultRemotePath) ? "/" : FTPit.Services.CryptoService.Unprotect(p.EncryptedDefaultRemotePath);

            // The password goes only to the PasswordBox, never to a plain property;
            // Profiles_Save_Click reads it back from there.
            if (PwdBox != null)
                PwdBox.Password = string.IsNullOrEmpty(p.EncryptedPassword) ? "" : FTPit.Services.CryptoService.Unprotect(p.EncryptedPassword);
        }

        private void Profiles_Save_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm)
                return;

            if (vm.SelectedProfile != null)
            {
                var p = vm.SelectedProfile;
                // If the box cannot be found, the stored password is left as it was.
                var pwdBox = FindName("PwdBox") as System.Windows.Controls.PasswordBox;
                if (pwdBox != null)
                    p.EncryptedPassword = FTPit.Services.CryptoService.Protect(pwdBox.Password);
                p.EncryptedHost = FTPit.Services.CryptoService.Protect(p.FtpHost ?? "");
                // Port 0 is stored as "21"; any other value, such as 990, is stored as its own
                // text.
                p.EncryptedPort = FTPit.Services.CryptoService.Protect(p.FtpPort == 0 ? "21" : p.FtpPort.ToString());
                p.EncryptedUsername = FTPit.Services.CryptoService.Protect(p.FtpUsername ?? "");
                p.EncryptedDefaultRemotePath = FTPit.Services.CryptoService.Protect(p.DefaultRemotePath ?? "/");
            }

            // Saves the whole profile list even when no profile is selected.
            vm.SaveProfiles();
        }

        // ─────────────────────────── SORT ────────────────────────────────────

        private void ApplySort(string sortBy, ListSortDirection direction)
        {
            // Sorting applies only when the items view is a ListCollectionView.
            if (DataContext is not MainViewModel vm || vm.ItemsView is not ListCollectionView lcv)
                return;

            // Setting CustomSort replaces any SortDescriptions on the view with this comparer.
            lcv.CustomSort = new FtpItemComparer(sortBy, direction);
        }

        private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is not GridViewColumnHeader hdr)
                return;

            // The header's Tag names the sort key, and a header without a string Tag sorts by
            // "Name".
            var sortBy = (hdr.Tag as string) ?? "Name";

            // stesso header → inverte direzione, altrimenti Ascending
            if (_lastHeaderClicked == hdr)
                _lastDirection = _lastDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
            else
                _lastDirection = ListSortDirection.Ascending;

            // Clicking Size gives Ascending, Size again gives Descending, then Name gives
            // Ascending. The first click ever is always Ascending, because no header has been
            // remembered yet.
            _lastHeaderClicked = hdr;
            ApplySort(sortBy, _lastDirection);
        }

        // ─────────────────────────── DROP (UPLOAD/DND) ───────────────────────

        private FtpItem? GetItemUnderMouse(ListView list, DragEventArgs e)
        {
            // Hit-tests at the pointer in list coordinates, then walks up to the row. Empty space,
            // headers or a non-FtpItem row give null.
            var pos = e.GetPosition(list);
            var hit = VisualTreeHelper.HitTest(list, pos);
            if (hit?.VisualHit == null)
                return null;

            var lvi = FindAncestor<System.Windows.Controls.ListViewItem>(hit.VisualHit);
            return lvi?.DataContext as FtpItem;
        }

        /// <summary>
        /// "." and ".." are filtered out, so they can never be dragged or acted on as a selection.
        /// </summary>
        private static List<FtpItem> GetSelectedFtpItems(ListView list)
            => list.SelectedItems.OfType<FtpItem>()
                                 .Where(it => it != null && it.Name != "." && it.Name != "..")
                                 .ToList();

        private async void FileList_Drop(object sender, DragEventArgs e)
        {
            // Every exit marks the drop handled so it does not bubble on.
            if (sender is not ListView list) { e.Handled = true; return; }
            if (DataContext is not MainViewModel vm) { e.Handled = true; return; }

            // INTERNAL DROP (FTP -> FTP) - mantenuto per compatibilità
            if (e.Data.GetDataPresent(DragFormatInternalItems))
            {
                var payload = e.Data.GetData(DragFormatInternalItems);
                // The payload must be the List<FtpItem> that FileList_MouseMove attaches; any
                // other type is ignored.
                if (payload is not List<FtpItem> internalItems) { e.Handled = true; return; }

                var destItem = GetItemUnderMouse(list, e);
                // A drop on ".." moves to the parent and a drop on any other folder moves into it.
                // Drops on files, on ".", on empty space, or with an empty list do nothing.
                if (destItem != null && internalItems.Count > 0 && destItem.IsDirectory && destItem.Name != ".")
                {
                    // Drop su ".." → sposta nel padre
                    if (destItem.Name == "..")
                        await vm.MoveItemsToParent(internalItems);
                    else
                        await vm.MoveItemsIntoFolder(internalItems, destItem);
                }

                e.Handled = true;
                return;
            }

            // EXTERNAL DROP (desktop / explorer) → Upload
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
                // A missing or empty file list is ignored.
                if (paths == null || paths.Length == 0)
                {
                    e.Handled = true;
                    return;
                }

                var destItem = GetItemUnderMouse(list, e);
                // A real folder under the pointer receives the upload; anywhere else, including
                // "." or "..", uploads to the current directory.
                bool dropOnDirectory = destItem != null && destItem.IsDirectory && destItem.Name != "." && destItem.Name != "..";

                if (dropOnDirectory)
                    await vm.UploadFilesIntoFolder(paths, destItem!);
                else
                    await vm.UploadFiles(paths);

                e.Handled = true;
                return;
            }

            // Any other format is ignored.
            e.Handled = true;
        }

        // ─────────────────────────── LOG ─────────────────────────────────────

        private void LoadFileLog()
        {
            // Reloading and filtering share one path, so the log file is re-read on every call.
            ApplyLogFilter();
        }

        private static TransferLogEntry? ParseLogLine(string line)
        {
            // Formato atteso: [yyyy-MM-dd HH:mm:ss] [DIRECTION] message
            try
            {
                // A line shorter than 22 characters cannot hold the 21-character bracketed
                // timestamp plus anything after it.
                if (line.Length < 22) return null;
                // The first '[' and first ']' bound the timestamp, which must match the pattern
                // exactly or the line is rejected.
                var tsStart = line.IndexOf('[');
                var tsEnd = line.IndexOf(']');
                if (tsStart < 0 || tsEnd < 0) return null;

                var timestampStr = line.Substring(tsStart + 1, tsEnd - tsStart - 1);
                if (!DateTime.TryParseExact(timestampStr, "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var ts))
                    return null;

                // The direction is the next bracket pair after the timestamp; the message is
                // everything after its closing bracket, trimmed, and may be empty.
                var dirStart = line.IndexOf('[', tsEnd + 1);
                var dirEnd = line.IndexOf(']', dirStart + 1);
                if (dirStart < 0 || dirEnd < 0) return null;

                var direction = line.Substring(dirStart + 1, dirEnd - dirStart - 1).Trim();
                var message = line.Substring(dirEnd + 1).Trim();

                // Any exception yields null, the same as a malformed line, so ApplyLogFilter
                // simply drops that line.
                return new TransferLogEntry { Timestamp = ts, Direction = direction, Message = message };
            }
            catch { return null; }
        }

        private void FileLogList_CopySelected_Click(object sender, RoutedEventArgs e)
        {
            var sel = FileLogList.SelectedItems.OfType<TransferLogEntry>();
            // Copies every selected entry with its full date and time, one per line; with nothing
            // selected the clipboard is left alone.
            var text = string.Join(Environment.NewLine,
                sel.Select(x => $"[{x.Timestamp:yyyy-MM-dd HH:mm:ss}] [{x.Direction}] {x.Message}"));
            if (!string.IsNullOrEmpty(text))
                Clipboard.SetText(text);
        }

        // ─────────────────────────── LOG FILTERS ────────────────────────────

        private void BtnFiltri_Click(object sender, RoutedEventArgs e)
        {
            // The same button opens and closes the filter popup.
            FilterPopup.IsOpen = !FilterPopup.IsOpen;
        }

        private void FilterPopup_Closed(object? sender, EventArgs e)
        {
        }

        private void FilterClose_Click(object sender, RoutedEventArgs e)
        {
            FilterPopup.IsOpen = false;
        }

        private void Filter_Changed(object sender, EventArgs e)
        {
            // Change events raised before the date pickers exist are ignored.
            if (!_datePickerInitialized) return;
            ApplyLogFilter();
        }

        /// <summary>
        /// Set once, on the first InitDatePickers call; it gates both that method and
        /// Filter_Changed.
        /// </summary>
        private bool _datePickerInitialized;

        private void InitDatePickers()
        {
            // The flag is set before the boxes are filled. Any ApplyLogFilter call triggered while
            // they fill returns from InitDatePickers at once instead of filling them again.
            if (_datePickerInitialized) return;
            _datePickerInitialized = true;

            // Years run from 2020 through two years past the current year: the count is Year −
            // 2020 + 3, so for a current year Y the last entry is Y + 2.
            var years = Enumerable.Range(2020, DateTime.Now.Year - 2020 + 3).Select(y => y.ToString()).ToList();
            // "--" at index 0 means "not set", and SelectedIndex 0 below selects it.
            years.Insert(0, "--");

            var months = Enumerable.Range(1, 12).Select(m => m.ToString("D2")).ToList();
            months.Insert(0, "--");

            // Days run 1 to 31 for every month. An impossible date such as day 31 of month 02
            // fails parsing later and counts as no bound.
            var days = Enumerable.Range(1, 31).Select(d => d.ToString("D2")).ToList();
            days.Insert(0, "--");

            var hours = Enumerable.Range(0, 24).Select(h => h.ToString("D2")).ToList();
            hours.Insert(0, "--");

            var minutes = Enumerable.Range(0, 60).Select(m => m.ToString("D2")).ToList();
            minutes.Insert(0, "--");

            CbFromYear.ItemsSource = years;
            CbFromYear.SelectedIndex = 0;
            CbFromMonth.ItemsSource = months;
            CbFromMonth.SelectedIndex = 0;
            CbFromDay.ItemsSource = days;
            CbFromDay.SelectedIndex = 0;
            CbFromHour.ItemsSource = hours;
            CbFromHour.SelectedIndex = 0;
            CbFromMin.ItemsSource = minutes;
            CbFromMin.SelectedIndex = 0;

            // The From and To boxes share the same lists.
            CbToYear.ItemsSource = years;
            CbToYear.SelectedIndex = 0;
            CbToMonth.ItemsSource = months;
            CbToMonth.SelectedIndex = 0;
            CbToDay.ItemsSource = days;
            CbToDay.SelectedIndex = 0;
            CbToHour.ItemsSource = hours;
            CbToHour.SelectedIndex = 0;
            CbToMin.ItemsSource = minutes;
            CbToMin.SelectedIndex = 0;
        }

        private void FilterDateTime_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Reapplies the filter on every date-box change. ApplyLogFilter calls InitDatePickers
            // itself, so no init check is needed here.
            ApplyLogFilter();
        }

        private DateTime? ReadDateTimeFrom()
        {
            var yearStr = CbFromYear.SelectedItem as string;
            var monthStr = CbFromMonth.SelectedItem as string;
            var dayStr = CbFromDay.SelectedItem as string;
            var hourStr = CbFromHour.SelectedItem as string ?? "00";
            var minuteStr = CbFromMin.SelectedItem as string ?? "00";

            // A missing year, month or day removes the lower bound entirely. An unselected box
            // yields null, and the parse below then fails.
            if (yearStr == "--" || monthStr == "--" || dayStr == "--") return null;
            // An unset hour or minute defaults to 00, so the lower bound starts at the top of the
            // chosen day or hour.
            if (hourStr == "--") hourStr = "00";
            if (minuteStr == "--") minuteStr = "00";

            // A date that cannot exist fails TryParseExact and also gives no lower bound.
            if (DateTime.TryParseExact($"{yearStr}-{monthStr}-{dayStr} {hourStr}:{minuteStr}",
                "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                return dt;
            return null;
        }

        private DateTime? ReadDateTimeTo()
        {
            var yearStr = CbToYear.SelectedItem as string;
            var monthStr = CbToMonth.SelectedItem as string;
            var dayStr = CbToDay.SelectedItem as string;
            var hourStr = CbToHour.SelectedItem as string ?? "23";
            var minuteStr = CbToMin.SelectedItem as string ?? "59";

            // The upper bound follows the same rule: a missing year, month or day means no upper
            // bound.
            if (yearStr == "--" || monthStr == "--" || dayStr == "--") return null;
            // Hour and minute default to 23 and 59, and seconds are fixed at 59 below, so a chosen
            // minute such as 10:15 becomes 10:15:59 and the whole minute is included.
            if (hourStr == "--") hourStr = "23";
            if (minuteStr == "--") minuteStr = "59";

            if (DateTime.TryParseExact($"{yearStr}-{monthStr}-{dayStr} {hourStr}:{minuteStr}:59",
                "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                return dt;
            return null;
        }

        private void FilterResetDate_Click(object sender, RoutedEventArgs e)
        {
            // Returns every date box to "--". Each change may raise FilterDateTime_Changed, so the
            // filter can be reapplied once per box.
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
            // Reset-all also clears the text filter and re-checks all eight type boxes.
            FilterResetDate_Click(sender, e);
            FilterText.Text = string.Empty;
            foreach (var cb in new[] { FilterInfo, FilterUp, FilterDown, FilterMove, FilterDel, FilterErr, FilterDebug, FilterWarn })
                cb.IsChecked = true;
        }

        private void ApplyLogFilter()
        {
            // FileLogList is null while InitializeComponent is still running.
            if (FileLogList == null) return;
            InitDatePickers();

            var logPath = LogManager.LogFilePath;
            // When the log file is missing, the list keeps whatever it showed before.
            if (!File.Exists(logPath)) return;

            try
            {
                // The whole file is read, but only the last 2000 lines are parsed, walking
                // backwards so the newest entries come first. With 5000 lines, indices 4999 down
                // to 3000 are used.
                var allLines = File.ReadAllLines(logPath, System.Text.Encoding.UTF8);
                var entries = new System.Collections.Generic.List<TransferLogEntry>();

                // Leggi solo le ultime 2000 righe per performance
                int startIdx = Math.Max(0, allLines.Length - 2000);
                for (int i = allLines.Length - 1; i >= startIdx; i--)
                {
                    var line = allLines[i];
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    var entry = ParseLogLine(line);
                    if (entry != null)
                        entries.Add(entry);
                }

                // Filtro per tipo
                var activeTypes = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The type set ignores case. The ERR box covers both "ERR" and "ERROR", and
                // entries with any direction not in the set are always hidden.
                if (FilterInfo.IsChecked == true) activeTypes.Add("INFO");
                if (FilterUp.IsChecked == true) activeTypes.Add("UP");
                if (FilterDown.IsChecked == true) activeTypes.Add("DOWN");
                if (FilterMove.IsChecked == true) activeTypes.Add("MOVE");
                if (FilterDel.IsChecked == true) activeTypes.Add("DEL");
                if (FilterErr.IsChecked == true) { activeTypes.Add("ERR"); activeTypes.Add("ERROR"); }
                if (FilterDebug.IsChecked == true) activeTypes.Add("DEBUG");
                if (FilterWarn.IsChecked == true) activeTypes.Add("WARN");

                var dtFrom = ReadDateTimeFrom();
                var dtTo = ReadDateTimeTo();
                var txt = FilterText.Text?.Trim();

                var filtered = entries.Where(en =>
                {
                    // All conditions must hold. Both date bounds are inclusive, and the text must
                    // appear in the message, ignoring case.
                    if (!activeTypes.Contains(en.Direction)) return false;
                    if (dtFrom.HasValue && en.Timestamp < dtFrom.Value) return false;
                    if (dtTo.HasValue && en.Timestamp > dtTo.Value) return false;
                    if (!string.IsNullOrEmpty(txt) && en.Message.IndexOf(txt, StringComparison.OrdinalIgnoreCase) < 0) return false;
                    return true;
                }).ToList();

                // A new list replaces ItemsSource on every call, so any earlier selection in the
                // log list is lost.
                FileLogList.ItemsSource = filtered;
            }
            catch (Exception ex)
            {
                // il log non si legge: l'errore prende il posto della lista
                FileLogList.ItemsSource = new[] { new TransferLogEntry { Timestamp = DateTime.Now, Direction = "ERROR", Message = $"Impossibile leggere il log: {ex.Message}" } };
            }
        }
    }
}
