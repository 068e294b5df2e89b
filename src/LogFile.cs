using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

using System.Windows.Forms;
using Microsoft.Win32;

namespace ZendeRio
{
    public static class LogFile
    {
        private const string PolicyKey = @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";
        private const string BinKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\BitBucket\Volume\";

        [DllImport("kernel32.dll", EntryPoint = "GetVolumePathName", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumePathName(string fileName, StringBuilder volumePathName, int bufferLength);

        [DllImport("kernel32.dll", EntryPoint = "GetVolumeNameForVolumeMountPoint", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeNameForVolumeMountPoint(string volumeMountPoint, StringBuilder volumeName, int bufferLength);

        public static string Dir
        {
            get { return Paths.Logs; }
        }
        /// <summary>The year-month-day-hour-minute-second stamp in a file's NAME
        /// ("pull-20260618-201456.csv" gives "20260618-201456"), or "" for a file
        /// someone copied in under another name.</summary>
        public static string Stamp(string pathOrName)
        {
            string n = Path.GetFileName(pathOrName);
            int dash = n.IndexOf('-');
            // All 15 characters after the first dash must be there. Only the first dash counts, so
            // whatever comes before it is skipped.
            if (dash < 0 || n.Length < dash + 1 + 15) return "";
            return n.Substring(dash + 1, 15);
        }
        /// <summary>When a log or a map was made - from the timestamp in its name where
        /// there is one, otherwise from the file's date on disk.</summary>
        public static DateTime When(string path)
        {
            DateTime d;
            // A stamp that is not a valid date and time falls back to the file's date.
            // DateTime.MinValue, when even that fails, puts the file last in a newest-first list.
            if (DateTime.TryParseExact(Stamp(path), "yyyyMMdd-HHmmss", Inv, DateTimeStyles.None, out d)) return d;
            try { return File.GetLastWriteTime(path); }
            catch { return DateTime.MinValue; }
        }
        /// <summary>A CSV that is one of the dash's logs or a dyno's run, as against some other CSV.
        /// The dash's own logs are told by their name ("pull-"/"sim-"); anything else counts when
        /// its first line starts with a "Time" column. Only the first line is read, so this stays
        /// cheap across a folder that holds a lot of files.</summary>
        private static bool IsLog(string path)
        {
            string n = Path.GetFileName(path);
            if (n.StartsWith("pull-", StringComparison.OrdinalIgnoreCase)
                || n.StartsWith("sim-", StringComparison.OrdinalIgnoreCase)) return true;
            string top = LogText.FirstLine(path);
            // Leading quotes and spaces are skipped so a quoted "Time" header still counts; a file
            // with no first line is not a log.
            return top != null && top.TrimStart('"', ' ').StartsWith("Time", StringComparison.OrdinalIgnoreCase);
        }

        // Every log in the Logs folder, newest first - see FilesIn.
        public static List<String> Files()
        {
            return FilesIn(Dir);
        }
        // True for the files a listening session saves, whose names start "listen-".
        public static bool IsListen(string path) { string n = Path.GetFileName(path) ?? ""; return n.StartsWith("listen-", StringComparison.OrdinalIgnoreCase); }

        /// <summary>True when <paramref name="csv"/> has a right to claim <paramref name="video"/>. Both must be
        /// in the same folder and the video must be an .mp4. A video under the log's own name belongs to it
        /// unless another log's note names that video. A video whose name is the log's name plus a counter
        /// ("-2" to "-99"), or the other way round, belongs to it when the log's note names it and no log under
        /// the video's own name claims it; a counted copy of the log's name with no log of its own also
        /// belongs to it.</summary>
        public static bool OwnsVideo(string csv, string video)
        {
            try
            {
                if (string.IsNullOrEmpty(csv) || string.IsNullOrEmpty(video)) return false;
                string full1 = Path.GetFullPath(csv), full2 = Path.GetFullPath(video);
                if (!string.Equals(Path.GetExtension(full2), ".mp4", StringComparison.OrdinalIgnoreCase)) return false;
                string dir = Path.GetDirectoryName(full1) ?? "";
                if (!string.Equals(dir, Path.GetDirectoryName(full2) ?? "", StringComparison.OrdinalIgnoreCase)) return false;
                string stem = Path.GetFileNameWithoutExtension(full1), cam = Path.GetFileNameWithoutExtension(full2),
                       file = Path.GetFileName(full2);
                if (stem.Length == 0) return false;
                bool yours = Names(full1, file);
                string rootC = Shorter(stem), rootV = Shorter(cam);
                // Same name: the log owns the clip unless another CSV sharing its root names that
                // clip in its note. The root is the stem less any counter, so "run-3.csv" is
                // checked against every "run*.csv".
                if (string.Equals(cam, stem, StringComparison.OrdinalIgnoreCase)) return yours || !NamedElsewhere(dir, full1, rootC ?? stem, file);
                // aC means the clip is the log's name plus a counter (run.csv, run-2.mp4). aV
                // means the log is the clip's name plus a counter (run-2.csv, run.mp4).
                bool aC = rootV != null && string.Equals(rootV, stem, StringComparison.OrdinalIgnoreCase);
                bool aV = rootC != null && string.Equals(rootC, cam, StringComparison.OrdinalIgnoreCase);
                if (!aC && !aV) return false;
                string csvC = Path.Combine(dir, cam + ".csv");
                // A log under the clip's own name has the first claim on it.
                bool mine = File.Exists(csvC);
                // A counted clip with no log of its own falls to the log it was counted from, note
                // or no note.
                if (aC && !mine) return true;
                // Otherwise this log's note must name the clip, and a log under the clip's own
                // name must not name it too.
                return yours && !(mine && Names(csvC, file));
            }
            catch { return false; }
        }

        /// <summary>True when another CSV in the same folder, whose name starts with
        /// <paramref name="root"/>, names this video in its note.</summary>
        private static bool NamedElsewhere(string dir, string self, string root, string file)
        {
            // A three-letter extension in a search pattern also matches longer ones such as
            // ".csvx", which is why the extension is checked again.
            try { foreach (string c in Directory.GetFiles(dir, root + "*.csv"))
                      if (string.Equals(Path.GetExtension(c), ".csv", StringComparison.OrdinalIgnoreCase)
                          && !string.Equals(Path.GetFullPath(c), self, StringComparison.OrdinalIgnoreCase)
                          && Names(c, file)) return true; }
            catch { }
            return false;
        }

        // The stem without a trailing counter "-2" to "-99", or null when it has none.
        private static string Shorter(string stem)
        {
            int dash = stem.LastIndexOf('-');
            // A dash at the very start is not a counter separator, so "-5" is left alone.
            if (dash <= 0) return null;
            string tail = stem.Substring(dash + 1);
            int n;
            // Only a one- or two-digit tail from 2 to 99 counts. "run-7" gives "run", while
            // "run-1", "run-100" and "run-x" give null, and "run-07" counts as 7.
            return tail.Length > 0 && tail.Length <= 2 && int.TryParse(tail, NumberStyles.None, Inv, out n) && n >= 2 && n <= 99
                ? stem.Substring(0, dash) : null;
        }

        private static bool BareName(string name)
        {
            // Path separators are invalid file name characters, so a note naming "sub\clip.mp4" is
            // not taken as a bare name.
            return !string.IsNullOrEmpty(name) && name != "." && name != ".."
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        // The clip named by the first "video: <name>.mp4" line in this log's note. True when
        // that line names an .mp4; name is then the file name, or null when it is not a bare
        // file name. False when there is no note or no such line.
        private static bool NoteVideo(string csv, out string name)
        {
            name = null;
            string note = PullNote.Read(csv);
            if (note == null) return false;
            foreach (string raw in note.Split('\n'))
            {
                string line = raw.Trim();
                if (line.StartsWith("video: ", StringComparison.Ordinal))
                {
                    string n = line.Substring(7);
                    int mp4 = n.IndexOf(".mp4", StringComparison.OrdinalIgnoreCase);
                    // A video line with no name before ".mp4" ends the search as if there were no
                    // line; later lines are not looked at.
                    if (mp4 <= 0) return false;
                    // Cut just after ".mp4" so trailing text is ignored: "video: run.mp4 (front)"
                    // gives "run.mp4".
                    string cand = n.Substring(0, mp4 + 4);
                    // A name that is not bare still returns true, with name null. VideoFor then
                    // gives no clip rather than falling back to the same-name file.
                    if (BareName(cand)) name = cand;
                    return true;
                }
            }
            return false;
        }

        private static bool Names(string csv, string file)
        {
            string q;
            return NoteVideo(csv, out q) && q != null && string.Equals(q, file, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The clip that belongs to this log: the one its note names, or else the .mp4
        /// beside it under the same name - in either case only when the log owns it and it exists.</summary>
        public static string VideoFor(string csv)
        {
            try
            {
                string dir = Path.GetDirectoryName(csv) ?? "";
                string q;
                if (NoteVideo(csv, out q))
                {
                    if (q == null) return null;
                    string cand = Path.Combine(dir, q);
                    return OwnsVideo(csv, cand) && File.Exists(cand) ? cand : null;
                }
                string mine = Path.ChangeExtension(csv, ".mp4");
                return File.Exists(mine) && OwnsVideo(csv, mine) ? mine : null;
            }
            catch { return null; }
        }
        // The clips of listening sessions ("listen-*.mp4") that no run in the folder owns.
        // `claimed` adds the paths another list's pairing already matched, so the two lists
        // never both show one clip. Newest first.
        public static List<String> LoneVideos(string folder, ICollection<string> claimed)
        {
            List<String> lone = new List<String>();
            try
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return lone;
                // Compared as full path strings, ignoring case, so the paths in claimed must be
                // written the way GetFiles returns them.
                HashSet<string> own = new HashSet<string>(claimed == null ? new string[0] : claimed, StringComparer.OrdinalIgnoreCase);
                foreach (string mp4 in Directory.GetFiles(folder, "listen-*.mp4"))
                {
                    if (!string.Equals(Path.GetExtension(mp4), ".mp4", StringComparison.OrdinalIgnoreCase)) continue;
                    if (own.Contains(mp4)) continue;
                    // A clip with a same-name run beside it stays lone unless VideoFor for that
                    // run returns exactly this clip.
                    string csv = Path.ChangeExtension(mp4, ".csv");
                    // A clip stays a lone one while it is merely sitting beside a run that was not the one to name it.
                    if (!File.Exists(csv) || !string.Equals(VideoFor(csv), mp4, StringComparison.OrdinalIgnoreCase)) lone.Add(mp4);
                }
                lone.Sort(delegate(string a, string b) { return When(b).CompareTo(When(a)); });
            }
            catch { }
            return lone;
        }

        public static List<String> FilesIn(string folder)
        {
            List<String> files = new List<String>();
            if (string.IsNullOrEmpty(folder)) return files;
            // The folder itself and its "accessport" subfolder; only the CSVs IsLog accepts.
            Dictionary<string, DateTime> when = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            string[] dirs = new string[] { folder, Path.Combine(folder, "accessport") };
            foreach (string dir in dirs)
            {
                // Each folder has its own try, so one that cannot be read does not hide the other.
                try
                {
                    if (!Directory.Exists(dir)) continue;
                    foreach (string f in Directory.GetFiles(dir, "*.csv"))
                    {
                        if (!string.Equals(Path.GetExtension(f), ".csv", StringComparison.OrdinalIgnoreCase)) continue;
                        if (when.ContainsKey(f)) continue;
                        if (!IsLog(f)) continue;
                        when[f] = When(f);
                        files.Add(f);
                    }
                }
                catch { }
            }
            // Newest first, the name breaking a tie.
            files.Sort(delegate(string a, string b)
            {
                // Dates were read once per file above; the comparer only looks them up.
                int c = when[b].CompareTo(when[a]);
                return c == 0 ? string.Compare(Path.GetFileName(b), Path.GetFileName(a), StringComparison.OrdinalIgnoreCase) : c;
            });
            return files;
        }

        /// <summary>The first column whose header starts with any of these names, or -1.
        /// Lets the same reader take a dash log, an AccessPort download, or a wideband feed
        /// whose columns are in a different order, without guessing which it was given.</summary>
        public static int Find(string[] hdr, params string[] prefixes)
        {
            // Prefixes are tried in the order given, and the first one to match any column wins,
            // not the leftmost column. With "AFR", "Lambda", an AFR column is preferred wherever
            // it stands.
            foreach (string p in prefixes)
                for (int i = 0; i < hdr.Length; i++)
                    if (hdr[i].Trim().StartsWith(p, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        /// <summary>Parses one field, culture-free, and says whether it was a number at all -
        /// so a stray comma or a "NA" becomes a gap rather than a wrong figure. The index is
        /// checked first: the safe shape over catching an IndexOutOfRange per row.</summary>
        public static bool Num(string[] f, int i, out double v)
        {
            v = double.NaN;
            // A literal "NaN" or "Infinity" parses with the invariant culture, so those are
            // rejected here too.
            return i >= 0 && i < f.Length
                && Double.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                && !double.IsNaN(v) && !double.IsInfinity(v);
        }

        public static string Fmt(double v, string fmt)
        {
            // NaN, the gap Num leaves, prints as "-".
            return double.IsNaN(v) ? "-" : v.ToString(fmt, CultureInfo.InvariantCulture);
        }

        public static StreamReader Open(string path)
        {
            return LogText.Open(path);
        }

        /// <summary>A log that Excel has open is locked outright, so say what to do about it
        /// instead of showing the bare system error.</summary>
        public static string Friendly(Exception ex)
        {
            if (ex is IOException && ex.Message.IndexOf("being used by another process", StringComparison.OrdinalIgnoreCase) >= 0)
                return "open in another program (Excel?) - close it there first";
            return ex.Message;
        }

        // A DWORD value from the key, or -1 when the key or the value is missing or of another type.
        private static int Dword(RegistryKey k, string name)
        {
            object v = k == null ? null : k.GetValue(name);
            // A REG_DWORD comes back as int. A string, a QWORD or a missing key gives -1, which no
            // check below treats as switched on.
            if (!(v is int)) return -1;
            return (int)v;
        }

        /// <summary>
        /// Why deleting this file would not put it in the Recycle Bin, or null when it would.
        /// </summary>
        public static string NoBin(string path)
        {
            // Any failure along the way comes back as a reason, so the caller warns rather than
            // promising the Recycle Bin.
            try
            {
                string full = Path.GetFullPath(path);
                // A "\\?\" prefix is taken as a long local path, not a share, so it goes on to the
                // drive type check.
                if (full.StartsWith(@"\\", StringComparison.Ordinal) && !full.StartsWith(@"\\?\", StringComparison.Ordinal)) return "it is on a network share";
                DriveType t = new DriveInfo(Path.GetPathRoot(full)).DriveType;
                if (t == DriveType.Network) return "it is on a network drive";
                if (t == DriveType.Removable) return "it is on a removable drive (a USB stick or a card)";
                if (t != DriveType.Fixed) return "this kind of drive has no Recycle Bin";
                // The user's policy is read first, then the machine's; either one set to 1 is
                // enough.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(PolicyKey))
                    if (Dword(k, "NoRecycleFiles") == 1) return "the Recycle Bin is switched off on this PC";
                // The 64-bit view is opened explicitly, so the same key is read whether the
                // process runs as 32- or 64-bit.
                using (RegistryKey m = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = m.OpenSubKey(PolicyKey))
                    if (Dword(k, "NoRecycleFiles") == 1) return "the Recycle Bin is switched off on this PC";
                // The per-volume entry is matched on the volume the GUID names, not on the drive
                // letter: a letter can be re-pointed after a mount, and the GUID under it is fixed.
                StringBuilder vol = new StringBuilder(300), guid = new StringBuilder(100);
                if (GetVolumePathName(full, vol, vol.Capacity) && GetVolumeNameForVolumeMountPoint(vol.ToString(), guid, guid.Capacity))
                {
                    string v = guid.ToString();
                    // The per-volume key is looked up under the GUID with its braces, cut out of
                    // the volume name.
                    int a = v.IndexOf('{'), b = v.IndexOf('}');
                    if (a >= 0 && b > a)
                        using (RegistryKey bin = Registry.CurrentUser.OpenSubKey(BinKey + v.Substring(a, b - a + 1)))
                        {
                            if (Dword(bin, "NukeOnDelete") == 1) return "the Recycle Bin is switched off for this drive";
                            // MaxCapacity is in megabytes. max is a long, so the product cannot
                            // overflow: 100 gives 104,857,600 bytes, and 4096 would already pass
                            // the int range.
                            long max = Dword(bin, "MaxCapacity");
                            if (max >= 0 && File.Exists(full) && new FileInfo(full).Length > max * 1048576)
                                return "the file is larger than this drive's Recycle Bin";
                        }
                }
                // Also null when there is no per-volume entry, or no volume GUID could be found.
                return null;
            }
            catch (Exception) { return "it could not be checked that there is a Recycle Bin here"; }
        }

        public static string DeleteQuestion(string name, string describe, string note, string noBin)
        {
            System.Text.StringBuilder q = new System.Text.StringBuilder();
            // noBin decides the wording. Null promises the Recycle Bin; anything else warns that
            // the delete is permanent and says why.
            q.Append("Delete ").Append(name).Append(noBin == null ? "?" : " for good?");
            q.Append("\r\n\r\n").Append(describe).Append("\r\n\r\n");
            if (noBin == null)
            {
                q.Append("It goes to the Recycle Bin");
                q.Append(note == null ? "." :
                    ", and its note (" + note + ") goes there with it.");
            }
            else
            {
                q.Append("THIS CANNOT BE UNDONE. It would not go to the Recycle Bin - ")
                 .Append(noBin).Append(" - so Windows deletes it at once.");
                if (note != null) q.Append(" Its note (" + note + ") is deleted with it.");
            }
            return q.ToString();
        }

        // Centres a dialog over its topmost owner - over the dash's board where the board is big
        // enough for the dialog - shrunk where needed to leave a margin inside it.
        public static void FitToOwner(Form f)
        {
            Form top = f.Owner;
            if (top == null) return;
            while (top.Owner != null) top = top.Owner;
            Rectangle r = top.Bounds;
            DashForm dash = top as DashForm;
            if (dash != null)
            {
                Rectangle board = dash.BoardScreenRect;
                // The board is used only when it can hold the dialog at its minimum size;
                // otherwise the whole top window is used.
                if (board.Width >= f.MinimumSize.Width && board.Height >= f.MinimumSize.Height) r = board;
            }
            int pad = Skin.S(12);
            // Never wider than the area less a margin on each side: an 800-wide area with a pad of
            // 12 caps the width at 776.
            int w = Math.Min(f.Width, r.Width - pad * 2);
            int h = Math.Min(f.Height, r.Height - pad * 2);
            // Centred on the area; the dialog's own size is only ever reduced, never grown.
            f.SetBounds(r.Left + (r.Width - w) / 2, r.Top + (r.Height - h) / 2, w, h);
        }

        public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
