using System;
using System.Windows.Forms;

namespace ProgramKeys
{
    static class Program
    {
        /// <summary>
        /// Starts Form1, in silent mode when the first argument is /silent.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1(args.Length > 0 && args[0] == "/silent" ? 1 : 0));
        }
    }
}
