// Stand-in host: where the phone stand-in prints what the phone would show (navigations, message
// boxes, launchers, tiles, hub items, audio states). The example prints to the console; tests may
// read Lines.
using System;
using System.Collections.Generic;
using System.IO;

namespace WindowsPhone.Host
{
    public static class HostLog
    {
        public static TextWriter Out = Console.Out;
        public static readonly List<string> Lines = new List<string>();

        public static void Print(string format, params object[] args)
        {
            string line = args.Length == 0 ? format : string.Format(format, args);
            lock (Lines) {
                Lines.Add(line);
                if (Out != null) Out.WriteLine(line);
            }
        }
    }
}
