/*
 * Describes one remote listing entry and derives every display property from its name, directory
 * flag and extension. The lowercase extension is looked up in ExtToCategory to get a category key.
 * Categories then turns that key into a Category that bundles a label, glyph, color, emoji and
 * one-letter tag, and any missed lookup falls back to GenericCategory. Each display property
 * checks for the synthetic ".." entry first, then for directories, and only then looks at the
 * extension, so a folder named "v1.zip" still shows as a folder. IsTextEditable keeps its own
 * extension list, separate from the category maps.
 */
using System.Collections.Generic;
using System.IO;

namespace FTPit.Models
{
    public class FtpItem
    {
        /// <summary>
        /// Name drives all derived properties; the exact value ".." marks the parent-directory
        /// entry rather than a real file.
        /// </summary>
        public string Name { get; set; } = "";
        public string FullPath { get; set; } = "";
        public bool IsDirectory { get; set; }
        /// <summary>
        /// ListInternalAsync leaves this null for directories and for the ".." entry, which have no
        /// byte count.
        /// </summary>
        public long? Size { get; set; }
        /// <summary>
        /// Preformatted display text, empty when no modification date is known; nothing here parses
        /// it back into a date.
        /// </summary>
        public string Modified { get; set; } = "";

        /// <summary>
        /// Lowercased extension without its dot, or empty. For example, "Photo.JPG" gives "jpg",
        /// "data.tar.gz" gives only "gz", and ".gitignore" gives "gitignore", which is why that
        /// name appears in the maps. Lowercasing matters because both dictionaries use the default
        /// case-sensitive comparer.
        /// </summary>
        private string Ext => Path.GetExtension(Name ?? string.Empty)
            ?.TrimStart('.')
            ?.ToLowerInvariant() ?? "";

        /// <summary>
        /// Two-step lookup, extension to key and then key to Category. An extension missing from
        /// ExtToCategory, or a key missing from Categories, yields GenericCategory instead of
        /// throwing, so a mistyped key shows up as a plain "File".
        /// </summary>
        private Category GetCategory()
        {
            string ext = Ext;
            if (string.IsNullOrWhiteSpace(ext)) return GenericCategory;
            if (!ExtToCategory.TryGetValue(ext, out string key)) return GenericCategory;
            return Categories.TryGetValue(key, out Category cat) ? cat : GenericCategory;
        }

        /// <summary>
        /// Text for the type column; the ".." entry gets an empty label.
        /// </summary>
        public string TypeLabel
        {
            get
            {
                if (Name == "..") return "";
                if (IsDirectory) return "Cartella";
                string ext = Ext;
                if (string.IsNullOrWhiteSpace(ext)) return "File";
                // The ContainsKey check keeps category labels for mapped extensions only. An
                // unmapped one is shown by name, so "notes.abc" gives "File ABC" and "page.cshtml"
                // gives "File CSHTML".
                if (ExtToCategory.ContainsKey(ext)) return GetCategory().Label;
                return "File " + ext.ToUpperInvariant();
            }
        }

        /// <summary>
        /// Returns a single private-use-area character meant for an icon font. Extensionless files
        /// take GlyphPage directly, which is the same glyph GenericCategory would give.
        /// </summary>
        public string FileIcon
        {
            get
            {
                if (Name == "..") return GlyphUp;
                if (IsDirectory) return GlyphFolder;
                if (string.IsNullOrWhiteSpace(Ext)) return GlyphPage;
                return GetCategory().Glyph;
            }
        }

        /// <summary>
        /// Hex color strings. Extensionless files get "#555555", matching GenericCategory, so they
        /// look like unmapped files.
        /// </summary>
        public string FileIconColor
        {
            get
            {
                if (Name == "..") return "#777777";
                if (IsDirectory) return "#D4901A";
                if (string.IsNullOrWhiteSpace(Ext)) return "#555555";
                return GetCategory().Color;
            }
        }

        /// <summary>
        /// Emoji counterpart of FileIcon, with the same branch order and the same fallbacks.
        /// </summary>
        public string EmojiIcon
        {
            get
            {
                if (Name == "..") return "⬆";
                if (IsDirectory) return "📁";
                if (string.IsNullOrWhiteSpace(Ext)) return "📄";
                return GetCategory().Emoji;
            }
        }

        public string MinimalTag
        {
            get
            {
                if (Name == "..") return "↑";
                if (IsDirectory) return "D";
                // No separate extensionless branch is needed because GetCategory already returns
                // GenericCategory, giving "?". For example, "song.mp3" gives "A" and "a.bin" gives
                // "?".
                return GetCategory().Letter.ToString();
            }
        }

        /// <summary>
        /// Adds a prompt marker to the one-letter tag, e.g. "❯Z" for a zip file or "❯D" for a
        /// directory.
        /// </summary>
        public string PromptTag => "❯" + MinimalTag;

        public string AsciiTag
        {
            get
            {
                if (Name == "..") return "[..]";
                if (IsDirectory) return "[DIR]";
                // Built from the raw extension rather than the maps, so unknown types still show
                // their extension.
                string ext = Ext.ToUpperInvariant();
                if (string.IsNullOrWhiteSpace(ext)) return "[FILE]";
                // Caps the tag body at five characters: "design.sketch" gives "[SKETC]", while
                // "a.docx" stays "[DOCX]".
                if (ext.Length > 5) ext = ext.Substring(0, 5);
                return "[" + ext + "]";
            }
        }

        /// <summary>
        /// Several categories share a glyph (GlyphDocument serves word, ppt, text, font and ebook),
        /// so FileIconColor is what tells them apart.
        /// </summary>
        private const string GlyphArchive = "\uE7B8";
        private const string GlyphImage = "\uEB9F";
        private const string GlyphVideo = "\uE8B2";
        private const string GlyphAudio = "\uE8D6";
        private const string GlyphPdf = "\uEA90";
        private const string GlyphDocument = "\uE8A5";
        private const string GlyphTable = "\uE9F9";
        private const string GlyphCode = "\uE943";
        private const string GlyphExe = "\uE756";
        private const string GlyphPage = "\uE7C3";
        private const string GlyphFolder = "\uE8B7";
        private const string GlyphUp = "\uE7EA";

        /// <summary>
        /// Keys must match the values used in ExtToCategory. Each letter is distinct, and none is
        /// 'D' or '?', so MinimalTag never confuses a category with a directory or with the generic
        /// fallback.
        /// </summary>
        private static readonly Dictionary<string, Category> Categories =
            new Dictionary<string, Category>
            {
                ["archive"]  = new Category("Archivio", GlyphArchive, "#2A9090", "📦", 'Z'),
                ["image"]    = new Category("Immagine", GlyphImage, "#C2185B", "🖼", 'I'),
                ["video"]    = new Category("Video", GlyphVideo, "#7B1FA2", "🎬", 'V'),
                ["audio"]    = new Category("Audio", GlyphAudio, "#0097A7", "🎵", 'A'),
                ["pdf"]      = new Category("Documento PDF", GlyphPdf, "#C62828", "📕", 'P'),
                ["word"]     = new Category("Documento Word", GlyphDocument, "#1565C0", "📘", 'W'),
                ["excel"]    = new Category("Foglio Excel", GlyphTable, "#2E7D32", "📗", 'X'),
                ["ppt"]      = new Category("Presentazione", GlyphDocument, "#E65100", "📙", 'S'),
                ["text"]     = new Category("Documento di testo", GlyphDocument, "#555555", "📄", 'T'),
                ["web"]      = new Category("File Web", GlyphCode, "#827717", "🌐", 'H'),
                ["code"]     = new Category("Codice sorgente", GlyphCode, "#6A1B9A", "💻", 'C'),
                ["exe"]      = new Category("Eseguibile", GlyphExe, "#4E342E", "⚙", 'E'),
                ["font"]     = new Category("Font", GlyphDocument, "#37474F", "🔤", 'F'),
                ["disk"]     = new Category("Immagine disco", GlyphArchive, "#455A64", "💿", 'K'),
                ["database"] = new Category("Database", GlyphTable, "#00695C", "🗄", 'B'),
                ["design"]   = new Category("File di design", GlyphImage, "#AD1457", "🎨", 'G'),
                ["ebook"]    = new Category("Ebook", GlyphDocument, "#5D4037", "📚", 'O'),
                ["config"]   = new Category("Configurazione", GlyphCode, "#616161", "🔧", 'N'),
                ["backup"]   = new Category("Backup", GlyphPage, "#8D6E63", "🗃", 'U'),
            };

        /// <summary>
        /// Returned whenever an extension is missing or unmapped; its '?' letter and "#555555"
        /// color are reused by the extensionless branches above.
        /// </summary>
        private static readonly Category GenericCategory =
            new Category("File", GlyphPage, "#555555", "📄", '?');

        /// <summary>
        /// Maps many extensions onto each category key; all entries are lowercase to match Ext.
        /// This indexer-style initializer lets a repeated extension silently take the last mapping
        /// rather than throwing.
        /// </summary>
        private static readonly Dictionary<string, string> ExtToCategory =
            new Dictionary<string, string>
            {
                ["zip"]="archive", ["rar"]="archive", ["7z"]="archive", ["tar"]="archive",
                ["gz"]="archive", ["tgz"]="archive", ["bz2"]="archive", ["xz"]="archive", ["cab"]="archive",
                ["jpg"]="image", ["jpeg"]="image", ["png"]="image", ["gif"]="image",
                ["webp"]="image", ["bmp"]="image", ["tif"]="image", ["tiff"]="image",
                ["svg"]="image", ["ico"]="image", ["heic"]="image", ["heif"]="image", ["avif"]="image",
                ["mp4"]="video", ["mkv"]="video", ["avi"]="video", ["mov"]="video", ["wmv"]="video", ["webm"]="video",
                ["flv"]="video", ["m4v"]="video", ["3gp"]="video", ["mpg"]="video", ["mpeg"]="video",
                ["mp3"]="audio", ["wav"]="audio", ["flac"]="audio", ["ogg"]="audio", ["m4a"]="audio",
                ["aac"]="audio", ["wma"]="audio", ["opus"]="audio",
                ["pdf"]="pdf",
                ["doc"]="word", ["docx"]="word", ["odt"]="word",
                ["xls"]="excel", ["xlsx"]="excel", ["ods"]="excel",
                ["ppt"]="ppt", ["pptx"]="ppt", ["odp"]="ppt",
                ["txt"]="text", ["md"]="text", ["rtf"]="text", ["csv"]="text", ["log"]="text",
                ["html"]="web", ["htm"]="web", ["css"]="web", ["js"]="web",
                ["json"]="web", ["xml"]="web", ["ts"]="web", ["jsx"]="web", ["tsx"]="web", ["vue"]="web",
                ["cs"]="code", ["cpp"]="code", ["c"]="code", ["h"]="code", ["hpp"]="code",
                ["java"]="code", ["py"]="code", ["php"]="code", ["rb"]="code", ["go"]="code",
                ["rs"]="code", ["sql"]="code", ["sh"]="code", ["bat"]="code", ["ps1"]="code",
                ["swift"]="code", ["kt"]="code", ["lua"]="code", ["pl"]="code",
                ["exe"]="exe", ["msi"]="exe", ["dll"]="exe", ["apk"]="exe", ["app"]="exe", ["deb"]="exe", ["rpm"]="exe",
                ["ttf"]="font", ["otf"]="font", ["woff"]="font", ["woff2"]="font",
                ["iso"]="disk", ["img"]="disk", ["dmg"]="disk", ["vhd"]="disk",
                ["db"]="database", ["sqlite"]="database", ["mdb"]="database", ["accdb"]="database",
                ["psd"]="design", ["ai"]="design", ["indd"]="design", ["xd"]="design", ["sketch"]="design", ["fig"]="design",
                ["epub"]="ebook", ["mobi"]="ebook", ["azw3"]="ebook",
                ["yaml"]="config", ["yml"]="config", ["ini"]="config", ["cfg"]="config", ["conf"]="config",
                ["config"]="config", ["env"]="config", ["toml"]="config", ["gitignore"]="config",
                ["bak"]="backup", ["old"]="backup", ["tmp"]="backup",
            };

        /// <summary>
        /// Immutable value bundle: GetCategory hands out copies, so callers cannot change the
        /// shared table entries.
        /// </summary>
        private readonly struct Category
        {
            public readonly string Label;
            public readonly string Glyph;
            public readonly string Color;
            public readonly string Emoji;
            public readonly char Letter;

            public Category(string label, string glyph, string color, string emoji, char letter)
            {
                Label = label;
                Glyph = glyph;
                Color = color;
                Emoji = emoji;
                Letter = letter;
            }
        }

        /// <summary>
        /// Extensionless files such as "README" count as editable. The list is independent of the
        /// category maps: "cshtml" and "razor" are editable without a category, while mapped types
        /// such as "rtf" or "vue" are not.
        /// </summary>
        public bool IsTextEditable
        {
            get
            {
                if (IsDirectory || Name == "..") return false;
                string ext = Ext;
                if (string.IsNullOrWhiteSpace(ext)) return true;
                switch (ext)
                {
                    case "txt": case "csv": case "css": case "cpp": case "cfg": case "log":
                    case "xml": case "htm": case "hpp": case "php": case "ps1": case "sql":
                    case "bat": case "yml": case "ini": case "env": case "md": case "js":
                    case "ts": case "cs": case "py": case "rb": case "rs": case "go":
                    case "sh": case "json": case "java": case "html": case "yaml":
                    case "conf": case "toml": case "cshtml": case "config": case "razor":
                    case "gitignore": case "c": case "h":
                        return true;
                    default:
                        return false;
                }
            }
        }
    }
}
