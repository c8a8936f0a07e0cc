using System;
using System.Windows.Forms;
using CalneLia_Common;
using static CalneLia_Common.Common;

namespace EvvoTo
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {

            // The Update form's Load handler performs the whole update.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                Application.Run(new Update());
            }
            catch (ObjectDisposedException)
            {
                // Mono: the form closes itself in its Load handler before it is shown.
            }
        }
    }
}
