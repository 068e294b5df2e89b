using System;
using System.IO;

namespace ZendeRio {
    // Where the program's data lives: the folder that holds settings.txt, the logs and the
    // program's own copies of the definitions, and where the program itself is.
    public static class Paths {
        // A folder of its own under the local application data folder.
        public const string DataFolderName = "RPM Tuner Log";

        // Set to 1 in the environment, this makes the program folder look read-only, so the
        // fallback can be exercised by the tests.
        public const string ReadOnlyTestVariable = "ZENDERIO_PROGRAM_READONLY";

        /// <summary>
        /// Volatile so the unlocked check in Decide sees a finished write.
        /// </summary>
        static volatile string _data, _why;

        static readonly object _lock = new object();

        // The folder this program is running from.
        public static string ProgramDir {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        /// <summary>
        /// The first access decides the folder, and it then stays fixed until Reset.
        /// </summary>
        public static string DataDir { get { Decide(); return _data; } }

        // True when both folders are the same one.
        public static bool DataIsProgram { get { return SameFolder(DataDir, ProgramDir); } }

        // Why DataDir is what it is.
        public static string DataWhy { get { Decide(); return _why; } }

        public static string Describe() {
            return "Data       " + DataDir + "   (" + DataWhy + ")"
                + (DataIsProgram ? "" : "; the program itself, defs\\ and web\\ are in " + ProgramDir);
        }

        public static string Data(string name) { return Path.Combine(DataDir, name); }

        public static string Logs { get { return Path.Combine(DataDir, "logs"); } }

        // A file shipped next to the program.
        public static string Shipped(string name) {
            return Path.Combine(ProgramDir, name);
        }

        // A definition file: the data folder's own copy when there is one, else the shipped one.
        public static string Defs(string name) {
            string shipped = Path.Combine(Path.Combine(ProgramDir, "defs"), name);
            // When data and program share one folder, only the shipped copy exists.
            if (DataIsProgram) return shipped;
            try {
                string own = OwnDefs(name);
                if (File.Exists(own))
                    return own;
            } catch { /* a malformed path is just not a place to read from */ }
            return shipped;
        }

        public static string OwnDefs(string name) {
            return Path.Combine(Path.Combine(DataDir, "defs"), name);
        }

        // Where a tool's output file goes.
        public static string ToolOut(string name) {
            // When the data folder is the program folder, the plain name is returned, which is
            // relative to the current directory.
            return DataIsProgram ? name : Path.Combine(DataDir, name);
        }

        /// <summary>
        /// The next access decides again, which lets tests change the environment variable between
        /// runs.
        /// </summary>
        public static void Reset() {
            lock (_lock) { _data = null; _why = null; }
        }

        static void Decide() {
            // Double-checked: the fast path takes no lock, and the second check stops two threads
            // from both choosing.
            if (_data != null) return;
            string program, why, data;
            lock (_lock) {
                if (_data != null) return;
                program = ProgramDir;
                data = Choose(program, out why);
                // _why is written before _data, so a reader that sees _data set also finds _why
                // set.
                _why = why;
                _data = data;
            }
        }

        static string Choose(string program, out string why) {
            try {
                bool pretendReadOnly =
                    Environment.GetEnvironmentVariable(ReadOnlyTestVariable) == "1";
                // Existing data is checked before write access, so an established program folder
                // is kept without probing it.
                if (!pretendReadOnly) {
                    // A folder already in use is not given away: settings.txt or logs\ in
                    // the program folder wins.
                    if (File.Exists(Path.Combine(program, "settings.txt"))
                            || Directory.Exists(Path.Combine(program, "logs"))) {
                        why = "the program folder, which already holds settings.txt or logs\\";
                        return program;
                    }
                    if (CanWrite(program, out why)) {
                        why = "the program folder, which can be written";
                        return program;
                    }
                    why = "the program folder cannot be written: " + why;
                } else {
                    why = "the program folder is treated as read-only ("
                        + ReadOnlyTestVariable + "=1, a test)";
                }
                string folder = LocalAppData();
                if (String.IsNullOrEmpty(folder)) {
                    // The program folder is returned even though it cannot be written.
                    why += "; Windows names no local application data folder, so the program folder is used all the same";
                    return program;
                }
                folder = Path.Combine(folder, DataFolderName);
                try { Directory.CreateDirectory(folder); } catch (Exception ex) {
                    why += "; " + folder + " could not be made (" + ex.Message
                        + "), so the program folder is used all the same";
                    return program;
                }
                return folder;
            } catch (Exception ex) {
                why = "the program folder (the data folder could not be worked out: " + ex.Message + ")";
                return program;
            }
        }

        static string LocalAppData() {
            string dir = null;
            // The environment variable is tried first, and GetFolderPath is the fallback.
            try { dir = Environment.GetEnvironmentVariable("LOCALAPPDATA"); } catch { }
            // Only a full path, never one relative to the current folder.
            if (!String.IsNullOrEmpty(dir) && Path.IsPathRooted(dir)) return dir;
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }

        // True only if a file can really be created next to the program, and is not redirected
        // to the VirtualStore. The probe is deleted again when it is closed.
        static bool CanWrite(string folder, out string failed) {
            failed = null;
            string probe = Path.Combine(folder,
                "zenderio-probe-" + Guid.NewGuid().ToString("N") + ".tmp");
            try {
                // A GUID name with CreateNew never overwrites an existing file, and DeleteOnClose
                // removes the probe when the stream is disposed.
                using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write,
                                      FileShare.None, 1, FileOptions.DeleteOnClose)) {
                    // The check runs while the stream is open, because the probe is gone once it
                    // is closed.
                    if (Redirected(probe)) {
                        failed = "Windows redirects what is written there to its VirtualStore";
                        return false;
                    }
                }
                return true;
            } catch (Exception ex) {
                failed = ex.Message;
                return false;
            }
        }

        // True when the file turned up in the user's VirtualStore instead.
        static bool Redirected(string file) {
            try {
                string f = Path.GetFullPath(file);
                string root = Path.GetPathRoot(f);
                string here = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // A path no longer than its root is the root itself and has nothing to look for.
                if (String.IsNullOrEmpty(root) || String.IsNullOrEmpty(here) || f.Length <= root.Length)
                    return false;
                return File.Exists(Path.Combine(Path.Combine(here, "VirtualStore"),
                                                f.Substring(root.Length)));
            } catch {
                return false;
            }
        }

        static bool SameFolder(string a, string b) {
            try {
                // Trailing separators are trimmed so "C:\a\" matches "C:\a", and case is ignored
                // as Windows paths do.
                string A = Path.GetFullPath(a).TrimEnd('\\', '/');
                string B = Path.GetFullPath(b).TrimEnd('\\', '/');
                return String.Equals(A, B, StringComparison.OrdinalIgnoreCase);
            } catch {
                // If a path cannot be resolved, the raw strings are compared instead.
                return String.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
