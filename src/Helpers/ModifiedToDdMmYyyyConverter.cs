/*
 * Converts FTP listing date text into day-month-year strings for WPF binding. It tries the exact
 * formats first, then a manual day-month-time split, then a loose culture parse, and returns the
 * trimmed input if none of these match. Values that carry a time but no year are given an inferred
 * year.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace FTPit.Helpers
{
    /// <summary>
    /// Converte le date FTP nel formato d-MMM[-yyyy|-yy|-HH:mm] in dd-MM-yyyy o dd-MM-yyyy HH:mm.
    ///   "26-Feb-13:45"       → 26-02-2025 13:45  (anno implicito: corrente o precedente)
    ///   "26-Feb-2024"        → 26-02-2024
    /// Mantiene il valore originale se non riconosce il formato (no throw).
    /// </summary>
    public class ModifiedToDdMmYyyyConverter : IValueConverter
    {
        private static readonly string[] Formats = new[]
        {
            "d-MMM-yyyy",
            "dd-MMM-yyyy",
            "d-MMM-HH:mm",
            "dd-MMM-HH:mm",
            "d-MMM-yy",
            "dd-MMM-yy",
        };

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or blank value is shown as a dash instead of an empty cell.
            if (value == null) return "-";
            var raw = value.ToString()?.Trim();
            if (string.IsNullOrEmpty(raw)) return "-";

            bool hasTime = raw.Contains(":");  // presente nei formati con HH:mm

            // Prova i formati espliciti (d-MMM[-yyyy|-HH:mm])
            if (DateTime.TryParseExact(raw, Formats, CultureInfo.InvariantCulture,
                                          DateTimeStyles.None, out var exact))
            {
                if (hasTime)
                {
                    var now = DateTime.Now;
                    int year = now.Year;
                    // The year is the current one unless that date falls after tomorrow, in which
                    // case it moves back one. For example, on 10 January "26-Dec-13:45" gives 26
                    // December of the previous year.
                    if (new DateTime(year, exact.Month, exact.Day).Date > now.Date.AddDays(1))
                        year--;
                    exact = exact.AddYears(year - exact.Year);
                }
                return hasTime
                    ? exact.ToString("dd-MM-yyyy HH:mm")
                    : exact.ToString("dd-MM-yyyy");
            }

            // Formato "giorno-mese-ora" — split manuale
            var parts = raw.Split('-', StringSplitOptions.None);
            // This split only accepts exactly three dash-separated parts whose last part holds a
            // colon.
            if (parts.Length == 3 && parts[2].Contains(":")
                && int.TryParse(parts[0], out int day)
                && DateTime.TryParseExact(parts[1], "MMM",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var monthStart))
            {
                int month = monthStart.Month;
                // A day that does not exist in that month makes the DateTime constructor throw,
                // and the catch sends the value on to the loose parse.
                try
                {
                    var now = DateTime.Now;
                    int year = now.Year;
                    var candidate = new DateTime(year, month, day);
                    if (candidate.Date > now.Date.AddDays(1)) year--;
                    var timePart = parts[2];
                    var final = new DateTime(year, month, day);
                    // The time is copied as the raw text after the second dash, without being
                    // reformatted.
                    return $"{final:dd-MM-yyyy} {timePart}";
                }
                catch { /* fall through */ }
            }

            // Fallback: prova DateTime.Parse generico
            if (DateTime.TryParse(raw, out var loose))
                return loose.ToString("dd-MM-yyyy");

            // Unrecognised text is shown as it is instead of raising an error in the binding.
            return raw;  // ultimo fallback: testo così com'è
        }

        /// <summary>
        /// The conversion only goes one way, so writing back from the view throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
