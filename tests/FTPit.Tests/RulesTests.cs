/*
 * Server-free unit tests for the rules behind the UI. They cover how ShareLinkService maps remote
 * paths to public HTTPS links, how FtpItemComparer orders listing rows for each column and
 * direction, and how FtpItem derives its type label and whether it can be edited as text.
 */
using FTPit.Helpers;
using FTPit.Models;
using FTPit.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Xunit;

namespace FTPit.Tests
{
    public class ShareLinkServiceTests
    {
        [Theory]
        [InlineData("/www/example.com/img/logo.png", null, "https://example.com/img/logo.png")]
        [InlineData("/public_html/docs/report.pdf", "FTP.example.it", "https://example.it/public_html/docs/report.pdf")]
        [InlineData("/public_html/docs", "files.example.it", "https://files.example.it/public_html/docs")]
        [InlineData(@"\www\sito.it\a\..\b\.\c.txt", null, "https://sito.it/b/c.txt")]
        [InlineData("/../www/sito.it/../../x", null, "/x")]
        [InlineData("ftp://ftp.host.net:21/www/sito.it/a.txt", "ftp.host.net", "https://sito.it/a.txt")]
        [InlineData("/www/sito.it/foto mare/è#1?.jpg", null, "https://sito.it/foto%20mare/%C3%A8%231%3F.jpg")]
        [InlineData("", null, "/")]
        public void BuildPublicUrlFromPath(string input, string? hostFallback, string expected)
        {
            Assert.Equal(expected, new ShareLinkService().BuildPublicUrlFromPath(input, hostFallback));
        }
    }

    public class FtpItemComparerTests
    {
        private static FtpItem F(string name, long? size = null, string modified = "", bool dir = false)
        {
            return new FtpItem { Name = name, Size = size, Modified = modified, IsDirectory = dir };
        }

        /// <summary>
        /// Sorts a copy of the items through Compare and returns the names in order, so a single
        /// item array can be reused for both directions.
        /// </summary>
        private static string[] Sorted(string sortBy, ListSortDirection dir, params FtpItem[] items)
        {
            var list = items.ToList();
            var cmp = new FtpItemComparer(sortBy, dir);
            list.Sort((x, y) => cmp.Compare(x, y));
            return list.Select(i => i.Name).ToArray();
        }

        [Fact]
        public void ParentStaysFirst_AndNameSortsBothWays()
        {
            // ".." stays first in both directions. The name comparison ignores case, so "A" comes
            // before "b".
            var items = new[] { F("b"), F("..", dir: true), F("A"), F("c") };

            Assert.Equal(new[] { "..", "A", "b", "c" }, Sorted("Name", ListSortDirection.Ascending, items));
            Assert.Equal(new[] { "..", "c", "b", "A" }, Sorted("Name", ListSortDirection.Descending, items));
        }

        [Fact]
        public void Size_PutsNullsFirstAscending()
        {
            // Null sizes come before 0 in ascending order and last in descending order, while ".."
            // stays first in both.
            var items = new[] { F("big", 10), F("dir", null, dir: true), F("..", dir: true), F("empty", 0) };

            Assert.Equal(new[] { "..", "dir", "empty", "big" }, Sorted("Size", ListSortDirection.Ascending, items));
            Assert.Equal(new[] { "..", "big", "empty", "dir" }, Sorted("Size", ListSortDirection.Descending, items));
        }

        [Fact]
        public void Modified_ParsesBothFormats_YearlessAfterTomorrowIsLastYear_UndatedLastAscending()
        {
            // Two formats are parsed: yearless "dd-MMM-HH:mm" and "dd-MMM-yyyy". A yearless date
            // two days ahead is read as last year, so "ahead" falls between "lastYear" and
            // "today". An empty date sorts last in ascending order and first in descending order.
            var now = DateTime.Now;
            var items = new[]
            {
                F("today", modified: now.ToString("dd-MMM-HH:mm", CultureInfo.InvariantCulture)),
                F("nodate", modified: ""),
                F("old", modified: "05-Jan-2001"),
                F("lastYear", modified: now.AddYears(-1).ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture)),
                F("ahead", modified: now.AddDays(2).ToString("dd-MMM-HH:mm", CultureInfo.InvariantCulture)),
            };

            Assert.Equal(new[] { "old", "lastYear", "ahead", "today", "nodate" }, Sorted("Modified", ListSortDirection.Ascending, items));
            Assert.Equal(new[] { "nodate", "today", "ahead", "lastYear", "old" }, Sorted("Modified", ListSortDirection.Descending, items));
        }

        [Fact]
        public void TypeLabel_SortsByLabel()
        {
            var items = new[] { F("x.png"), F("docs", dir: true), F("r.pdf") };

            // Ordering follows the label text rather than the name, and the folder label sorts
            // first here.
            Assert.Equal(new[] { "docs", "r.pdf", "x.png" }, Sorted("TypeLabel", ListSortDirection.Ascending, items));
        }
    }

    public class FtpItemTests
    {
        /// <summary>
        /// ".." has an empty label. A folder gets "Cartella" even when its name looks like it has
        /// an extension. Extensions match regardless of case. Names with no extension and dotfiles
        /// still get a label. No folder is text-editable.
        /// </summary>
        [Theory]
        [InlineData("..", true, "", false)]
        [InlineData("docs.old", true, "Cartella", false)]
        [InlineData("Makefile", false, "File", true)]
        [InlineData("Foto.JPG", false, "Immagine", false)]
        [InlineData("app.CS", false, "Codice sorgente", true)]
        [InlineData(".gitignore", false, "Configurazione", true)]
        [InlineData("pagina.cshtml", false, "File CSHTML", true)]
        public void TypeLabel_AndIsTextEditable(string name, bool isDirectory, string label, bool editable)
        {
            var item = new FtpItem { Name = name, IsDirectory = isDirectory };

            Assert.Equal(label, item.TypeLabel);
            Assert.Equal(editable, item.IsTextEditable);
        }
    }
}
