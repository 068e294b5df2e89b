using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZendeRio
{
    // Writes files so that a failed write never leaves a half-written one behind.
    public static class SafeFile
    {
        // Called with a message when a file cannot be written, so the caller can tell the user
        // their change did not stick without this class knowing about WinForms at all.
        public static Action<string> Failed;

        // Write text to a file by way of a temporary sibling, then swap it in. The temporary has to
        // be on the same volume as the target, which putting it beside the target guarantees. If
        // the write fails anywhere the old file is untouched and the temporary is cleaned up, so
        // a power cut or a full disk can never leave behind a half-written settings or log file.
        public static bool Write(string path, string text)
        {
            // A fixed sibling name, so a leftover from an earlier failed write is simply
            // overwritten.
            string tmp = path + ".tmp";
            try
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(text);
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    fs.Write(bytes, 0, bytes.Length);
                    // Flushed through to the disk itself, not just the OS cache, before the swap.
                    fs.Flush(true);
                }
                // File.Replace needs an existing target, so a new file is moved into place
                // instead. No backup copy is kept.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
                return true;
            }
            catch (Exception ex)
            {
                // Cleanup errors are swallowed so that the original failure is the one reported.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                // Read once into a local so the delegate cannot become null between the check and
                // the call.
                Action<string> failed = Failed;
                if (failed != null)
                {
                    // A throwing handler must not turn the false return into an exception.
                    try { failed("could not save " + Path.GetFileName(path) + ": " + ex.Message); }
                    catch { }
                }
                return false;
            }
        }

        public static bool WriteLines(string path, IEnumerable<string> lines)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string line in lines) sb.Append(line).Append("\r\n");
            return Write(path, sb.ToString());
        }
    }
}
