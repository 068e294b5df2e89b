using System;
using System.Windows.Forms;

namespace ZendeRio
{
    // Rebuilds the decode independently and compares it with what the live log recorded.
    public class VerifyVerdict
    {
        public const int Agrees = 0;       // ran, nothing differed
        public const int Mismatch = 1;     // ran, a row disagreed: real information
        public const int CouldNotRun = 2;  // didn't run: nothing is known, nothing is proved

        /// Wraps 'say' so a FAIL row is remembered. Append(String) escalates to the UI
        /// thread, so the flag is set at gather time - the removal is a posted UI message
        /// that would fire after a flag read here, and Click would work out the verdict
        /// from the profile read instead of the comparison just made.
        private bool _rowFailed;
        /// <summary>
        /// Lines pass through unchanged; only the FAIL marker is looked at, and a null say still
        /// records it.
        /// </summary>
        public Action<string> Listen(Action<string> say)
        {
            return line =>
            {
                // The match is ordinal and case-sensitive. Once set, the flag stays set for the
                // life of this object, so Outcome cannot report CouldNotRun after any FAIL row.
                if (line != null && line.IndexOf("**FAIL**", StringComparison.Ordinal) >= 0) _rowFailed = true;
                if (say != null) say(line);
            };
        }

        /// Every comparison above AGREES is the only positive result. "couldn't make any
        /// check" and "checks differed" are different things and get different advice.
        public int Outcome(bool ranAndAgreed)
        {
            if (ranAndAgreed) return Agrees;
            // No answer is not evidence. A listed FAIL row is: that came off the car too.
            return _rowFailed ? Mismatch : CouldNotRun;
        }

        /// <summary>
        /// Any value other than Agrees or Mismatch, including one not defined here, reads as COULD
        /// NOT RUN.
        /// </summary>
        public static string Headline(int outcome)
        {
            switch (outcome)
            {
                case Mismatch: return "MISMATCH";
                case Agrees: return "AGREES WITH OBD2";
                default: return "COULD NOT RUN";
            }
        }

        /// <summary>
        /// Same fallback as Headline: an unrecognised outcome gets the could-not-run advice, which
        /// makes no claim against the log.
        /// </summary>
        public static string Advice(int outcome)
        {
            if (outcome == Agrees) return "Every quantity read the same both ways. The decoding is right.";
            if (outcome == Mismatch) return "At least one quantity disagreed. Do not trust the log until "
                                          + "this is understood - the lines above say which.";
            return "The comparison was not made: the ECU or the adapter did not answer enough of it "
                 + "(the lines above say what).\r\n"
                 + "This says nothing against the log. Key on, check the status line, then START again.";
        }
    }
}
