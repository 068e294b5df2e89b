using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Collections.Generic;

namespace ZendeRio
{
    /// <summary>
    /// These defaults hold for whatever words a gauge line leaves out.
    /// </summary>
    public class GaugeSpec
    {
        public string Key = "";
        public string Style = "number";   // number | bar | round
        public string Size = "small";     // small | big
        public string Color = "auto";     // auto | cyan | pink | white | green | amber | red
    }

    public class GroupSpec
    {
        public string Name = "";
        public readonly List<GaugeSpec> Gauges = new List<GaugeSpec>();
    }

    public class PageSpec
    {
        public string Name = "";
        public readonly List<GroupSpec> Groups = new List<GroupSpec>();
    }

    /// <summary>
    /// The dashboard's extra pages: plain lines the person edits with Notepad, kept in the program's
    /// data folder (Paths.Data). A page is a name and its groups; a group is a name and its gauges; a
    /// gauge is a parameter key from the shared table, with three small choices -- how it is drawn,
    /// how big, what colour. Unknown-key handling is the caller's.
    /// </summary>
    public static class Pages
    {
        /// <summary>
        /// Resolved on every use, so it follows Paths.Data.
        /// </summary>
        public static string PathOf { get { return Paths.Data("pages.txt"); } }

        public static readonly string[] Styles = { "number", "bar", "round" };
        public static readonly string[] Sizes = { "small", "big" };
        public static readonly string[] Colors = { "auto", "cyan", "pink", "white", "green", "amber", "red" };

        /// <summary>
        /// Case does not matter. Null or an unknown name gives the caller's auto colour.
        /// </summary>
        public static Color ColorOf(string name, Color auto)
        {
            switch ((name ?? "auto").ToLowerInvariant())
            {
                case "cyan":  return Skin.Cyan;
                case "pink":  return Skin.Pink;
                case "white": return Skin.Text;
                case "green": return ColorTranslator.FromHtml("#5CE68A");
                case "amber": return ColorTranslator.FromHtml("#FFB84D");
                case "red":   return Skin.Bad;
                default:      return auto;
            }
        }

        /// <summary>
        /// Reads a pages file. A line a person wrote wrong -- an unknown word first on it, a bare
        /// "gauge" with no key -- is left out rather than guessed at; the optional notes list is told
        /// which lines those were.
        /// </summary>
        public static List<PageSpec> Load(string path)
        {
            return Load(path, null);
        }

        public static List<PageSpec> Load(string path, List<string> notes)
        {
            var pages = new List<PageSpec>();
            // A missing file gives no pages and no notes.
            if (!File.Exists(path)) return pages;
            PageSpec page = null; GroupSpec group = null;
            int lineNo = 0;
            foreach (string raw in File.ReadAllLines(path))
            {
                lineNo++;
                string line = raw.Trim();
                // Only whole lines can be comments; a '#' later in a line is read as part of it.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int sp = line.IndexOfAny(new[] { ' ', '\t' });
                // The keyword's case does not matter; the rest keeps its case for names and keys.
                string head = (sp < 0 ? line : line.Substring(0, sp)).ToLowerInvariant();
                string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
                if (head == "page")
                {
                    // An unnamed page is numbered by position: the third page becomes "Page 3".
                    // The group is reset so later gauges cannot land in the previous page's group.
                    page = new PageSpec { Name = rest.Length > 0 ? rest : ("Page " + (pages.Count + 1)) };
                    pages.Add(page); group = null;
                }
                else if (head == "group")
                {
                    // A group or gauge before any page line goes on an implicit "Page 1".
                    if (page == null) { page = new PageSpec { Name = "Page 1" }; pages.Add(page); }
                    group = new GroupSpec { Name = rest.Length > 0 ? rest : ("Group " + (page.Groups.Count + 1)) };
                    page.Groups.Add(group);
                }
                else if (head == "gauge")
                {
                    if (page == null) { page = new PageSpec { Name = "Page 1" }; pages.Add(page); }
                    if (group == null) { group = new GroupSpec { Name = "Group 1" }; page.Groups.Add(group); }
                    string[] bits = rest.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // The page and group made just above stay even when this line is left out.
                    if (bits.Length == 0) { Note(notes, path, lineNo, "names no gauge - left out"); continue; }
                    // The key is kept as written. Whether it names a real parameter is the
                    // caller's concern.
                    var g = new GaugeSpec { Key = bits[0] };
                    for (int i = 1; i < bits.Length; i++)
                    {
                        string w = bits[i].ToLowerInvariant();
                        // The words may come in any order. A later word of the same kind replaces
                        // an earlier one.
                        if (Array.IndexOf(Styles, w) >= 0) g.Style = w;
                        else if (Array.IndexOf(Sizes, w) >= 0) g.Size = w;
                        else if (Array.IndexOf(Colors, w) >= 0) g.Color = w;
                        else Note(notes, path, lineNo, "\"" + bits[i] + "\" is not a style, a size or a colour - not used (" + raw.Trim() + ")");
                    }
                    group.Gauges.Add(g);
                }
                else Note(notes, path, lineNo, "starts with none of page, group, gauge - left out (" + raw.Trim() + ")");
            }
            return pages;
        }

        private static void Note(List<string> notes, string path, int line, string what)
        {
            // Only the file name goes into the note, not the folder.
            if (notes != null) notes.Add(Path.GetFileName(path) + " line " + line + ": " + what);
        }

        /// <summary>
        /// Load reads this back, because its Trim ignores the indentation. A name with edge spaces
        /// comes back trimmed, and an empty name comes back numbered.
        /// </summary>
        public static void Save(string path, List<PageSpec> pages)
        {
            var sb = new StringBuilder();
            sb.AppendLine("# RPM Tuner Log - extra dashboard pages. MAIN is built in and is not here.");
            sb.AppendLine("# page <name> / group <name> / gauge <key> [number|bar|round] [small|big] [auto|cyan|pink|white|green|amber|red]");
            sb.AppendLine("# Edited from the screen (tap a gauge, or the ... menu's Add gauge to / Add group) or by hand; read when the app starts.");
            foreach (PageSpec pg in pages)
            {
                sb.AppendLine();
                sb.AppendLine("page " + pg.Name);
                foreach (GroupSpec gr in pg.Groups)
                {
                    sb.AppendLine("  group " + gr.Name);
                    foreach (GaugeSpec gg in gr.Gauges)
                        sb.AppendLine("    gauge " + gg.Key + " " + gg.Style + " " + gg.Size + " " + gg.Color);
                }
            }
            SafeFile.Write(path, sb.ToString());
        }
    }
}
