using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace RdpSpravce
{
    // RDP Správce - správce připojení ke vzdálené ploše s uloženými účty.

    public static class Program {
        public const string Nazev = "RDP Správce";
        public const string Verze = "0.1.6";

        /// <summary>
        /// Režim ukázky (spuštění s příznakem /demo): připraví se ukázková data v %TEMP% a
        /// připojení se nespouští.
        /// </summary>
        public static bool Demo = false;

        [STAThread]
        public static int Main(string[] args) {
            foreach (string a in args)
                if (string.Equals(a, "/demo", StringComparison.OrdinalIgnoreCase) || string.Equals(a, "-demo", StringComparison.OrdinalIgnoreCase)) Demo = true;
            if (Demo) Ukazka.Priprav();
            try { if (Environment.OSVersion.Version.Major >= 6) SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e) {
                MessageBox.Show("Neočekávaná chyba: " + e.Exception.Message + "\r\n\r\nData jsou v " + Uloziste.Slozka, Nazev, MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            Application.Run(new HlavniOkno());
            return 0;
        }

        [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
    }
}
