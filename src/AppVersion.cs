using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ZendeRio {
    // ONE place that says what this build is, so every window title shows the same text.
    public static class AppVersion {
        public const string Number  = "1.0.0";
        public const bool   TuneLocked = true;


        public const string Edition = "Logger Edition";

        // When the exe was written, or DateTime.MinValue if that cannot be read.
        public static DateTime Built {
            get {
                // This is the exe file's last write time, in local time. MinValue drops the
                // "built" part from Text.
                try { return File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location); }
                catch (Exception) { return DateTime.MinValue; }
            }
        }

        // The informational version the exe was built with, so a screenshot says which copy it shows.
        // null when there is none, when it is just the number, or when it starts with "1.0.0.".
        public static string Build {
            get {
                try {
                    object[] v = Assembly.GetExecutingAssembly()
                        .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false);
                    string info = v.Length > 0 ? ((AssemblyInformationalVersionAttribute)v[0]).InformationalVersion : null;
                    // The "1.0.0." prefix is literal and does not follow Number.
                    return string.IsNullOrEmpty(info) || info == Number || info.StartsWith("1.0.0.") ? null : info;
                } catch (Exception) { return null; }
            }
        }

        // "RPM Tuner Log 1.0.0 Logger Edition (<build>; built yyyy-MM-dd HH:mm)"
        public static string Text {
            get {
                DateTime t = Built;
                string b = Build;
                // CULTURE PINNED: the default uses the MACHINE locale
                string when = t == DateTime.MinValue ? null
                            : "built " + t.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                string s = "RPM Tuner Log " + Number + " " + Edition;
                // Both parts give "(build; built ...)", one part gives just that part in brackets,
                // and neither gives no brackets.
                return b == null && when == null ? s
                     : s + " (" + (b == null ? when : when == null ? b : b + "; " + when) + ")";
            }
        }
    }
}
