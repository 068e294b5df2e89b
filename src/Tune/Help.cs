using System.Collections.Generic;

namespace ZendeRio.Tune {
    // What the HELP menu stands on. Plain structure, no UI types: one HelpSheet is one
    // window.
    public sealed class HelpItem {
        public enum Kind { Text, Step, Key, Control, File, Warn }
        public Kind K;
        /// <summary>
        /// Text, Step and Warn use only A.
        /// </summary>
        public string A;          // what is named: the paragraph, the number, the key, the control, the file
        public string B;          // the meaning, when there are two to line up
        /// <summary>
        /// B stays null for the one-part kinds: Text, Step and Warn.
        /// </summary>
        public HelpItem(Kind k, string a, string b) { K = k; A = a; B = b; }
        public static HelpItem Text(string t) { return new HelpItem(Kind.Text, t, null); }
        public static HelpItem Step(string t) { return new HelpItem(Kind.Step, t, null); }
        public static HelpItem Key(string k, string what) { return new HelpItem(Kind.Key, k, what); }
        public static HelpItem Control(string name, string what) { return new HelpItem(Kind.Control, name, what); }
        public static HelpItem File(string name, string what) { return new HelpItem(Kind.File, name, what); }
        public static HelpItem Warn(string t) { return new HelpItem(Kind.Warn, t, null); }
    }

    public sealed class HelpSection {
        public string Title;
        public List<HelpItem> Items = new List<HelpItem>();
        /// <summary>
        /// Items keep the order given. HelpSheet keeps its sections in the order given as well.
        /// </summary>
        public HelpSection(string title, params HelpItem[] items) {
            Title = title; Items.AddRange(items);
        }
    }

    public sealed class HelpSheet {
        public string Title;
        public string Intro;
        public List<HelpSection> Sections = new List<HelpSection>();
        public HelpSheet(string title, string intro, params HelpSection[] sections) {
            Title = title; Intro = intro; Sections.AddRange(sections);
        }
    }
}
