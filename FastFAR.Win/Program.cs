using System;
using System.Windows.Forms;
using FastFAR.Common.Desktop;

namespace FastFAR.Win
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.Run(new FFWindow());
        }
    }
}
