// Stand-in for PerfTune.exe, the product's main UI, which is not in this tree.
// It writes the arguments it was given to standard output, one a line, opens a window,
// and exits with code 0 when that window is closed.
using System;
using System.Windows.Forms;

namespace PerfTune
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            foreach (var arg in args)
            {
                Console.WriteLine(arg);
            }

            Console.Out.Flush();
            Application.Run(new Form { Text = "PerfTune (stand-in)" });
            return 0;
        }
    }
}
