using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RdpSpravce
{
    /// <summary>Rozměry a barvy dlaždicové úvodní stránky.</summary>
    public static class Dlazdice
    {
        /// <summary>
        /// Sizes are in pixels; a tile is at least 210 wide and 46 tall, and tiles are 8 apart.
        /// </summary>
        public const int MinSirka = 210;
        public const int Vyska = 46;
        public const int Mezera = 8;
        public const int Okraj = 12;
        public const int Nadpis = 34;   // výška hlavičky skupiny

        /// <summary>
        /// Width of the stripe at the left edge, inside the tile.
        /// </summary>
        public const int Pruh = 4;      // barevný pruh stavu ZLEVA

        public static readonly Color PozadiVybrana = Color.FromArgb(253, 236, 237);
        public static readonly Color RamecekNad = Color.FromArgb(201, 192, 183);
        public static readonly Color Zelena = Color.FromArgb(58, 154, 91);
        public static readonly Color Oranzova = Color.FromArgb(224, 138, 30);
        public static readonly Color SedaPruh = Color.FromArgb(214, 208, 202);
    }

    /// <summary>Jedna dlaždice - všechno kreslené (levý stavový proužek, titulek, podtitulek a vpravo štítek typu).</summary>
    public class Karta
    {
        public object Tag;
        public string Nazev = string.Empty;
        public string Podtitul = string.Empty;
        public string Stitek = string.Empty;
        public string Tip = string.Empty;
        public bool Sede;
        /// <summary>
        /// A new card shows the grey stripe until a status colour is assigned.
        /// </summary>
        public Color Pruh = Dlazdice.SedaPruh;  // stavová barva levého proužku
        /// <summary>
        /// Internal, so code outside this assembly cannot set the drawn bounds or position.
        /// </summary>
        internal Rectangle Obdelnik;
        internal int Index;
    }

    /// <summary>Skupina dlaždic s nadpisem.</summary>
    public class Sekce
    {
        public string Nazev = string.Empty;
        public List<Karta> Karty = new List<Karta>();
        internal Rectangle Obdelnik;
    }
}
