using System;
using System.Collections;
using System.ComponentModel;

namespace FTPit.Helpers
{
    /// <summary>
    /// Comparatore key-based per il sort delle liste remote/locali.
    /// Uso: collectionView.CustomSort = new FtpItemComparer("Modified", ListSortDirection.Ascending);
    /// ".." resta sempre in cima.
    /// Date: parsing dd-MMM-yyyy / dd-MMM-HH:mm gestito internamente.
    /// </summary>
    public class FtpItemComparer : IComparer
    {
        private readonly string _sortBy;
        private readonly ListSortDirection _direction;

        public FtpItemComparer(string sortBy, ListSortDirection direction)
        {
            _sortBy = sortBy ?? "Name";
            _direction = direction;
        }

        /// <summary>
        /// Sort order is ".." first, then the chosen key, with the direction applied last by
        /// negating the result.
        /// </summary>
        public int Compare(object x, object y)
        {
            // If either item is not an FtpItem, the pair compares as equal and the sort decides
            // their relative order.
            if (x is not Models.FtpItem ix || y is not Models.FtpItem iy) return 0;

            // ".." sempre in cima indipendentemente dal sort
            bool xIsParent = string.Equals(ix.Name, "..", StringComparison.Ordinal);
            bool yIsParent = string.Equals(iy.Name, "..", StringComparison.Ordinal);
            // These returns come before the direction is applied, so ".." stays on top in
            // descending order too. Two ".." entries fall through to the key comparison.
            if (xIsParent && !yIsParent) return -1;
            if (yIsParent && !xIsParent) return 1;

            int cmp = 0;
            // An unknown key makes every pair equal.
            switch (_sortBy)
            {
                case "Name":
                    cmp = StringComparer.CurrentCultureIgnoreCase.Compare(ix.Name, iy.Name);
                    break;

                case "TypeLabel":
                    cmp = StringComparer.CurrentCultureIgnoreCase.Compare(ix.TypeLabel, iy.TypeLabel);
                    break;

                case "Size":
                    // mappa null a -1 per averli in cima in ascending
                    long sx = ix.Size ?? -1L;
                    // Unknown sizes become -1, so they sort before zero-byte files in ascending
                    // order.
                    long sy = iy.Size ?? -1L;
                    cmp = sx.CompareTo(sy);
                    break;

                case "Modified":
                {
                    // "-" o null/indefinita  in fondo in ascending, in cima in descending
                    var dx = TryParseDate(ix.Modified);
                    var dy = TryParseDate(iy.Modified);
                    if (dx == null && dy == null) cmp = 0;
                    else if (dx == null)          cmp = +1;  // null in fondo
                    else if (dy == null)          cmp = -1;  // null in fondo
                    else                          cmp = DateTime.Compare(dx.Value, dy.Value);
                    break;
                }

                default:
                    cmp = 0;
                    break;
            }

            return _direction == ListSortDirection.Descending ? -cmp : cmp;
        }

        private static DateTime? TryParseDate(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;

            // Formati tipici del sistema: "d-MMM-yyyy", "dd-MMM-yyyy", "d-MMM-HH:mm", "dd-MMM-HH:mm"
            var formats = new[]
            {
                "d-MMM-yyyy",
                "dd-MMM-yyyy",
                "d-MMM-HH:mm",
                "dd-MMM-HH:mm",
                "d-MMM-yy",
                "dd-MMM-yy",
                "dd-MM-yyyy",
                "d-M-yyyy",
            };

            // InvariantCulture lets English month abbreviations such as "Feb" parse whatever the
            // user's culture is.
            if (DateTime.TryParseExact(s.Trim(), formats,
                                       System.Globalization.CultureInfo.InvariantCulture,
                                       System.Globalization.DateTimeStyles.None,
                                       out var dt))
            {
                // Se l'anno non e stato specificato usa l'anno corrente,
                // o il precedente se la data cade oltre domani
                if (s.Contains(':'))
                {
                    // A date with only a time gets the current year, unless that puts it more than
                    // a day ahead. For example, on 10-Jan-2025 "26-Dec-13:45" becomes 26-Dec-2024.
                    var now = DateTime.Now;
                    int year = now.Year;
                    var candidate = new DateTime(year, dt.Month, dt.Day);
                    if (candidate.Date > now.Date.AddDays(1))
                        year--;
                    // Shifting by the year difference keeps the parsed day and time.
                    dt = dt.AddYears(year - dt.Year);
                }
                return dt;
            }

            // Fallback: DateTime.TryParse generico
            if (DateTime.TryParse(s, out var fallback))
                return fallback;

            // Neither exact nor loose parsing worked, e.g. for "-", so the caller sorts such items
            // as undated.
            return null;
        }
    }
}
