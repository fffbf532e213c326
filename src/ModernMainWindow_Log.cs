/*
 * Shows the application log file in the settings Log page, filtered by entry type, an optional
 * date/time range and a text query. ApplyLogFilter rereads the file on each call and parses the
 * newest lines into entries. It then applies the checkbox, dropdown and text filters and replaces
 * the list's items. The date/time dropdowns must be filled by InitDatePickers before the filter
 * reads them, and _datePickerInitialized records that this has happened. The reset buttons and
 * copy command work on the same controls and entries.
 */
using System;
using System.IO;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FTPit.Models;
using FTPit.Services;

namespace FTPit
{
    public partial class ModernMainWindow
    {
        /// <summary>
        /// Set once the dropdowns have been filled; until then checkbox and text changes do not
        /// refilter.
        /// </summary>
        private bool _datePickerInitialized;

        // --- Popup Filtri Log ---
        private void BtnFiltri_Click(object sender, RoutedEventArgs e)
        {
            FilterPopup.IsOpen = !FilterPopup.IsOpen;
        }

        private void FilterClose_Click(object sender, RoutedEventArgs e)
        {
            FilterPopup.IsOpen = false;
        }

        /// <summary>Applica filtro quando cambia una categoria toggle o il testo.</summary>
        private void Filter_Changed(object sender, EventArgs e)
        {
            // Toggles and text edits made before the log tab is first shown are ignored; the first
            // show loads with whatever filters are set by then.
            if (!_datePickerInitialized) return;
            ApplyLogFilter();
        }

        /// <summary>Popola i dropdown date/ora della finestra filtro.</summary>
        private void InitDatePickers()
        {
            if (_datePickerInitialized) return;
            // The flag is set before filling, so any nested call that reaches InitDatePickers
            // while the dropdowns are being filled returns at once.
            _datePickerInitialized = true;

            // Index 0 of every list is "--", meaning "no value"; every dropdown starts on it.
            var years = new List<string> { "--" };
            // Years run from 2020 to two years after the current year.
            for (int y = 2020; y <= DateTime.Now.Year + 2; y++) years.Add(y.ToString());

            var months = new List<string> { "--" };
            for (int m = 1; m <= 12; m++) months.Add(m.ToString("D2"));

            var days = new List<string> { "--" };
            // Days always go up to 31. An impossible combination such as day 31 in a 30-day month
            // fails parsing in the readers and is treated as no bound.
            for (int d = 1; d <= 31; d++) days.Add(d.ToString("D2"));

            var hours = new List<string> { "--" };
            for (int h = 0; h < 24; h++) hours.Add(h.ToString("D2"));

            var mins = new List<string> { "--" };
            for (int m = 0; m < 60; m++) mins.Add(m.ToString("D2"));

            // From and To dropdowns share the same list instances for each field.
            CbFromYear.ItemsSource = years; CbFromYear.SelectedIndex = 0;
            CbFromMonth.ItemsSource = months; CbFromMonth.SelectedIndex = 0;
            CbFromDay.ItemsSource = days; CbFromDay.SelectedIndex = 0;
            CbFromHour.ItemsSource = hours; CbFromHour.SelectedIndex = 0;
            CbFromMin.ItemsSource = mins; CbFromMin.SelectedIndex = 0;

            CbToYear.ItemsSource = years; CbToYear.SelectedIndex = 0;
            CbToMonth.ItemsSource = months; CbToMonth.SelectedIndex = 0;
            CbToDay.ItemsSource = days; CbToDay.SelectedIndex = 0;
            CbToHour.ItemsSource = hours; CbToHour.SelectedIndex = 0;
            CbToMin.ItemsSource = mins; CbToMin.SelectedIndex = 0;
        }

        /// <summary>Applica filtro quando cambia un dropdown data/ora.</summary>
        private void FilterDateTime_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Unlike Filter_Changed this has no initialization guard; ApplyLogFilter fills the
            // dropdowns itself if needed.
            ApplyLogFilter();
        }

        /// <summary>Legge DateTime da "Da" (dropdown). Null se "--".</summary>
        private DateTime? ReadDateTimeFrom()
        {
            var y = CbFromYear.SelectedItem as string;
            var mo = CbFromMonth.SelectedItem as string;
            var d = CbFromDay.SelectedItem as string;
            // A dropdown with nothing selected yields null, so the hour and minute fall back to
            // "00" here.
            var h = CbFromHour.SelectedItem as string ?? "00";
            var mi = CbFromMin.SelectedItem as string ?? "00";
            // Year, month and day are all required for a lower bound; hour and minute are
            // optional. An empty year selection gives null through the failed parse below.
            if (y == "--" || mo == "--" || d == "--") return null;
            if (h == "--") h = "00";
            if (mi == "--") mi = "00";
            // Example: day 05, hour 09, minute "--" gives a lower bound of 09:00:00 on that day.
            if (DateTime.TryParseExact($"{y}-{mo}-{d} {h}:{mi}", "yyyy-MM-dd HH:mm",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt))
                return dt;
            return null;
        }

        /// <summary>Legge DateTime da "A" (dropdown). Null se "--".</summary>
        private DateTime? ReadDateTimeTo()
        {
            var y = CbToYear.SelectedItem as string;
            var mo = CbToMonth.SelectedItem as string;
            var d = CbToDay.SelectedItem as string;
            var h = CbToHour.SelectedItem as string ?? "23";
            var mi = CbToMin.SelectedItem as string ?? "59";
            if (y == "--" || mo == "--" || d == "--") return null;
            if (h == "--") h = "23";
            if (mi == "--") mi = "59";
            // Seconds are fixed at 59, so the upper bound covers the whole minute. Example: hour
            // 14 and minute "--" give 14:59:59; hour and minute both "--" give 23:59:59.
            if (DateTime.TryParseExact($"{y}-{mo}-{d} {h}:{mi}:59", "yyyy-MM-dd HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt))
                return dt;
            return null;
        }

        private void FilterResetDate_Click(object sender, RoutedEventArgs e)
        {
            // Puts all ten dropdowns back to "--", removing both date bounds.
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
            // All eight type checkboxes are checked again, so every known type is shown.
            foreach (var cb in new CheckBox[] { FilterInfo, FilterUp, FilterDown, FilterMove, FilterDel, FilterErr, FilterDebug, FilterWarn })
                cb.IsChecked = true;
        }

        /// <summary>
        /// Legge il file log e applica i filtri correnti alla ListBox TransferLogEntry.
        /// </summary>
        private void ApplyLogFilter()
        {
            if (FileLogList == null) return;
            InitDatePickers();

            var path = LogManager.LogFilePath;
            // With no log file, the list keeps whatever it showed before.
            if (!File.Exists(path)) return;

            try
            {
                // The whole file is read on every filter change.
                var lines = File.ReadAllLines(path, System.Text.Encoding.UTF8);

                // Limita a ultime 2000 righe per performance (line → entry subito)
                var entries = new List<TransferLogEntry>();
                // Example: 5000 lines give start 3000. The loop walks from 4999 down to 3000, so
                // at most 2000 lines are read, newest first, and the list shows the newest entries
                // on top.
                int start = Math.Max(0, lines.Length - 2000);
                for (int i = lines.Length - 1; i >= start; i--)
                {
                    var line = lines[i];
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    // Lines that do not parse are dropped silently.
                    var entry = ParseLogLine(line);
                    if (entry != null) entries.Add(entry);
                }

                // Costruisci set tipi attivi dai CheckBox
                var active = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (FilterInfo.IsChecked == true) active.Add("INFO");
                if (FilterUp.IsChecked == true) active.Add("UP");
                if (FilterDown.IsChecked == true) active.Add("DOWN");
                if (FilterMove.IsChecked == true) active.Add("MOVE");
                if (FilterDel.IsChecked == true) active.Add("DEL");
                // One checkbox covers both "ERR" and "ERROR" types.
                if (FilterErr.IsChecked == true) { active.Add("ERR"); active.Add("ERROR"); }
                if (FilterDebug.IsChecked == true) active.Add("DEBUG");
                if (FilterWarn.IsChecked == true) active.Add("WARN");

                // Legge filtri temporali dai dropdown
                var dtFrom = ReadDateTimeFrom();
                var dtTo = ReadDateTimeTo();

                var txt = FilterText.Text?.Trim();

                var filtered = entries.Where(en =>
                {
                    // Types are compared ignoring case. An entry whose type matches no checkbox is
                    // never shown, even with all boxes checked.
                    if (!active.Contains(en.Direction)) return false;
                    // Both bounds are inclusive; an entry exactly at either limit is kept.
                    if (dtFrom.HasValue && en.Timestamp < dtFrom.Value) return false;
                    if (dtTo.HasValue && en.Timestamp > dtTo.Value) return false;
                    // The text query matches anywhere inside the message, ignoring case; the type
                    // and timestamp are not searched.
                    if (!string.IsNullOrEmpty(txt) &&
                        en.Message.IndexOf(txt, StringComparison.OrdinalIgnoreCase) < 0)
                        return false;
                    return true;
                }).ToList();

                // The list gets a new filtered list each time rather than being updated in place.
                FileLogList.ItemsSource = filtered;
            }
            catch (Exception ex)
            {
                // il log non si legge: l'errore prende il posto della lista
                FileLogList.ItemsSource = new[] { new TransferLogEntry { Timestamp = DateTime.Now, Direction = "ERROR", Message = $"Impossibile leggere il log: {ex.Message}" } };
            }
        }

        /// <summary>
        /// Parsa una linea di log in formato "[timestamp] [type] messaggio".
        /// </summary>
        private static TransferLogEntry? ParseLogLine(string line)
        {
            try
            {
                // Lines shorter than 22 characters are rejected before any parsing.
                if (line.Length < 22) return null;

                // The first "[" and the first "]" in the line enclose the timestamp.
                int i1 = line.IndexOf('[');
                int i2 = line.IndexOf(']');
                if (i1 < 0 || i2 < 0) return null;

                var tsStr = line.Substring(i1 + 1, i2 - i1 - 1);
                // The timestamp must match "yyyy-MM-dd HH:mm:ss" exactly; anything else discards
                // the line.
                if (!DateTime.TryParseExact(tsStr, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var ts))
                    return null;

                // The type is the next bracket pair after the timestamp; without one the line is
                // discarded.
                int i3 = line.IndexOf('[', i2 + 1);
                int i4 = line.IndexOf(']', i3 + 1);
                if (i3 < 0 || i4 < 0) return null;

                var type = line.Substring(i3 + 1, i4 - i3 - 1).Trim();
                // Example: "[yyyy-MM-dd HH:mm:ss] [UP]  a.txt " yields type "UP" and message
                // "a.txt", with both trimmed.
                var msg = line.Substring(i4 + 1).Trim();

                return new TransferLogEntry
                {
                    Timestamp = ts,
                    Direction = type,
                    Message = msg
                };
            }
            catch { return null; }
        }

        private void FileLogList_CopySelected_Click(object sender, RoutedEventArgs e)
        {
            // Each selected entry is copied as one line with the full date, in the same bracketed
            // shape the parser reads.
            var selected = FileLogList.SelectedItems.OfType<TransferLogEntry>()
                .Select(x => $"[{x.Timestamp:yyyy-MM-dd HH:mm:ss}] [{x.Direction}] {x.Message}");
            var text = string.Join(Environment.NewLine, selected);
            // An empty selection leaves the clipboard unchanged.
            if (!string.IsNullOrEmpty(text))
                System.Windows.Clipboard.SetText(text);
        }

        private void LoadFileLog()
        {
            // Loading and refiltering are the same operation: the file is read again and the
            // current filters are applied.
            ApplyLogFilter();
        }
    }
}
