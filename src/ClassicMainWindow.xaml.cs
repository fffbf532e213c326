/*
 * Code-behind for a ribbon window that browses a remote FTP listing through a MainViewModel, which
 * the constructor creates and sets as DataContext. Mouse handlers on the file list open folders,
 * select rows, show a menu on empty space and start drags. On left-button down, local copies of
 * the selected files start being prepared; once the pointer passes the drag threshold, the drag
 * carries the internal item list, plus a file drop list when preparation finishes in time. Drop
 * then moves items between remote folders or uploads Explorer files. Command handlers check
 * connection state and forward single items to the view model. Profile handlers convert between
 * plain and CryptoService-protected fields, and the log tab parses and filters the tail of the log
 * file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using FTPit.Helpers;
using static FTPit.Helpers.TreeHelpers;
using FTPit.Models;
using FTPit.Services;
using FTPit.ViewModels;
using Fluent;
using Clipboard = System.Windows.Clipboard;
using DataObject = System.Windows.DataObject;
using DragDrop = System.Windows.DragDrop;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using MessageBox = System.Windows.MessageBox;
using MouseButtons = System.Windows.Forms.MouseButtons;
using UserControl = System.Windows.Controls.UserControl;

namespace FTPit;

public partial class ClassicMainWindow : RibbonWindow
{
    /// <summary>
    /// Position of the left press relative to the window root, which MouseMove compares against the
    /// system drag distance. _dragging is set only when the press lands on a row, and it is cleared
    /// as soon as a drag starts, so each press starts at most one drag.
    /// </summary>
    private Point _dragStart;
    private bool  _dragging;

    /// <summary>
    /// Header of the last sorted column. Clicking it again flips _lastDirection, while a different
    /// header resets the direction to ascending.
    /// </summary>
    private GridViewColumnHeader? _lastHeaderClicked;
    private ListSortDirection     _lastDirection;

    // Drag preparation state
    private Task<IList<string>>? _prepTask;
    /// <summary>
    /// The file list whose preparation _prepTask is running, which MouseMove compares with the
    /// current selection to decide on reuse. _preparingExternalDrop blocks re-entry into the async
    /// MouseMove while it waits for preparation, because mouse moves keep arriving during the
    /// await.
    /// </summary>
    private List<FtpItem>?       _prepItems;
    private bool                 _preparingExternalDrop;

    /// <summary>
    /// Key under which the selected List&lt;FtpItem&gt; travels in the DataObject. DragOver and
    /// Drop test for it before FileDrop, so a drag that started here is treated as an internal move
    /// even when it also carries a file list.
    /// </summary>
    private const string DragFormatInternalItems = "FTPit.InternalItems";

    public ClassicMainWindow()
    {
        InitializeComponent();
        // Old temp files are cleared before the view model exists, so a drag preparation in this
        // session never races with the cleanup.
        CleanupTemp();
        var vm = new MainViewModel();
        DataContext   = vm;
        // Ordinal, case-sensitive match: only the exact text "Descending" gives Descending, and
        // "descending", null or any other value gives Ascending.
        _lastDirection = string.Equals(vm.DefaultSortDirection, "Descending", StringComparison.Ordinal)
            ? ListSortDirection.Descending
            : ListSortDirection.Ascending;

        Title = AppInfo.FullTitle;

        if (vm.StartFullscreen)
            WindowState = WindowState.Maximized;

        // Maps ShowLogPanel to the row height: 2* when the panel is shown and 0 when it is hidden,
        // so the row collapses while staying in the grid.
        void SyncLogRow()
        {
            LogRow.Height = vm.ShowLogPanel 
                ? new GridLength(2, GridUnitType.Star) 
                : new GridLength(0);
        }

        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.ShowLogPanel))
                SyncLogRow();
        };
        // Applied once here because the PropertyChanged handler only reacts to later changes.
        SyncLogRow();

        // When the list becomes visible, this handler and the next one both run in subscription
        // order. LoadFileLog reaches InitDatePickers through ApplyLogFilter, so the combo boxes
        // are filled before any filter reads them.
        FileLogList.IsVisibleChanged += (_, e) =>
        {
            if ((bool)e.NewValue) LoadFileLog();
        };

        FileLogList.IsVisibleChanged += (_, e) =>
        {
            if ((bool)e.NewValue)
            {
                InitDatePickers();
                LoadFileLog();
            }
        };
    }

    #region Event Handler

    private async void FileList_MouseDoubleClick( object sender, MouseButtonEventArgs e )
    {
        if( DataContext is not MainViewModel vm ) return;

        if( FileList.SelectedItem is not FtpItem item ) return;
        
        // Double-clicking a file does nothing here; only directory rows navigate.
        if( !item.IsDirectory ) return; // solo cartelle
        
        // ".." is handled before the IsNavigating check, so going up is not blocked by a
        // navigation still in progress.
        if( item.Name == ".." )
        {
            await vm.GoUpAsync();
            return;
        }
        
        // Any other folder double-click is ignored while a navigation is running, which avoids two
        // overlapping LoadAsync calls.
        if( vm.IsNavigating ) return;

        if (item.Name == "." && item.Name == "..")
        {
            vm.CurrentPath = MainViewModel.NormalizeFtpPath(vm.CurrentPath + "/..");
            await vm.LoadAsync(false);
            return;
        }
        
        // naviga nella sottocartella
        if( !string.IsNullOrWhiteSpace( item.FullPath ) )
            vm.CurrentPath = item.FullPath;
        else
            vm.CurrentPath = MainViewModel.NormalizeFtpPath( vm.CurrentPath.TrimEnd('/') + "/" + item.Name );
        // The target was taken from FullPath when that is set, otherwise rebuilt from the current
        // path: a current path of "/site/" and a name of "img" give "/site" + "/" + "img",
        // normalized to "/site/img". LoadAsync then reloads the listing for it.
        await vm.LoadAsync(false); // porta la view alla nuova cartella
        
    }

    /// <summary>
    /// Copies one in-memory log entry with the time only (HH:mm:ss). The file-log copy further down
    /// includes the full date.
    /// </summary>
    private void LogCopyMessage_Click(object sender, RoutedEventArgs e)
    {
        if (LogList.SelectedItem is TransferLogEntry entry)
        {
            var line = $"[{entry.Timestamp:HH:mm:ss}] [{entry.Direction}] {entry.Message}";
            System.Windows.Clipboard.SetText(line);
        }
    }

    /// <summary>
    /// The dropdown is rebuilt on every open, so it reflects the current profile list and each
    /// profile's command state. Any earlier items are removed first.
    /// </summary>
    private void ConnectSplitBtn_OnDropDownOpened(object sender, EventArgs e)
    {
        var vm = DataContext as MainViewModel;
        var ddBtn = (SplitButton)sender;
        ddBtn.Items.Clear();
        if (vm?.Profiles == null) return;

        // Asks WPF to re-query CommandManager-driven CanExecute states. The menu items below still
        // read CanExecute directly, once, at build time.
        CommandManager.InvalidateRequerySuggested();

        foreach (var prof in vm.Profiles)
        {
            var mi = new Fluent.MenuItem
            {
                Header = BuildProfileHeader(prof),
                StaysOpenOnClick = false
            };
            // Each item's lambda captures its own prof, because the foreach variable is fresh on
            // every iteration.
            mi.Click += (_, _) => vm.ConnectToProfileCmd?.Execute(prof);
            mi.IsEnabled = vm.ConnectToProfileCmd?.CanExecute(prof) ?? false;
            ddBtn.Items.Add(mi);
        }
    }
    
    /// <summary>Apre il link di condivisione del file.</summary>
    private void Cmd_OpenShare_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        // A null or non-FtpItem parameter becomes null through "as", which disables the command.
        // Folders are excluded, so only files can be shared.
        var item = e.Parameter as FtpItem;
        e.CanExecute = VM != null && VM.Connected && item != null && !item.IsDirectory;
    }
    private void Cmd_OpenShare_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // The direct cast and VM! rely on WPF having run CanExecute successfully first, which
        // guaranteed a connected VM and a file item.
        var item = (FtpItem)e.Parameter;
        VM!.OpenShareLinkAction(item);
    }

    /// <summary>
    /// Builds the menu header: the profile name, then a small "AUTO" badge for automatic profiles.
    /// </summary>
    private object BuildProfileHeader(FtpProfile prof)
    {
        var sp = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 0, 2, 0) // spazio fra una voce e l'altra
        };

        sp.Children.Add(new TextBlock
        {
            Text = prof.Name,
            VerticalAlignment = VerticalAlignment.Center
        });

        if (prof.IsAuto) // profilo automatico
        {
            // Uses the AccentBrush resource when it is found and is a Brush; otherwise it falls
            // back to SteelBlue.
            var accent = TryFindResource("AccentBrush") as Brush ?? Brushes.SteelBlue;
            var badge = new Border
            {
                Margin = new Thickness(6, 0, 0, 0),
                Padding = new Thickness(4, 0, 4, 0),
                CornerRadius = new CornerRadius(2),
                Background = accent,
                Child = new TextBlock
                {
                    Text = "AUTO",
                    FontSize = 10,
                    Foreground = Brushes.White
                }
            };
            sp.Children.Add(badge);
        }
        return sp;
    }

    /// <summary>
    /// Forza la selezione nella ListView quando si forza il menu contestuale classico (Item)
    /// </summary>
    private void ListViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Fallback robusto: non dipendere da OriginalSource (può essere un TextBlock)
        var li = (sender as System.Windows.Controls.ListViewItem)
                 ?? FindAncestor<System.Windows.Controls.ListViewItem>(e.OriginalSource as DependencyObject);
        // The sender is the ListViewItem when the handler is attached to items. Otherwise the row
        // is found by walking up from the element that was hit. Selecting and focusing in the
        // preview phase means the row is already selected before the context menu or drag code
        // reads SelectedItems.
        if (li != null)
        {
            li.IsSelected = true;
            li.Focus();
        }
    }

    /// <summary>
    /// Right-button counterpart: the row under the pointer becomes selected before its context menu
    /// opens, so menu commands act on that row.
    /// </summary>
    private void ListViewItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var li = (sender as System.Windows.Controls.ListViewItem)
                 ?? FindAncestor<System.Windows.Controls.ListViewItem>(e.OriginalSource as DependencyObject);
        if (li != null)
        {
            li.IsSelected = true;
            li.Focus();
        }
    }

    /// <summary>
    /// Apre il contestual menu solo sul vuoto della ListView (Empty Space)
    /// </summary>
    private void FileList_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A click on a row returns without handling the event, so the row's own menu can open.
        // Only clicks on empty space build this menu.
        if (FindAncestor<System.Windows.Controls.ListViewItem>(e.OriginalSource as DependencyObject) != null)
            return;

        var vm = DataContext as MainViewModel;
        if (vm == null || !vm.Connected) return;

        // The menu is rebuilt on each click, so the enabled states are sampled from the commands
        // at that moment. Nothing is shown at all when disconnected.
        var menu = new System.Windows.Controls.ContextMenu { DataContext = vm };
        var miUpload = new System.Windows.Controls.MenuItem { Header = "Carica file" };
        miUpload.Click += (_, _) => vm.UploadCmd?.Execute(null);
        miUpload.IsEnabled = vm.UploadCmd?.CanExecute(null) ?? false;

        var miMkDir = new System.Windows.Controls.MenuItem { Header = "Crea cartella" };
        miMkDir.Click += (_, _) => vm.CreateFolderCmd?.Execute(null);
        miMkDir.IsEnabled = vm.CreateFolderCmd?.CanExecute(null) ?? false;

        var miUpDir = new System.Windows.Controls.MenuItem { Header = "Carica cartella" };
        miUpDir.Click += (_, _) => vm.UploadFolderCmd?.Execute(null);
        miUpDir.IsEnabled = vm.UploadFolderCmd?.CanExecute(null) ?? false;

        menu.Items.Add(miUpload);
        menu.Items.Add(miMkDir);
        menu.Items.Add(miUpDir);

        // The menu is placed on the list and opened in code. Marking the event handled stops it
        // from being processed further along its route.
        menu.PlacementTarget = FileList;
        menu.IsOpen = true;
        e.Handled = true;
    }
    #endregion
    /// <summary>
    /// Choose the default download folder
    /// </summary>
    private void ChooseDownloadFolder_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;

        // The WinForms dialog is disposed when the method returns.
        using var dlg = new FolderBrowserDialog
        {
            Description = "Seleziona cartella predefinita per i download",
            ShowNewFolderButton = true
        };
        
        // Preselects the current folder only when it still exists on disk.
        if (!string.IsNullOrWhiteSpace(vm.DefaultDownloadFolder) && Directory.Exists(vm.DefaultDownloadFolder))
            dlg.SelectedPath = vm.DefaultDownloadFolder;

        // Cancel, or an empty selection, leaves the current default unchanged.
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK &&
            !string.IsNullOrWhiteSpace(dlg.SelectedPath))
        {
            vm.DefaultDownloadFolder = dlg.SelectedPath;
        }
    }

    /// <summary>
    /// Allow drag actions only from rows and cells.
    /// </summary>
    private void FileList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Empty-space presses clear _dragging, so a later mouse move cannot start a drag from
        // them.
        var rowHit = FindAncestor<System.Windows.Controls.ListViewItem>(e.OriginalSource as DependencyObject);
        if (rowHit == null)
        {
            // Clic sul vuoto: non toccare nessuna selezione (mantiene comportamento Explorer classico).
            _dragging = false;
            return;
        }

        // Recorded before preparation starts, so MouseMove has a reference point even when the try
        // block returns early.
        _dragStart = e.GetPosition(null);
        _dragging = true;

        // Prepara in anticipo i file mentre l'utente trascina
        try
        {
            // Preparation starts now, on the press, so local copies can be built while the pointer
            // travels toward the drag threshold.
            if (sender is not System.Windows.Controls.ListView list) return;
            var sel = GetSelectedFtpItems(list);

            if (sel.Count == 0) return;

            bool containsDir = sel.Any(x => x.IsDirectory);
            var files = sel.Where(x => !x.IsDirectory).ToList();

            // Only selections made entirely of files are prepared. Any folder in the selection
            // clears the earlier preparation, because folders only take part in internal moves.
            if (files.Any() && !containsDir)
            {
                _prepItems = files.Where(x => !x.IsDirectory).ToList();
                if (DataContext is MainViewModel vm)
                    _prepTask = vm.PrepareFilesForDragAsync(_prepItems);
            }
            else
            {
                _prepItems = null;
                _prepTask = null;
            }
        }
        catch
        {
            // A failure here only loses the head start; MouseMove starts preparation again when it
            // is needed.
            _prepItems = null;
            _prepTask = null;
        }
    }

    private async void FileList_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragging) return;
        if (e.LeftButton != MouseButtonState.Pressed) return;

        if (sender is not System.Windows.Controls.ListView list) return;
        // Set while an earlier move event awaits preparation; without this check, each new move
        // would start another drag.
        if (_preparingExternalDrop) return;

        var p = e.GetPosition(null);
        // The drag starts only once movement reaches the system minimum on either axis. With a
        // 4-pixel minimum, a move of (3,3) returns here, while a move of (5,0) goes on.
        if (Math.Abs(p.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(p.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        // Cleared before any await, so later move events from the same press return at the first
        // check.
        _dragging = false;

        // drag solo da riga/cella
        var rowHit = FindAncestor<System.Windows.Controls.ListViewItem>(e.OriginalSource as DependencyObject);
        if (rowHit == null) return;
        
        var selectedFtp = GetSelectedFtpItems(list);
        if (selectedFtp.Count == 0) return;

        bool containsDir = selectedFtp.Any(x => x.IsDirectory);
        bool containsFile = selectedFtp.Any(x => !x.IsDirectory);

        // The internal item list is always attached, so a drop back onto this list can move items
        // whatever else the data carries.
        var data = new DataObject();

        // INTERNO: la selezione viene sempre allegata per il drag interno
        data.SetData(DragFormatInternalItems, selectedFtp);

        // Se include cartelle, deve avere la priorità il drag interno (spostamento in cartella)
        if (containsDir || !containsFile)
        {
            // A selection with any folder (or no files) is offered as a Move only, without a file
            // drop list.
            DragDrop.DoDragDrop(list, data, DragDropEffects.Move);
            return;
        }

        // EXTERNO: prepara solo i FILE (niente cartelle) per Explorer
        if (DataContext is not MainViewModel vm)
        {
            DragDrop.DoDragDrop(list, data, DragDropEffects.Move);
            return;
        }

        // Only files are prepared for Explorer; this branch is reached only when the selection has
        // no folders.
        var filesToPrepare = selectedFtp.Where(x => !x.IsDirectory).ToList();

        // Usa task già in preparazione se compatibile, altrimenti lo avvia ora
        bool canReuse = _prepItems != null && _prepItems.Count == filesToPrepare.Count &&
                        !_prepItems.Except(filesToPrepare).Any();

        if (canReuse)
        {
            // già in corso
        }
        else
        {
            _prepItems = filesToPrepare;
            _prepTask  = vm.PrepareFilesForDragAsync(_prepItems);
        }

        try
        {
            _preparingExternalDrop = true;

            // Falls back to a fresh preparation when no task is stored, for example when the press
            // happened without a MainViewModel DataContext.
            var activeTask = _prepTask ?? vm.PrepareFilesForDragAsync(filesToPrepare);

            // attesa breve
            var completed = await Task.WhenAny(activeTask, Task.Delay(400));
            IList<string>? localPaths = null;
            // Preparation gets at most 400 ms. If it is still running, the drag goes ahead without
            // files, and the task keeps running, so a later drag of the same selection can reuse
            // it.
            if (completed == activeTask)
            {
                // A faulted or cancelled preparation is treated as producing no files.
                try { localPaths = await activeTask; }
                catch { localPaths = null; }
            }

            // Only non-blank paths that exist on disk are offered to the drop target.
            var sc = new System.Collections.Specialized.StringCollection();
            if (localPaths != null)
                foreach (var pth in localPaths)
                    if (!string.IsNullOrWhiteSpace(pth) && File.Exists(pth))
                        sc.Add(pth);

            // With no usable local file, the drag is internal-only and can move items between
            // folders but not copy them out.
            if (sc.Count == 0)
            {
                // fallback: drag interno
                DragDrop.DoDragDrop(list, data, DragDropEffects.Move);
                return;
            }

            data.SetFileDropList(sc);
            // Copy lets Explorer take the prepared local files, and Move keeps internal drops onto
            // folders working.
            DragDrop.DoDragDrop(list, data, DragDropEffects.Move | DragDropEffects.Copy);
        }
        finally
        {
            // Cleared in finally, so an exception from the drag or the await cannot leave
            // MouseMove blocked for good.
            _preparingExternalDrop = false;
        }
    }
    
    // Clean Temp Folder
    private void CleanupTemp()
    {
        // Deletes top-level files in the FTPit temp folder whose creation time is more than three
        // days ago; subfolders are left alone. A file created four days ago (TotalDays about 4) is
        // deleted. The catch wraps the whole loop, so the first failing file stops the rest.
        string tempDir = Path.Combine(Path.GetTempPath(), "FTPit");
        try
        {
            if (Directory.Exists(tempDir))
            {
                foreach (var file in Directory.GetFiles(tempDir))
                {
                    if ((DateTime.Now - File.GetCreationTime(file)).TotalDays > 3)
                    {
                        File.Delete(file);
                    }
                }
            }
        }
        catch { } // ignora errori
    }

    #region Drag and Drop
    /// <summary>
    /// DragOver: Move tra cartelle, Copy per upload, None altrimenti
    /// </summary>
    private void FileList_DragOver( object sender, DragEventArgs e )
    {
        // Any sender other than a ListView refuses the drop.
        if( sender is not System.Windows.Controls.ListView list ) { e.Effects = System.Windows.DragDropEffects.None; e.Handled = true; return; }

        // Drag interno
        if( e.Data.GetDataPresent( DragFormatInternalItems ) )
        {
            // An internal drag over a folder row other than "." offers Move, and ".." is included
            // because Drop moves items to the parent. Elsewhere it offers Copy only when a file
            // drop list is attached, otherwise None.
            var under = GetItemUnderMouse( list, e );
            if( under != null && under.IsDirectory &&  under.Name != "." )
                e.Effects = System.Windows.DragDropEffects.Move;
            else
                e.Effects = e.Data.GetDataPresent( System.Windows.DataFormats.FileDrop )
                    ? System.Windows.DragDropEffects.Copy
                    : System.Windows.DragDropEffects.None;
            e.Handled = true;
            return;
        }

        // Drag esterno (Explorer)
        if( e.Data.GetDataPresent( System.Windows.DataFormats.FileDrop ) )
        {
            // External files get Copy whatever lies under the pointer; Drop decides between
            // uploading into a folder and uploading into the current path.
            var under = GetItemUnderMouse( list, e );
            e.Effects = ( under != null && under.IsDirectory &&  under.Name != "." && under.Name != ".." )
                ? System.Windows.DragDropEffects.Copy
                : System.Windows.DragDropEffects.Copy;
            e.Handled = true;
            return;
        }

        e.Effects = System.Windows.DragDropEffects.None;
        e.Handled = true;
    }
    #endregion
    #region Commands

    /// <summary>
    /// Null when DataContext is not a MainViewModel; every CanExecute below tests it before use.
    /// </summary>
    private MainViewModel? VM => DataContext as MainViewModel;
    
    /// <summary>Copia il link del file.</summary>
    private void Cmd_CopyLink_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        var item = e.Parameter as FtpItem;
        // Requires a connection and a file item; folders cannot have a link copied.
        e.CanExecute = VM != null && VM.Connected && item != null && !item.IsDirectory;
    }
    private void Cmd_CopyLink_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        var item = (FtpItem)e.Parameter;
        VM!.CopyLinkAction(item);
    }
    
    /// <summary>Download del singolo file selezionato.</summary>
    private void Cmd_Download_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        var item = e.Parameter as FtpItem;
        // Single-file download only: folders and missing parameters disable the command.
        e.CanExecute = VM != null && VM.Connected && item != null && !item.IsDirectory;
    }
    private async void Cmd_Download_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        var item = (FtpItem)e.Parameter;
        await VM!.Download(item);
    }

    /// <summary>Rinomina remota con prompt.</summary>
    private void Cmd_Rename_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        var item = e.Parameter as FtpItem;
        // Unlike download and link, rename accepts folders as well as files.
        e.CanExecute = VM != null && VM.Connected && item != null;
    }
    private async void Cmd_Rename_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        var item = (FtpItem)e.Parameter;
        await VM!.Rename(item);
    }

    /// <summary>Cancellazione di file o di una cartella (ricorsiva).</summary>
    private void Cmd_Delete_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        var item = e.Parameter as FtpItem;
        // Accepts files and folders; the view model's Delete receives the item as it is.
        e.CanExecute = VM != null && VM.Connected && item != null;
    }
    private async void Cmd_Delete_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        var item = (FtpItem)e.Parameter;
        await VM!.Delete(item);
    }
    
    /// <summary>
    /// Ctrl + F moves the focus to the search box and selects its text.
    /// </summary>
    private void Find_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        SearchBox.Focus();
        SearchBox.SelectAll();
        // Marked handled so the gesture does no further work once focus has moved to the search
        // box.
        e.Handled = true;
    }
    
    #region Edit File
    /// <summary>Apre il file nell'editor</summary>
    private void Cmd_OpenEditor_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        var item = e.Parameter as FtpItem;
        // IsOpeningEditor disables the command while an open is already in progress, which blocks
        // repeated invocations. IsTextEditable limits it to items the editor accepts.
        e.CanExecute = VM != null && VM.Connected && item != null && item.IsTextEditable && !VM.IsOpeningEditor;
    }
    private async void Cmd_OpenEditor_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        var item = (FtpItem)e.Parameter;
        await VM!.OpenInEditor(item);
    }
    #endregion
    #endregion
    #region Profiles Management
    /// <summary>Aggiungi nuovo profilo</summary>
    private void Profiles_Add_Click( object sender, RoutedEventArgs e )
    {
        // The "is ... == false" form returns when DataContext is not a MainViewModel; otherwise vm
        // is assigned and used below.
        if( DataContext is MainViewModel vm == false ) return;
        
        // The new profile is added and then selected at once, so the editing fields show it.
        var prof = new FtpProfile() { Name = "Nuovo profilo" };
        vm.Profiles.Add( prof );
        vm.SelectedProfile = prof;
    }

    /// <summary>Elimina profilo</summary>
    private void Profiles_Delete_Click( object sender, RoutedEventArgs e )
    {
        if( DataContext is MainViewModel vm == false ) return;
        
        if( vm.SelectedProfile == null ) return;
        
        var removed = vm.SelectedProfile;
        vm.Profiles.Remove( removed );
        
        // If auto-connect pointed at the removed profile, it moves to the first remaining one, or
        // to null when the list is now empty.
        if( vm.AutoConnectProfileId == removed.Id )
            vm.AutoConnectProfileId = vm.Profiles.FirstOrDefault()?.Id;
        vm.SelectedProfile = vm.Profiles.FirstOrDefault();
    }

    /// <summary>Decifra i dati del profilo selezionato e carica la password nel PasswordBox.</summary>
    private void ProfilesList_SelectionChanged( object sender, SelectionChangedEventArgs e )
    {
        // With no view model or selection, the password box is cleared, so the previous profile's
        // password does not stay visible.
        if( DataContext is not MainViewModel vm || vm.SelectedProfile == null )
        {
            PwdBox.Password = string.Empty;
            return;
        }

        var p = vm.SelectedProfile;

        // Dati in chiaro per l'utente
        p.FtpHost = string.IsNullOrEmpty(p.EncryptedHost)
            ? ""
            : CryptoService.Unprotect(p.EncryptedHost);

        // An empty stored port gives 21, and so does unprotected text that is not an integer:
        // "2121" gives 2121, while "abc" gives 21.
        p.FtpPort = string.IsNullOrEmpty(p.EncryptedPort)
            ? 21
            : int.TryParse(CryptoService.Unprotect(p.EncryptedPort), out var port) ? port : 21;

        p.FtpUsername = string.IsNullOrEmpty(p.EncryptedUsername)
            ? ""
            : CryptoService.Unprotect(p.EncryptedUsername);

        // A missing remote path defaults to "/" rather than to an empty string.
        p.DefaultRemotePath = string.IsNullOrEmpty(p.EncryptedDefaultRemotePath)
            ? "/"
            : CryptoService.Unprotect(p.EncryptedDefaultRemotePath);
        
        // Password
        PwdBox.Password = string.IsNullOrEmpty(p.EncryptedPassword)
            ? ""
            : CryptoService.Unprotect(p.EncryptedPassword);
    }
    
    /// <summary>
    /// Salvando i dati del profilo nascondendo i dati sensibili
    /// </summary>
    private void Profiles_Save_Click( object sender, RoutedEventArgs e )
    {
        // Copies the editable fields of the selected profile into their protected forms, then
        // persists the whole profile list.
        if( DataContext is MainViewModel vm == false ) return;
        
        // Aggiorna il profilo selezionato
        if( vm.SelectedProfile != null )
        {
            var p = vm.SelectedProfile;

            // The password is read from the PasswordBox, because it is not kept in a plain profile
            // field.
            if( FindName( "PwdBox" ) is PasswordBox pwd )
                p.EncryptedPassword = CryptoService.Protect( pwd.Password );

            p.EncryptedHost = CryptoService.Protect(p.FtpHost ?? "");
            // Port 0 is stored as "21", which matches the default the selection handler uses when
            // reading it back.
            p.EncryptedPort = CryptoService.Protect(p.FtpPort == 0 ? "21" : p.FtpPort.ToString());
            p.EncryptedUsername = CryptoService.Protect(p.FtpUsername ?? "");
            p.EncryptedDefaultRemotePath = CryptoService.Protect(p.DefaultRemotePath ?? "/");
        }

        // Runs even with no profile selected, so list changes such as adds and deletes are still
        // saved.
        vm.SaveProfiles();
    }
    #endregion

    #region Sorting Actions
    /// <summary>
    /// A custom sort is possible only when the view is a ListCollectionView; any other view type is
    /// left unsorted.
    /// </summary>
    private void ApplySort( string sortBy, ListSortDirection direction )
    {
        if( DataContext is MainViewModel vm == false ) return;
        
        if( vm.ItemsView is ListCollectionView lcv )
            lcv.CustomSort = new FtpItemComparer( sortBy, direction );
    }

    /// <summary>
    /// The header's Tag names the sort key, with "Name" when no Tag is set. Clicking Size twice
    /// gives Ascending and then Descending, and clicking Name next gives Ascending.
    /// _lastHeaderClicked starts as null, so the first click is ascending whatever direction the
    /// constructor loaded.
    /// </summary>
    private void GridViewColumnHeader_Click( object sender, RoutedEventArgs e )
    {
        if( e.OriginalSource is not GridViewColumnHeader header ) return;  
        var sortBy = header.Tag as string ?? "Name"; // la colonna della header attiva

        if (ReferenceEquals(_lastHeaderClicked, header))
            _lastDirection = ( _lastDirection == ListSortDirection.Ascending ) ? ListSortDirection.Descending : ListSortDirection.Ascending;
        else
            _lastDirection = ListSortDirection.Ascending;

        _lastHeaderClicked = header;
        ApplySort(sortBy, _lastDirection);
    }
    #endregion
    /// <summary>Trova l'item (FtpItem) sotto il drop point, risalendo dal visual tree.</summary>
    private FtpItem? GetItemUnderMouse( System.Windows.Controls.ListView list, DragEventArgs e )
    {
        // Hit-tests at the pointer position and climbs to the containing row; empty space, or a
        // row whose DataContext is not an FtpItem, gives null.
        var pt = e.GetPosition( list );
        var ht = VisualTreeHelper.HitTest( list, pt );
        if( ht?.VisualHit == null ) return null;

        var li = FindAncestor<System.Windows.Controls.ListViewItem>(ht.VisualHit);
        return li?.DataContext as FtpItem;
    }
    
    /// <summary>Restituisce gli FtpItem selezionati nella ListView (escludendo « . » e « .. »).</summary>
    private static List<FtpItem> GetSelectedFtpItems( System.Windows.Controls.ListView list )
    {
        // OfType drops non-FtpItem entries. "." and ".." are excluded, so the parent row is never
        // dragged, moved or prepared.
        return list.SelectedItems.OfType<FtpItem>()
            .Where( it => it != null && it.Name != "." && it.Name != ".." )
            .ToList();
    }

    #region Drag and Drop
    /// <summary>
    /// Drop handler (cartelle, internal or external)
    /// </summary>
    private async void FileList_Drop( object sender, DragEventArgs e )
    {
        if( sender is not System.Windows.Controls.ListView list )
        {
            e.Handled = true;
            return;
        }

        if( DataContext is not MainViewModel vm )
        {
            e.Handled = true;
            return;
        }

        // Drag interno (FTP to FTP)
        if( e.Data.GetDataPresent(DragFormatInternalItems))
        {   
            var ftpItems = e.Data.GetData(DragFormatInternalItems) as List<FtpItem>;
            // Moves only when the drop lands on a folder row other than "."; "." itself, files and
            // empty space do nothing, but the event is still marked handled.
            var under    = GetItemUnderMouse( list, e );

            // Se l'item target è una cartella che non sia ".", sposta gli item in quella cartella
            if( ftpItems != null && ftpItems.Count > 0 && under != null && under.IsDirectory && under.Name != "." )
            {
                // Gestione "..": risali
                if( under.Name == ".." )
                    await vm.MoveItemsToParent(ftpItems);
                else
                    await vm.MoveItemsIntoFolder(ftpItems, under);
            }
            e.Handled = true;
            return;
        }

        // Drag esterno (Windows to FTP)
        if( e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            // Explorer paths can name files or folders; both upload calls get the array unchanged.
            var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if( paths != null && paths.Length > 0 )
            {
                // se sopra una cartella valida: upload nella cartella
                var under = GetItemUnderMouse( list, e );
                // A real folder row receives the upload; anything else, including "." and "..",
                // uploads into the current path.
                if( under != null && under.IsDirectory && under.Name != "." && under.Name != ".." )
                    await vm.UploadFilesIntoFolder( paths, under );
                else
                    await vm.UploadFiles( paths );
            }

            e.Handled = true;
            return;
        }

        // Data in other formats is ignored, but the drop is still marked handled.
        e.Handled = true;
    }
    #endregion
    #region FileLogView

    /// <summary>
    /// Set once the date combo boxes are filled; Filter_Changed waits for it, and InitDatePickers
    /// uses it to run only once.
    /// </summary>
    private bool _datePickerInitialized;

    private void LoadFileLog()
    {
        // Crea effettivamente i ComboBox quando il tab File Log diventa visibile.
        ApplyLogFilter();
    }

    /// <summary>
    /// Reads lines laid out as "[timestamp] [DIRECTION] message". The first bracket pair must hold
    /// a yyyy-MM-dd HH:mm:ss timestamp, and the second holds the trimmed direction; the rest is the
    /// trimmed message. Any mismatch or exception gives null, so the line is skipped.
    /// </summary>
    private static TransferLogEntry? ParseLogLine( string line )
    {
        try
        {
            // The bracketed timestamp alone is 21 characters, so anything shorter than 22 cannot
            // also carry a direction.
            if( line.Length < 22 ) return null;
            var i1 = line.IndexOf( '[' );
            var i2 = line.IndexOf( ']' );
            if( i1 < 0 || i2 < 0 ) return null;
            if( !DateTime.TryParseExact( line.Substring( i1 + 1, i2 - i1 - 1 ),
                    "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var ts ) )
                return null;

            var i3 = line.IndexOf( '[', i2 + 1 );
            // When no second '[' exists, i3 is -1 and the search starts at 0; the check below then
            // rejects the line.
            var i4 = line.IndexOf( ']', i3 + 1 );
            if( i3 < 0 || i4 < 0 ) return null;
            var dir = line.Substring( i3 + 1, i4 - i3 - 1 ).Trim();
            var msg = line.Substring( i4 + 1 ).Trim();

            return new TransferLogEntry { Timestamp = ts, Direction = dir, Message = msg };
        }
        catch { return null; }
    }
    
    /// <summary>
    /// Writes the same layout that ParseLogLine reads, with the full date, so copied lines can be
    /// parsed again. An empty selection leaves the clipboard untouched.
    /// </summary>
    private void FileLogList_CopySelected_Click( object sender, RoutedEventArgs e )
    {
        var lines = FileLogList.SelectedItems
            .OfType<TransferLogEntry>()
            .Select( x => $"[{x.Timestamp:yyyy-MM-dd HH:mm:ss}] [{x.Direction}] {x.Message}" );
        var all = string.Join( Environment.NewLine, lines );
        if( !string.IsNullOrEmpty( all ) )
            Clipboard.SetText( all );
    }

    private void BtnFiltri_Click( object sender, RoutedEventArgs e )
    {
        FilterPopup.IsOpen = !FilterPopup.IsOpen;
    }

    private void FilterPopup_Closed( object sender, EventArgs e )
    {
    }

    private void FilterClose_Click( object sender, RoutedEventArgs e )
    {
        FilterPopup.IsOpen = false;
    }

    private void Filter_Changed( object sender, EventArgs e )
    {
        // Filter events can fire while the XAML loads, before the combo boxes have items; those
        // are ignored.
        if( !_datePickerInitialized ) return; // evita NRE sul filtro se utilizzato prima del caricamento
        ApplyLogFilter();
    }

    /// <summary>Inizializza i ComboBox datetime con valori ammessi (serve farlo dopo il "layout").</summary>
    private void InitDatePickers()
    {
        if( _datePickerInitialized ) return;
        // The flag is set before any SelectedIndex is assigned. A selection change here calls
        // ApplyLogFilter, which calls InitDatePickers again, and the early return above stops that
        // from recursing.
        _datePickerInitialized = true;

        // Years run from 2020 to two years after the current one (count Year − 2020 + 3). Each
        // list starts with "--", meaning no value.
        var years  = Enumerable.Range( 2020, DateTime.Now.Year - 2020 + 3 ).Select( y => y.ToString() ).ToList();
        years.Insert(0, "--");
        var months = Enumerable.Range( 1, 12 ).Select( m => m.ToString( "D2" ) ).ToList();
        months.Insert(0, "--");
        // Every month offers 31 days. Impossible combinations, such as the 31st of a 30-day month,
        // fail to parse, and that bound becomes null.
        var days   = Enumerable.Range( 1, 31 ).Select( d => d.ToString( "D2" ) ).ToList();
        days.Insert(0, "--");
        var hours  = Enumerable.Range( 0, 24 ).Select( h => h.ToString( "D2" ) ).ToList();
        hours.Insert(0, "--");
        var mins   = Enumerable.Range( 0, 60 ).Select( m => m.ToString( "D2" ) ).ToList();
        mins.Insert(0, "--");

        // From and To combos share the same list instances; index 0 selects "--", so both bounds
        // start unset.
        CbFromYear.ItemsSource  = years;  CbFromYear.SelectedIndex  = 0; // -- (Nessuna data)
        CbFromMonth.ItemsSource = months; CbFromMonth.SelectedIndex = 0;
        CbFromDay.ItemsSource   = days;   CbFromDay.SelectedIndex   = 0;
        CbFromHour.ItemsSource  = hours;  CbFromHour.SelectedIndex  = 0;
        CbFromMin.ItemsSource   = mins;   CbFromMin.SelectedIndex   = 0;

        CbToYear.ItemsSource    = years;  CbToYear.SelectedIndex    = 0;
        CbToMonth.ItemsSource   = months; CbToMonth.SelectedIndex   = 0;
        CbToDay.ItemsSource     = days;   CbToDay.SelectedIndex     = 0;
        CbToHour.ItemsSource    = hours;  CbToHour.SelectedIndex    = 0;
        CbToMin.ItemsSource     = mins;   CbToMin.SelectedIndex     = 0;
    }

    /// <summary>
    /// Has no initialization guard of its own; ApplyLogFilter calls InitDatePickers first.
    /// </summary>
    private void FilterDateTime_Changed( object sender, SelectionChangedEventArgs e ) => ApplyLogFilter();

    /// <summary>
    /// Year, month and day are required; "--" in any of them means no lower bound. A missing hour
    /// or minute becomes 00, so picking only a day starts the range at 00:00 of that day.
    /// </summary>
    private DateTime? ReadDateTimeFrom()
    {
        var y = CbFromYear.SelectedItem as string;
        var mo = CbFromMonth.SelectedItem as string;
        var d = CbFromDay.SelectedItem as string;
        var h = CbFromHour.SelectedItem as string ?? "00";
        var mi = CbFromMin.SelectedItem as string ?? "00";

        if( y == "--" || mo == "--" || d == "--" ) return null; // Se l'utente ha selezionato "--" la data non è valida!
        if (h == "--") h = "00";
        if (mi == "--") mi = "00";

        var s = $"{y}-{mo}-{d} {h}:{mi}";
        return DateTime.TryParseExact( s, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt ) ? dt : null;
    }

    /// <summary>
    /// Upper bound defaults to the end of the day, 23:59. Seconds are fixed at 59, so hour 14 and
    /// minute 30 give 14:30:59, which includes every entry within that minute.
    /// </summary>
    private DateTime? ReadDateTimeTo()
    {
        var y = CbToYear.SelectedItem as string;
        var mo = CbToMonth.SelectedItem as string;
        var d = CbToDay.SelectedItem as string;
        var h = CbToHour.SelectedItem as string ?? "23";
        var mi = CbToMin.SelectedItem as string ?? "59";

        if( y == "--" || mo == "--" || d == "--" ) return null;
        if (h == "--") h = "23";
        if (mi == "--") mi = "59";

        var s = $"{y}-{mo}-{d} {h}:{mi}:59";
        return DateTime.TryParseExact( s, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt ) ? dt : null;
    }

    /// <summary>
    /// Index 0 is "--" in every combo, so both date bounds read as null afterwards.
    /// </summary>
    private void FilterResetDate_Click( object sender, RoutedEventArgs e )
    {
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
    
    /// <summary>
    /// Clears the dates and the text, and re-checks all eight type boxes, so every known direction
    /// is shown again.
    /// </summary>
    private void FilterResetAll_Click( object sender, RoutedEventArgs e )
    {
        FilterResetDate_Click( sender, e );
        FilterText.Text = string.Empty;

        foreach (var cb in new[] { FilterInfo, FilterUp, FilterDown, FilterMove, FilterDel, FilterErr, FilterDebug, FilterWarn })
            cb.IsChecked = true;
    }

    /// <summary>Applica i filtri selezionati alla lista delle transazioni/log.</summary>
    private void ApplyLogFilter()
    {
        // Guards calls that arrive before the named list exists.
        if( FileLogList == null ) return;
        InitDatePickers();

        var path = LogManager.LogFilePath;
        // A missing log file leaves the current list as it is.
        if( !File.Exists( path ) ) return;

        try
        {
            var lines = File.ReadAllLines( path, Encoding.UTF8 );
            var parsed = new List<TransferLogEntry>();
            // Only the last 2000 lines are parsed, newest first: 5000 lines give a cutoff of 3000,
            // and indexes 4999 down to 3000 are read, so the list shows the newest entries at the
            // top.
            var cutoff = Math.Max( 0, lines.Length - 2000 );
            for( var i = lines.Length - 1; i >= cutoff; i-- )
            {
                var line = lines[i];
                if( string.IsNullOrWhiteSpace( line ) ) continue;
                var entry = ParseLogLine( line );
                if( entry != null ) parsed.Add( entry );
            }

            // Case-insensitive, so "info" in the file matches INFO. The error box admits both
            // "ERR" and "ERROR"; with every box unchecked, the list ends up empty.
            var activeTypes = new HashSet<string>( StringComparer.OrdinalIgnoreCase );
            if( FilterInfo.IsChecked    == true ) activeTypes.Add( "INFO" );
            if( FilterUp.IsChecked      == true ) activeTypes.Add( "UP" );
            if( FilterDown.IsChecked    == true ) activeTypes.Add( "DOWN" );
            if( FilterMove.IsChecked    == true ) activeTypes.Add( "MOVE" );
            if( FilterDel.IsChecked     == true ) activeTypes.Add( "DEL" );
            if( FilterErr.IsChecked     == true ) { activeTypes.Add( "ERR" ); activeTypes.Add("ERROR"); }
            if( FilterDebug.IsChecked   == true ) activeTypes.Add( "DEBUG" );
            if( FilterWarn.IsChecked    == true ) activeTypes.Add( "WARN" );

            var dtFrom = ReadDateTimeFrom();
            var dtTo   = ReadDateTimeTo();
            var txt    = FilterText.Text?.Trim();

            var filtered = parsed.Where( en =>
            {
                // Entries whose direction has no checkbox are never shown, whatever the other
                // filters say.
                if( !activeTypes.Contains( en.Direction ) ) return false;
                // Both bounds are inclusive: an entry stamped exactly at dtFrom or at dtTo is
                // kept.
                if( dtFrom.HasValue && en.Timestamp < dtFrom.Value ) return false;
                if( dtTo.HasValue   && en.Timestamp > dtTo.Value ) return false;
                // Text is a case-insensitive substring match against the message only, not the
                // direction or timestamp; blank text disables it.
                if( !string.IsNullOrEmpty( txt ) &&
                    en.Message.IndexOf( txt, StringComparison.OrdinalIgnoreCase ) < 0 ) return false;
                return true;
            } ).ToList();

            FileLogList.ItemsSource = filtered;
        }
        catch( Exception ex )
        {
            // il log non si legge: l'errore prende il posto della lista
            FileLogList.ItemsSource = new[] { new TransferLogEntry { Timestamp = DateTime.Now, Direction = "ERROR", Message = $"Impossibile leggere il log: {ex.Message}" } };
        }
    }

    #endregion
}
