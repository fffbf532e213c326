/*
 * Integration tests for FtpService against the shared local server. Each test seeds files straight
 * into the server root through OnDisk, runs one service operation, and then checks the returned
 * items or the files on disk. Each test works under its own top-level folder, so tests sharing the
 * server do not read each other's files. Temporary local files are removed in finally blocks even
 * when an assertion fails.
 */
using FTPit.Models;
using FTPit.Services;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace FTPit.Tests
{
    [Collection("FTP")]
    public class FtpServiceTests
    {
        private readonly FtpServerFixture _srv;

        public FtpServiceTests(FtpServerFixture srv)
        {
            _srv = srv;
        }

        /// <summary>
        /// Builds a new service on every call, using passive mode, no TLS and "/" as the last
        /// argument. Passing pass overrides only the password and keeps host, port and user.
        /// </summary>
        private FtpService Service(string pass = null)
        {
            return new FtpService(_srv.Host, _srv.Port, _srv.User, pass ?? _srv.Password,
                                  passive: true, useTls: false, "/");
        }

        /// <summary>
        /// Creates any missing parent folders before writing. It returns the on-disk path so the
        /// caller can change attributes such as the timestamp.
        /// </summary>
        private string MakeFile(string remotePath, byte[] content)
        {
            string path = _srv.OnDisk(remotePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
            return path;
        }

        private static byte[] RandomBytes(int n)
        {
            var b = new byte[n];
            // The generator is seeded with n, so a given size always gives the same bytes.
            new Random(n).NextBytes(b);
            return b;
        }

        [Fact]
        public async Task List_ShowsParentFolderFilesAndSizes()
        {
            string file = MakeFile("/list/a.txt", new byte[] { 1, 2, 3, 4, 5 });
            // A fixed UTC time makes the Modified text predictable, in dd-MMM-yyyy form.
            File.SetLastWriteTimeUtc(file, new DateTime(2023, 3, 15, 12, 0, 0, DateTimeKind.Utc));
            Directory.CreateDirectory(_srv.OnDisk("/list/sub"));

            var items = await Service().ListAsync("/list");

            // There are three entries: the ".." parent, the "sub" folder and the file. The parent
            // of "/list" is "/".
            Assert.Equal(3, items.Count);
            Assert.Equal("..", items[0].Name);
            Assert.Equal("/", items[0].FullPath);
            FtpItem sub = items.Single(i => i.Name == "sub");
            Assert.True(sub.IsDirectory);
            // Folders carry a null Size rather than zero.
            Assert.Null(sub.Size);
            FtpItem a = items.Single(i => i.Name == "a.txt");
            Assert.False(a.IsDirectory);
            Assert.Equal(5L, a.Size);
            Assert.Equal("/list/a.txt", a.FullPath);
            Assert.Equal("15-Mar-2023", a.Modified);

            // Even an empty folder lists a ".." entry, here pointing at "/list".
            var nested = await Service().ListAsync("/list/sub");
            Assert.Equal("/list", Assert.Single(nested).FullPath);
        }

        [Fact]
        public async Task Upload_WritesFileAndReportsProgress()
        {
            Directory.CreateDirectory(_srv.OnDisk("/up"));
            byte[] content = RandomBytes(300_000);
            string local = Path.Combine(Path.GetTempPath(), "ftpit-up-" + Guid.NewGuid().ToString("N") + ".bin");
            File.WriteAllBytes(local, content);
            var reported = new ConcurrentBag<long>();
            try
            {
                // The first argument is the target folder. The file keeps its local name, as the
                // check on "/up/<name>" shows. reported.Add receives the byte counts as progress.
                bool ok = await Service().UploadAsync("/up", local, reported.Add);

                Assert.True(ok);
                Assert.Equal(content, File.ReadAllBytes(_srv.OnDisk("/up/" + Path.GetFileName(local))));
                // Progress<T> consegna i report in modo asincrono
                for (int i = 0; i < 50 && !reported.Contains(content.Length); i++)
                    Thread.Sleep(100);
                // The full length must appear among the reports, and every report must lie between
                // 0 and the file size.
                Assert.Contains((long)content.Length, reported);
                Assert.All(reported, r => Assert.InRange(r, 0, content.Length));
            }
            finally
            {
                File.Delete(local);
            }
        }

        [Fact]
        public async Task Download_WritesSameContent()
        {
            byte[] content = RandomBytes(200_000);
            MakeFile("/down/b.bin", content);
            string local = Path.Combine(Path.GetTempPath(), "ftpit-down-" + Guid.NewGuid().ToString("N") + ".bin");
            try
            {
                await Service().DownloadAsync("/down/b.bin", local);

                Assert.Equal(content, File.ReadAllBytes(local));
            }
            finally
            {
                File.Delete(local);
            }
        }

        [Fact]
        public async Task Rename_MovesItemIntoFolder()
        {
            // A single byte is enough, because only the file's new location is checked.
            MakeFile("/mv/c.txt", new byte[] { 7 });
            Directory.CreateDirectory(_srv.OnDisk("/mv/target"));

            // come il drag di un elemento su una cartella
            await Service().RenameAsync("/mv/c.txt", "/mv/target" + "/" + "c.txt");

            Assert.False(File.Exists(_srv.OnDisk("/mv/c.txt")));
            Assert.True(File.Exists(_srv.OnDisk("/mv/target/c.txt")));
        }

        [Fact]
        public async Task MakeDirectory_CreatesFolder()
        {
            Directory.CreateDirectory(_srv.OnDisk("/mk"));

            // The folder name contains a space, so the name must reach the server intact.
            await Service().MakeDirectoryAsync("/mk/nuova cartella");

            Assert.True(Directory.Exists(_srv.OnDisk("/mk/nuova cartella")));
        }

        [Fact]
        public async Task Delete_RemovesFileAndFolderWithContent()
        {
            MakeFile("/del/f.txt", new byte[] { 1 });
            MakeFile("/del/dir/inner/x.txt", new byte[] { 2 });

            await Service().DeleteAsync("/del/f.txt");
            // Deleting a folder also removes its nested content, while the parent "/del" stays in
            // place.
            await Service().DeleteAsync("/del/dir");

            Assert.False(File.Exists(_srv.OnDisk("/del/f.txt")));
            Assert.False(Directory.Exists(_srv.OnDisk("/del/dir")));
            Assert.True(Directory.Exists(_srv.OnDisk("/del")));
        }

        [Fact]
        public async Task Test_IsFalseForWrongPassword()
        {
            Assert.True(await Service().TestAsync());
            // A wrong password makes TestAsync return false instead of throwing.
            Assert.False(await Service("sbagliata").TestAsync());
        }

        [Fact]
        public async Task List_OfMissingFolder_Throws()
        {
            // l'errore arriva al chiamante, che lo mostra
            await Assert.ThrowsAnyAsync<Exception>(() => Service().ListAsync("/non-esiste"));
        }
    }
}
