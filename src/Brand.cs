/*
 * Holds the program's fixed colours as read-only fields, and sets a window's icon to the one
 * associated with the program's own assembly file.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RdpSpravce
{
    /// <summary>Barvy programu a jeho ikona.</summary>
    public static class Brand
    {
        /// <summary>
        /// The colours are fixed RGB values: Text is the default foreground of the windows, and
        /// Seda greys out hint labels and tree nodes that have no password.
        /// </summary>
        public static readonly Color Cervena = Color.FromArgb(200, 32, 46);
        public static readonly Color Seda = Color.FromArgb(118, 112, 106);
        public static readonly Color Text = Color.FromArgb(38, 34, 31);
        public static readonly Color Bezova = Color.FromArgb(245, 241, 236);
        public static readonly Color HlavniAkce = Color.FromArgb(250, 214, 217);
        public static readonly Color Linka = Color.FromArgb(226, 220, 213);

        /// <summary>Ikona okna z vlastního souboru programu; když to nejde, zůstane výchozí.</summary>
        public static void NastavIkonu(Form okno)
        {
            // Every exception from the extraction is swallowed, so a window still opens with its
            // default icon.
            try { okno.Icon = Icon.ExtractAssociatedIcon(typeof(Brand).Assembly.Location); }
            catch { }
        }
    }
}
