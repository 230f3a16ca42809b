/*
 * An exception whose message MainForm shows as is, optionally with launcher help.
 */
using System;

namespace ArabicPatcher
{
    public class UserError : Exception
    {
        public bool LauncherHelp;
        public UserError(string m, bool help = false) : base(m) { LauncherHelp = help; }
    }
}
