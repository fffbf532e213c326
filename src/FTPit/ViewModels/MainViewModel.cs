/*
 * Loads the saved configuration and profiles at construction, connects to an FTP server with a
 * profile's decrypted settings, and keeps Items, shown through a sorted and search-filtered view,
 * in step with the remote folder at CurrentPath. Uploads, folder creation, downloads, renames,
 * deletes, moves and editor saves all go through the one FtpService held in _ftp. They log to the
 * session list and the log file through AddLog and set the mascot expression, and most reload the
 * listing with LoadAsync afterwards. Settings properties write straight into the shared AppConfig
 * and save it on every change. Connected and IsNavigating gate the transfer commands through
 * CanTransfer. A few coded toggles, stored encrypted in the config, switch a mascot and a rotating
 * accent color.
 */
using FTPit.Helpers;
using FTPit.Models;
using FTPit.Services;
using FTPit.Views;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

namespace FTPit.ViewModels
{
    /// <summary>
    /// Cuore dell'applicazione: tutte le skin della finestra principale lo usano come DataContext.
    /// Tiene config, profili, connessione FTP, lista remota e log di sessione.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged
    {
        // Cartella temporanea condivisa: le finestre la svuotano in CleanupTemp()
        private static readonly string TempFolder = Path.Combine(Path.GetTempPath(), "FTPit");

        private readonly ConfigService _configService = new ConfigService();
        private readonly ShareLinkService _shareLinkService = new ShareLinkService();
        /// <summary>
        /// Loaded once in the constructor and shared by every setting property; SaveSetting,
        /// SaveProfiles and ToggleSecretMode all save this same object as a whole.
        /// </summary>
        private readonly AppConfig _config;
        /// <summary>
        /// Decrypted from the config once; ToggleSecretMode flips its flags in place and
        /// re-encrypts the whole object.
        /// </summary>
        private readonly SecretModes _secretModes;

        /// <summary>
        /// Null until a connection test succeeds; every remote method returns early while it is
        /// null. Upload and editor code copy it into a local first, so an operation keeps using the
        /// service it started with even if ConnectAsync replaces this field meanwhile.
        /// </summary>
        private FtpService? _ftp;
        /// <summary>
        /// Host of the current connection, used only to build share links.
        /// </summary>
        private string _host = "";
        private FtpProfile? _selectedProfile;
        private string? _autoConnectProfileId;
        private bool _connected;
        private bool _isNavigating;
        private bool _isOpeningEditor;
        private string _currentPath = "/";
        private string _searchText = "";
        private string _mascotExpression = "";
        private DispatcherTimer? _mascotTimer;
        private DispatcherTimer? _rainbowTimer;
        private double _rainbowHue;

        public event PropertyChangedEventHandler? PropertyChanged;

        public ObservableCollection<FtpProfile> Profiles { get; }
        public ObservableCollection<FtpItem> Items { get; } = new ObservableCollection<FtpItem>();
        public ICollectionView ItemsView { get; }
        public ObservableCollection<TransferLogEntry> Logs { get; } = new ObservableCollection<TransferLogEntry>();

        public RelayCommand ConnectToProfileCmd { get; }
        public RelayCommand UploadCmd { get; }
        public RelayCommand UploadFolderCmd { get; }
        public RelayCommand CreateFolderCmd { get; }

        public MainViewModel()
        {
            _config = _configService.Load();
            LogManager.EnsureLogFileExists();

            Profiles = new ObservableCollection<FtpProfile>(_config.Profiles);
            // Set after Profiles exists, because the setter marks IsAuto on each profile.
            AutoConnectProfileId = _config.AutoConnectProfileId;
            SelectedProfile = Profiles.FirstOrDefault();
            // Read here, before the rainbow check at the end of the constructor uses it.
            _secretModes = LoadSecretModes();

            // The skins bind to this default view; sorting uses a custom comparer seeded from the
            // saved column and direction, where any stored direction other than "Descending" sorts
            // ascending.
            ItemsView = CollectionViewSource.GetDefaultView(Items);
            ((ListCollectionView)ItemsView).CustomSort = new FtpItemComparer(_config.DefaultSortColumn,
                DefaultSortDirection == "Descending" ? ListSortDirection.Descending : ListSortDirection.Ascending);
            // ".." always passes the filter, so the user can still leave a folder while searching;
            // otherwise the search is a case-insensitive substring match, e.g. "LOG" keeps
            // "ftpit.log".
            ItemsView.Filter = o => o is FtpItem it && (it.Name == ".." || string.IsNullOrEmpty(SearchText)
                || it.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase));

            // CanExecute accepts only FtpProfile parameters, which the execute delegate then
            // casts.
            ConnectToProfileCmd = new RelayCommand(async p => await ConnectAsync((FtpProfile)p), p => p is FtpProfile);
            // These three commands are enabled only while connected and not loading a listing.
            UploadCmd = new RelayCommand(async _ =>
            {
                var dlg = new OpenFileDialog { Multiselect = true, Title = "Carica file…" };
                if (dlg.ShowDialog() == true)
                    await UploadFiles(dlg.FileNames);
            }, CanTransfer);
            // A chosen folder goes through the same UploadFiles path, where it is zipped before
            // upload.
            UploadFolderCmd = new RelayCommand(async _ =>
            {
                using var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = "Carica cartella (zip)…" };
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    await UploadFiles(new[] { dlg.SelectedPath });
            }, CanTransfer);
            CreateFolderCmd = new RelayCommand(async _ => await CreateFolderAsync(), CanTransfer);

            // Starts the rotating accent at launch when that mode was saved as on.
            if (_secretModes.RainbowAccent)
                UpdateRainbow();

            // The connection is not awaited, so it runs after construction; any dialog it shows
            // may have no owner, because Owner stays null until the main window is loaded.
            var auto = Profiles.FirstOrDefault(p => p.Id == AutoConnectProfileId);
            if (_config.AutoConnectOnStartup && auto != null)
                _ = ConnectAsync(auto);
        }

        #region Proprietà

        public FtpProfile? SelectedProfile
        {
            get => _selectedProfile;
            set { _selectedProfile = value; OnPropertyChanged(); }
        }

        public string? AutoConnectProfileId
        {
            get => _autoConnectProfileId;
            // A change updates IsAuto on every profile at once, but reaches the config file only
            // through SaveProfiles.
            set
            {
                _autoConnectProfileId = value;
                RefreshAutoFlags();
                OnPropertyChanged();
            }
        }

        public bool Connected
        {
            get => _connected;
            // Both this setter and IsNavigating's re-raise CanExecuteChanged, because CanTransfer
            // reads these two values.
            private set { _connected = value; OnPropertyChanged(); RaiseTransferCanExecute(); }
        }

        public bool IsNavigating
        {
            get => _isNavigating;
            private set { _isNavigating = value; OnPropertyChanged(); RaiseTransferCanExecute(); }
        }

        public bool IsOpeningEditor
        {
            get => _isOpeningEditor;
            private set { _isOpeningEditor = value; OnPropertyChanged(); }
        }

        public string CurrentPath
        {
            get => _currentPath;
            set { _currentPath = value; OnPropertyChanged(); }
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                // Null becomes empty, and every change re-runs the ItemsView filter.
                _searchText = value ?? "";
                OnPropertyChanged();
                ItemsView.Refresh();
            }
        }

        // Impostazioni: ogni modifica viene salvata subito nella config
        public string DefaultDownloadFolder
        {
            get => _config.DefaultDownloadFolder ?? "";
            // SaveSetting saves the whole config and raises PropertyChanged under this property's
            // name, through CallerMemberName.
            set { _config.DefaultDownloadFolder = value; SaveSetting(); }
        }

        public bool ShowLogPanel
        {
            get => _config.ShowLogPanel;
            set { _config.ShowLogPanel = value; SaveSetting(); }
        }

        public bool StartFullscreen
        {
            get => _config.StartFullscreen;
            set { _config.StartFullscreen = value; SaveSetting(); }
        }

        public string DefaultSortDirection
        {
            // A missing direction reads as "Ascending".
            get => _config.DefaultSortDirection ?? "Ascending";
            set { _config.DefaultSortDirection = value; SaveSetting(); }
        }

        public string? AccentColor
        {
            get => _config.AccentColor;
            set
            {
                // Applied before saving; a blank value restores the theme palette in
                // ApplyConfiguredAccent. While rainbow mode runs, the next timer tick overrides
                // it.
                _config.AccentColor = value;
                ApplyConfiguredAccent();
                SaveSetting();
            }
        }

        public bool ClaudeMascotActive => _secretModes.ClaudeMascot;

        /// <summary>"Happy" dopo un'operazione riuscita, "Alert" dopo un errore, "" a riposo.</summary>
        public string MascotExpression
        {
            get => _mascotExpression;
            private set { _mascotExpression = value; OnPropertyChanged(); }
        }

        #endregion

        #region Connessione e navigazione

        /// <summary>
        /// Decrypts the profile fields, tests a new FtpService, and only on success replaces _ftp
        /// and _host, marks the view model connected and lists the profile's start folder.
        /// </summary>
        private async Task ConnectAsync(FtpProfile profile)
        {
            string host, user, pass, path;
            int port;
            try
            {
                host = Decrypt(profile.EncryptedHost, "");
                // An empty field falls back to "21", and text that is not a number also gives 21,
                // e.g. "abc" gives 21.
                port = int.TryParse(Decrypt(profile.EncryptedPort, "21"), out var p) ? p : 21;
                user = Decrypt(profile.EncryptedUsername, "");
                pass = Decrypt(profile.EncryptedPassword, "");
                path = Decrypt(profile.EncryptedDefaultRemotePath, "/");
            }
            catch (Exception ex)
            {
                // Any decryption failure stops here, before a connection is attempted.
                Fail($"Impossibile leggere i dati del profilo {profile.Name}", ex);
                return;
            }

            var ftp = new FtpService(host, port, user, pass, profile.Passive, profile.UseTls, path);
            if (!await ftp.TestAsync())
            {
                Connected = false;
                AddLog("ERROR", $"Connessione a {host}:{port} ({profile.Name}) non riuscita");
                SetMascot("Alert");
                GenericDialog.Info(Owner, "Connessione",
                    $"Impossibile connettersi a {host}:{port}.\nVerifica host, porta, utente, password e TLS del profilo \"{profile.Name}\".");
                return;
            }

            _ftp = ftp;
            _host = host;
            Connected = true;
            // The start folder is normalized, e.g. "pub//files/" becomes "/pub/files".
            CurrentPath = NormalizeFtpPath(path);
            await LoadAsync();
            AddLog("INFO", $"Connesso a {host}:{port} come {user} ({profile.Name})");
        }

        /// <summary>
        /// Replaces Items with the listing of CurrentPath. IsNavigating stays true meanwhile, which
        /// disables the transfer commands. With askOnError false a failure is logged without a
        /// dialog.
        /// </summary>
        public async Task LoadAsync(bool askOnError = true)
        {
            if (_ftp == null) return;
            IsNavigating = true;
            try
            {
                var list = await _ftp.ListAsync(CurrentPath);
                Items.Clear();
                foreach (var item in list)
                    Items.Add(item);
            }
            catch (Exception ex)
            {
                // della cartella che non si legge resta solo "..", per tornare indietro
                Items.Clear();
                // At the root no ".." is added, since the parent of "/" is "/" again.
                if (CurrentPath != "/")
                    Items.Add(new FtpItem { Name = "..", FullPath = NormalizeFtpPath(CurrentPath + "/.."), IsDirectory = true });
                Fail($"Impossibile leggere la cartella {CurrentPath}", ex, askOnError);
            }
            finally
            {
                IsNavigating = false;
            }
        }

        public async Task GoUpAsync()
        {
            // Resolved as text only: "/a/b" becomes "/a", and "/" stays "/".
            CurrentPath = NormalizeFtpPath(CurrentPath + "/..");
            await LoadAsync();
        }

        /// <summary>Percorso FTP assoluto: "/" iniziale, niente doppie barre, "." e ".." risolti.</summary>
        public static string NormalizeFtpPath(string path)
        {
            // Segments are pushed and popped as on a stack, and ".." at the root is dropped.
            // Example: "a\b/./../c//" splits into a, b, ., .., c and gives "/a/c"; null or ""
            // gives "/".
            var stack = new List<string>();
            foreach (var seg in (path ?? "").Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (seg == ".") continue;
                if (seg == "..")
                {
                    if (stack.Count > 0) stack.RemoveAt(stack.Count - 1);
                    continue;
                }
                stack.Add(seg);
            }
            return "/" + string.Join("/", stack);
        }

        #endregion

        #region Trasferimenti

        public Task UploadFiles(string[] paths) => UploadIntoAsync(paths, CurrentPath);

        public Task UploadFilesIntoFolder(string[] paths, FtpItem folder) => UploadIntoAsync(paths, folder.FullPath);

        /// <summary>
        /// Each path is handled on its own: a failure is reported and the loop goes on with the
        /// next one. Share links of the successful uploads are collected, and the listing is
        /// reloaded at the end even if every upload failed.
        /// </summary>
        private async Task UploadIntoAsync(string[] paths, string remoteFolder)
        {
            var ftp = _ftp;
            if (ftp == null) return;
            var links = new List<string>();
            foreach (var path in paths)
            {
                try
                {
                    // una cartella viene compressa e caricata come zip
                    string local = Directory.Exists(path) ? ZipFolder(path) : path;
                    if (!await ftp.UploadAsync(remoteFolder, local))
                        throw new IOException("il server non ha accettato il file");
                    // The remote name is the local file name, so a folder "docs" arrives as
                    // "docs.zip"; TrimEnd avoids a double slash when the target is "/".
                    string remote = remoteFolder.TrimEnd('/') + "/" + Path.GetFileName(local);
                    AddLog("UP", $"{local} -> {remote} ({new FileInfo(local).Length} byte)");
                    links.Add(ShareLink(remote));
                }
                catch (Exception ex)
                {
                    Fail($"Caricamento di {Path.GetFileName(path)} non riuscito", ex);
                }
            }

            if (links.Count > 0)
            {
                SetMascot("Happy");
                if (_config.AutoCopyLinkOnUpload)
                    Clipboard.SetText(string.Join(Environment.NewLine, links));
            }
            await LoadAsync();
        }

        private static string ZipFolder(string folder)
        {
            // The zip is named after the folder and placed in the shared temp folder. An earlier
            // zip of the same name is deleted first, since CreateFromDirectory throws if the
            // target file exists.
            Directory.CreateDirectory(TempFolder);
            string zip = Path.Combine(TempFolder, new DirectoryInfo(folder).Name + ".zip");
            if (File.Exists(zip)) File.Delete(zip);
            ZipFile.CreateFromDirectory(folder, zip);
            return zip;
        }

        private async Task CreateFolderAsync()
        {
            if (_ftp == null) return;
            string? name = GenericDialog.Input(Owner, "Crea cartella", "Nome della nuova cartella:");
            // Cancelled or blank input does nothing. The name is trimmed and appended to
            // CurrentPath, e.g. " img " in "/pub" gives "/pub/img".
            if (string.IsNullOrWhiteSpace(name)) return;

            string full = CurrentPath.TrimEnd('/') + "/" + name.Trim();
            try
            {
                await _ftp.MakeDirectoryAsync(full);
                AddLog("INFO", $"Cartella creata: {full}");
                SetMascot("Happy");
            }
            catch (Exception ex)
            {
                Fail($"Impossibile creare la cartella {full}", ex);
            }
            await LoadAsync();
        }

        public async Task Download(FtpItem item)
        {
            if (_ftp == null) return;
            string folder = DefaultDownloadFolder;
            string local;
            // A save dialog appears when the setting asks for one or when the default folder does
            // not exist; otherwise the file goes straight into that folder under its remote name,
            // replacing any file already there.
            if (_config.PromptOnDownload || !Directory.Exists(folder))
            {
                var dlg = new SaveFileDialog { FileName = item.Name, Title = "Scarica" };
                if (Directory.Exists(folder)) dlg.InitialDirectory = folder;
                if (dlg.ShowDialog() != true) return;
                local = dlg.FileName;
            }
            else
            {
                local = Path.Combine(folder, item.Name);
            }

            try
            {
                if (File.Exists(local)) File.Delete(local);   // DownloadAsync riprenderebbe il file esistente
                await _ftp.DownloadAsync(item.FullPath, local);
                AddLog("DOWN", $"{item.FullPath} -> {local}");
                SetMascot("Happy");
            }
            catch (Exception ex)
            {
                Fail($"Download di {item.Name} non riuscito", ex);
            }
        }

        /// <summary>Scarica i file nella cartella temporanea per il trascinamento verso Esplora risorse.</summary>
        public async Task<IList<string>> PrepareFilesForDragAsync(List<FtpItem> items)
        {
            var result = new List<string>();
            // Holds only the files that downloaded, so it is empty when not connected or when
            // every download failed.
            if (_ftp == null) return result;
            foreach (var item in items)
            {
                try
                {
                    result.Add(await DownloadFreshCopyAsync(_ftp, item));
                }
                catch (Exception ex)
                {
                    // la finestra ripiega sul trascinamento interno: nessuna finestra di errore
                    Fail($"Impossibile preparare {item.Name} per il trascinamento", ex, false);
                }
            }
            return result;
        }

        // DownloadAsync riprende un file esistente: per una copia fresca lo si cancella prima
        private static async Task<string> DownloadFreshCopyAsync(FtpService ftp, FtpItem item)
        {
            Directory.CreateDirectory(TempFolder);
            // The local copy takes the item's name inside the shared temp folder that ZipFolder
            // also writes to.
            string local = Path.Combine(TempFolder, item.Name);
            if (File.Exists(local)) File.Delete(local);
            await ftp.DownloadAsync(item.FullPath, local);
            return local;
        }

        #endregion

        #region Operazioni sui file e link

        public async Task Rename(FtpItem item)
        {
            if (_ftp == null) return;
            string? name = GenericDialog.Input(Owner, "Rinomina", $"Nuovo nome per {item.Name}:", item.Name);
            // Cancelling, blank input or an unchanged name does nothing.
            if (string.IsNullOrWhiteSpace(name) || name.Trim() == item.Name) return;

            // The new name replaces the last segment: "/pub/a.txt" renamed to "b.txt" gives
            // "/pub/a.txt/../b.txt", which resolves to "/pub/b.txt".
            string target = NormalizeFtpPath(item.FullPath + "/../" + name.Trim());
            try
            {
                await _ftp.RenameAsync(item.FullPath, target);
                AddLog("MOVE", $"{item.FullPath} -> {target}");
                SetMascot("Happy");
            }
            catch (Exception ex)
            {
                Fail($"Impossibile rinominare {item.Name}", ex);
            }
            await LoadAsync();
        }

        public async Task Delete(FtpItem item)
        {
            if (_ftp == null) return;
            string what = item.IsDirectory ? $"la cartella {item.Name} e tutto il suo contenuto" : $"il file {item.Name}";
            // Nothing is deleted unless the user confirms, and the wording differs for
            // directories.
            if (!GenericDialog.Confirm(Owner, "Elimina", $"Eliminare {what}?")) return;

            try
            {
                await _ftp.DeleteAsync(item.FullPath);
                AddLog("DEL", item.FullPath);
                SetMascot("Happy");
            }
            catch (Exception ex)
            {
                Fail($"Impossibile eliminare {item.Name}", ex);
            }
            await LoadAsync();
        }

        public Task MoveItemsIntoFolder(List<FtpItem> items, FtpItem folder) => MoveItemsAsync(items, folder.FullPath);

        /// <summary>
        /// At the root the parent is "/" itself, so every item there counts as already in place and
        /// is skipped.
        /// </summary>
        public Task MoveItemsToParent(List<FtpItem> items) => MoveItemsAsync(items, NormalizeFtpPath(CurrentPath + "/.."));

        private async Task MoveItemsAsync(List<FtpItem> items, string target)
        {
            if (_ftp == null || items.Count == 0) return;
            target = NormalizeFtpPath(target);
            // One confirmation covers the whole batch, and only when ConfirmOnMove is set.
            if (_config.ConfirmOnMove &&
                !GenericDialog.Confirm(Owner, "Sposta", $"Spostare {items.Count} elementi in {target}?"))
                return;

            foreach (var item in items)
            {
                string source = NormalizeFtpPath(item.FullPath);
                // già nella cartella di destinazione (o cartella trascinata su se stessa)
                if (source == target || NormalizeFtpPath(source + "/..") == target) continue;

                // Each item keeps its name under the target, e.g. "/a/x" into "/b" becomes "/b/x".
                // Items move one at a time, and a failure skips only that item.
                string dest = NormalizeFtpPath(target + "/" + item.Name);
                try
                {
                    await _ftp.RenameAsync(source, dest);
                    AddLog("MOVE", $"{source} -> {dest}");
                    SetMascot("Happy");
                }
                catch (Exception ex)
                {
                    Fail($"Impossibile spostare {item.Name}", ex);
                }
            }
            await LoadAsync();
        }

        /// <summary>
        /// Built from the path and the host of the current connection.
        /// </summary>
        private string ShareLink(string fullPath) => _shareLinkService.BuildPublicUrlFromPath(fullPath, _host);

        public void CopyLinkAction(FtpItem item)
        {
            string link = ShareLink(item.FullPath);
            Clipboard.SetText(link);
            AddLog("INFO", $"Link copiato: {link}");
        }

        public void OpenShareLinkAction(FtpItem item)
        {
            string link = ShareLink(item.FullPath);
            try
            {
                // The link opens with the shell's default handler.
                Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
                AddLog("INFO", $"Link aperto: {link}");
            }
            catch (Exception ex)
            {
                Fail($"Impossibile aprire il link {link}", ex);
            }
        }

        /// <summary>
        /// Downloads a fresh copy, reads it as UTF-8 and opens a non-modal editor. IsOpeningEditor
        /// is true only while the file is fetched and the window is created, not while the editor
        /// stays open.
        /// </summary>
        public async Task OpenInEditor(FtpItem item)
        {
            var ftp = _ftp;
            if (ftp == null) return;
            IsOpeningEditor = true;
            try
            {
                string local = await DownloadFreshCopyAsync(ftp, item);
                string text = File.ReadAllText(local, Encoding.UTF8);
                string folder = NormalizeFtpPath(item.FullPath + "/..");

                // The save callback writes the text back to the same temp file without a
                // byte-order mark and uploads it into the item's own folder, so the remote file is
                // replaced under its own name. Through the captured ftp, saves go to the server
                // the file came from even after a reconnect.
                var editor = new TextEditorWindow(item.Name, text, async newText =>
                {
                    File.WriteAllText(local, newText, new UTF8Encoding(false));
                    try
                    {
                        if (!await ftp.UploadAsync(folder, local))
                            throw new IOException("il server non ha accettato il file");
                    }
                    catch (Exception ex)
                    {
                        // l'editor avvisa l'utente e tiene le modifiche come non salvate
                        AddLog("ERROR", $"Salvataggio di {item.FullPath} non riuscito: {ex.Message}");
                        SetMascot("Alert");
                        // Rethrowing passes the failure to the editor; Fail is not called, so no
                        // error dialog comes from here.
                        throw;
                    }
                    AddLog("UP", $"{item.FullPath} salvato dall'editor");
                    SetMascot("Happy");
                    // Reloads CurrentPath, which need not be the edited file's folder, without an
                    // error dialog.
                    await LoadAsync(false);
                });   // senza owner: chiudere la finestra principale non chiude l'editor con modifiche
                editor.Show();
                AddLog("INFO", $"Aperto nell'editor: {item.FullPath}");
            }
            catch (Exception ex)
            {
                Fail($"Impossibile aprire {item.Name} nell'editor", ex);
            }
            finally
            {
                IsOpeningEditor = false;
            }
        }

        #endregion

        #region Profili e impostazioni

        public void SaveProfiles()
        {
            // Profiles was built as a copy of the config list, so additions, removals and the
            // auto-connect choice reach the config only here.
            _config.Profiles = Profiles.ToList();
            _config.AutoConnectProfileId = AutoConnectProfileId;
            _configService.Save(_config);
            RefreshAutoFlags();
            AddLog("INFO", "Profili salvati");
        }

        private void RefreshAutoFlags()
        {
            foreach (var p in Profiles)
                p.IsAuto = p.Id == AutoConnectProfileId;
        }

        private void SaveSetting([CallerMemberName] string? name = null)
        {
            // Saves the whole config, not just the changed setting.
            _configService.Save(_config);
            OnPropertyChanged(name);
        }

        private static string Decrypt(string cipher, string fallback) =>
            string.IsNullOrEmpty(cipher) ? fallback : CryptoService.Unprotect(cipher);

        #endregion

        #region Modalità segrete

        private SecretModes LoadSecretModes()
        {
            // No stored modes means all off. An unreadable value is logged and reset only in
            // memory, so the config keeps it until the next toggle saves over it.
            if (string.IsNullOrEmpty(_config.EncryptedSecretModes))
                return new SecretModes();
            try
            {
                return JsonConvert.DeserializeObject<SecretModes>(CryptoService.Unprotect(_config.EncryptedSecretModes))
                       ?? new SecretModes();
            }
            catch (Exception ex)
            {
                AddLog("WARN", $"Modalità segrete illeggibili, azzerate: {ex.Message}");
                return new SecretModes();
            }
        }

        public void ToggleSecretMode(string code)
        {
            bool on;
            // Codes are case-insensitive; an unknown code returns without saving or logging.
            switch (code.ToUpperInvariant())
            {
                case "ZENVIZA":
                    on = _secretModes.LtMode = !_secretModes.LtMode;
                    break;
                case "CLAUDE":
                    on = _secretModes.ClaudeMascot = !_secretModes.ClaudeMascot;
                    // ClaudeMascotActive is computed, so its change has to be announced here.
                    OnPropertyChanged(nameof(ClaudeMascotActive));
                    break;
                case "RBW":
                    on = _secretModes.RainbowAccent = !_secretModes.RainbowAccent;
                    UpdateRainbow();
                    break;
                default:
                    return;
            }
            // The whole set of flags is re-encrypted and saved on every toggle.
            _config.EncryptedSecretModes = CryptoService.Protect(JsonConvert.SerializeObject(_secretModes));
            _configService.Save(_config);
            AddLog("INFO", $"Modalità {code} {(on ? "attivata" : "disattivata")}");
        }

        // Arcobaleno: il timer fa girare la tinta dell'accento; spento, torna l'accento salvato
        private void UpdateRainbow()
        {
            // Created once and reused. Each 100 ms tick moves the hue 4 degrees, so a full cycle
            // takes 90 ticks, which is 9 seconds.
            if (_rainbowTimer == null)
            {
                _rainbowTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
                _rainbowTimer.Tick += (_, _) =>
                {
                    _rainbowHue = (_rainbowHue + 4) % 360;
                    ApplyAccent(HueToHex(_rainbowHue));
                };
            }

            if (_secretModes.RainbowAccent)
            {
                _rainbowTimer.Start();
                return;
            }
            // Turning the mode off restores the saved accent.
            _rainbowTimer.Stop();
            ApplyConfiguredAccent();
        }

        private void ApplyConfiguredAccent()
        {
            // A blank accent first re-applies the theme so the palette's own brushes come back,
            // and ApplyAccent is then called with that blank value.
            if (string.IsNullOrWhiteSpace(AccentColor))
                App.ApplyTheme(_config.Theme ?? "Sistema");   // rimette i pennelli della palette
            ApplyAccent(AccentColor);
        }

        private static string HueToHex(double hue)
        {
            // Turns a hue in degrees, from 0 up to but not including 360, into a fully saturated
            // color, with each channel scaled to at most 220. Example: hue 90 gives x = 0.5 in
            // sector 1, so (0.5, 1, 0) becomes #6EDC00.
            double x = 1 - Math.Abs(hue / 60 % 2 - 1);
            (double r, double g, double b) = (int)(hue / 60) switch
            {
                0 => (1.0, x, 0.0),
                1 => (x, 1.0, 0.0),
                2 => (0.0, 1.0, x),
                3 => (0.0, x, 1.0),
                4 => (x, 0.0, 1.0),
                _ => (1.0, 0.0, x),
            };
            var c = Color.FromRgb((byte)(r * 220), (byte)(g * 220), (byte)(b * 220));
            return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        }

        private static void ApplyAccent(string? hex)
        {
            App.ApplyAccentColor(hex);
            App.UpdateWindowIconAccent();
        }

        private void SetMascot(string expression)
        {
            // Each call restarts the 2-second timer, so the expression clears 2 seconds after the
            // latest call, not the first.
            MascotExpression = expression;
            if (_mascotTimer == null)
            {
                _mascotTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                _mascotTimer.Tick += (_, _) =>
                {
                    _mascotTimer.Stop();
                    MascotExpression = "";
                };
            }
            _mascotTimer.Stop();
            _mascotTimer.Start();
        }

        #endregion

        #region Log ed errori

        /// <summary>Registra un evento nel pannello di sessione e, allo stesso livello, nel file di log.</summary>
        private void AddLog(string level, string message)
        {
            // Newest entries go first in the session list.
            Logs.Insert(0, new TransferLogEntry { Timestamp = DateTime.Now, Direction = level, Message = message });
            switch (level)
            {
                case "UP": LogManager.Up(message); break;
                case "DOWN": LogManager.Down(message); break;
                case "DEL": LogManager.Delete(message); break;
                case "MOVE": LogManager.Move(message); break;
                case "ERROR": LogManager.Error(message); break;
                case "WARN": LogManager.Warning(message); break;
                case "DEBUG": LogManager.Debug(message); break;
                // Any other level, "INFO" included, goes to the file as Info.
                default: LogManager.Info(message); break;
            }
        }

        private void Fail(string what, Exception ex, bool tellUser = true)
        {
            AddLog("ERROR", $"{what}: {ex.Message}");
            SetMascot("Alert");
            // With tellUser false the error is logged and the mascot set, but no dialog is shown.
            if (tellUser)
                GenericDialog.Info(Owner, "Errore", $"{what}.\n\n{ex.Message}");
        }

        // la finestra principale non ancora mostrata non può fare da owner
        private static Window? Owner => Application.Current?.MainWindow is { IsLoaded: true } w ? w : null;

        /// <summary>
        /// Handed to the transfer commands as their CanExecute.
        /// </summary>
        private bool CanTransfer(object _) => Connected && !IsNavigating;

        private void RaiseTransferCanExecute()
        {
            UploadCmd?.RaiseCanExecuteChanged();
            UploadFolderCmd?.RaiseCanExecuteChanged();
            CreateFolderCmd?.RaiseCanExecuteChanged();
        }

        private void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        #endregion
    }
}
