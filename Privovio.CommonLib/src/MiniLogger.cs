/*
 * Keeps at most the 100 latest timestamped messages in LogEvent and shows each as a tray balloon;
 * LogEvent and ntfy must both be set first, or AddLogEvent throws.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Privovio.CommonLib
{
    public static class MiniLogger
    {
        public static List<string[]> LogEvent { get; set; }
        public static NotifyIcon ntfy { get; set; }

        public static void AddLogEvent(string s)
        {
            string[] str = new string[2];
            str[0] = DateTime.Now.ToString();
            str[1] = s;
            LogEvent.Add(str);
            if (LogEvent.Count > 100) LogEvent.RemoveAt(0);
            ntfy.BalloonTipText = s;
            ntfy.ShowBalloonTip(200);
        }
    }
}
