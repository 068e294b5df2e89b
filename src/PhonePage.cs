namespace ZendeRio
{
    /// <summary>
    /// Who may reach the phone page, from the settings http, http_lan and http_lan_control
    /// (SetupForm.SetPhone writes them) and the --no-http, --lan and --lan-control flags.
    /// </summary>
    public static class PhonePage
    {
        /// <summary>0 off, 1 this PC only, 2 the network watching, 3 the network with recording.</summary>
        public static int Level(Settings s)
        {
            if (s == null) return 1;
            if (s.GetInt("http", 1) == 0) return 0;
            if (s.GetInt("http_lan_control", 0) == 1) return 3;
            return s.GetInt("http_lan", 0) == 1 ? 2 : 1;
        }

        public static string Name(int level)
        {
            switch (level)
            {
                case 0: return "Off";
                case 1: return "This PC only";
                case 2: return "Network, watch only";
                default: return "Network, with recording";
            }
        }

        /// <summary>False when nothing is to be served; else whether the network may watch, and control.</summary>
        public static bool Resolve(Settings s, bool noHttp, bool lanFlag, bool lanControlFlag, out bool lan, out bool control)
        {
            lan = control = false;
            if (noHttp) return false;
            int level = Level(s);
            if (level == 0 && !lanFlag && !lanControlFlag) return false;
            control = lanControlFlag || level == 3;
            lan = control || lanFlag || level >= 2;
            return true;
        }
    }
}
