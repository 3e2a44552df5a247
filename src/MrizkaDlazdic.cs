/*
 * Custom WinForms control that draws cards grouped into titled sections as a grid with its own
 * vertical scrollbar. Napln flattens all section cards into one list and numbers them. Rozvrhni
 * lays out section and card rectangles in unscrolled content coordinates. Painting and hit testing
 * shift those rectangles by AutoScrollPosition. Selection and hover are indices into the flat
 * list, driven by mouse and keyboard, and selection changes raise VyberZmenen. Layout waits until
 * the fonts exist, and all pixel sizes are scaled by the DPI factor obtained when the window
 * handle is created.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RdpSpravce
{
    /// Mřížka dlaždic po sekcích: nadpis s počtem karet a pod ním mřížka karet.
    public class MrizkaDlazdic : Control
    {
        Font drobne;
        Font nadpis;
        int vyskaObsahu;
        List<Sekce> sekce = new List<Sekce>();

        /// Všechny karty v pořadí vykreslení - index je jejich poloha v tomto seznamu.
        List<Karta> vse = new List<Karta>();
        /// <summary>
        /// Index of the selected card in vse, or -1 for none.
        /// </summary>
        int vybrana = -1;
        /// <summary>
        /// Index of the card under the mouse, or -1; drawn with hover colours.
        /// </summary>
        int nad = -1;

        int sloupcu = 1;
        /// <summary>
        /// DPI scale relative to 96; 1.5 at 144 DPI.
        /// </summary>
        float k = 1;
        ToolTip tip = new ToolTip();
        VScrollBar posuvnik = new VScrollBar();

        public MrizkaDlazdic()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            posuvnik.Dock = DockStyle.Right;
            posuvnik.Visible = false;
            posuvnik.TabStop = false;
            // Scrolling moves cards under a stationary cursor, so the hover state is dropped until
            // the next mouse move.
            posuvnik.ValueChanged += delegate { nad = -1; Invalidate(); };
            Controls.Add(posuvnik);
            BackColor = SystemColors.Window;
            TabStop = true;
            tip.InitialDelay = 600;
            tip.ReshowDelay = 200;
            tip.AutoPopDelay = 15000;
        }

        /// <summary>
        /// Mirrors the ScrollableControl convention: Y is the negative scroll value. Adding this
        /// offset turns content coordinates into client coordinates.
        /// </summary>
        public Point AutoScrollPosition { get { return new Point(0, posuvnik.Visible ? -posuvnik.Value : 0); } }
        public event EventHandler VyberZmenen;
        public event EventHandler Aktivovano;
        public event MouseEventHandler KontextovaNabidka;

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            // The secondary font is one point smaller than the control font, but never below 6
            // points.
            drobne = new Font(Font.FontFamily, Math.Max(6f, Font.Size - 1f));
            nadpis = new Font(Font, FontStyle.Bold);
            Rozvrhni();
        }

        // Měřítko k podle DPI se zjišťuje až při vytvoření okna, v konstruktoru
        // ještě není k dispozici.
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            try { using (Graphics g = CreateGraphics()) k = g.DpiX / 96f; }
            catch { k = 1; }
            if (drobne == null) OnFontChanged(EventArgs.Empty);
            Rozvrhni();
        }

        /// <summary>
        /// Scales a 96-DPI pixel size: with k = 1.5, S(8) = 12 and S(54) = 81.
        /// </summary>
        int S(int px) { return (int)Math.Round(px * k); }

        public List<Karta> Karty { get { return vse; } }
        public Karta Vybrana { get { return vybrana >= 0 && vybrana < vse.Count ? vse[vybrana] : null; } }

        /// Naplní mřížku novými sekcemi; "vybrat" podle Tagu určí kartu,
        /// která bude vybrána.
        public void Napln(List<Sekce> nove, Predicate<object> vybrat)
        {
            sekce = nove ?? new List<Sekce>();
            vse = new List<Karta>();
            foreach (Sekce s in sekce)
                foreach (Karta c in s.Karty)
                {
                    // Each card's Index equals its position in vse; selection, hover and painting
                    // all compare against it.
                    c.Index = vse.Count;
                    vse.Add(c);
                }
            vybrana = -1;
            nad = -1;
            if (vybrat != null)
                for (int i = 0; i < vse.Count; i++)
                    if (vybrat(vse[i].Tag)) { vybrana = i; break; }
            Rozvrhni();
            // Scrolling into view must come after Rozvrhni, because the card rectangles only exist
            // after layout. The event fires even when nothing matched and the selection is -1.
            if (vybrana >= 0) Zobraz(vybrana);
            if (VyberZmenen != null) VyberZmenen(this, EventArgs.Empty);
        }

        public void Vyber(int i)
        {
            // Clamps into range: with 5 cards, 7 becomes 4 and -1 becomes 0. Only an empty grid
            // gives -1. Reselecting the current card is a no-op and raises no event.
            if (vse.Count == 0) i = -1;
            else i = Math.Max(0, Math.Min(vse.Count - 1, i));
            if (i == vybrana) return;
            vybrana = i;
            if (i >= 0) Zobraz(i);
            Invalidate();
            if (VyberZmenen != null) VyberZmenen(this, EventArgs.Empty);
        }

        public void VyberPodle(Predicate<object> p)
        {
            for (int i = 0; i < vse.Count; i++)
                if (p(vse[i].Tag)) { Vyber(i); return; }
        }

        /// Posune tak, aby byla karta viditelná (první karta sekce i s nadpisem sekce).
        public void Zobraz(int i)
        {
            if (i < 0 || i >= vse.Count) return;
            Rectangle o = vse[i].Obdelnik;
            // pos is the content y shown at the top of the client area.
            int pos = -AutoScrollPosition.Y;
            int nahore = o.Top - S(8);
            int dole = o.Bottom + S(8);
            foreach (Sekce s in sekce)
                if (s.Karty.Count > 0 && ReferenceEquals(s.Karty[0], vse[i]))
                    nahore = s.Obdelnik.Top; // i s nadpisem sekce
            // Scrolls up so the top margin or the section title is visible, otherwise scrolls down
            // just far enough to reveal the bottom margin.
            if (nahore < pos) Posun(nahore);
            else if (dole > pos + ClientSize.Height) Posun(dole - ClientSize.Height);
        }

        void Posun(int y)
        {
            if (!posuvnik.Visible) return;
            // The highest value the scrollbar can reach is Maximum - LargeChange + 1. For example,
            // with Maximum 999 and LargeChange 400, positions are clamped to 0..600.
            int max = Math.Max(0, posuvnik.Maximum - posuvnik.LargeChange + 1);
            posuvnik.Value = Math.Max(0, Math.Min(max, y));
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Rozvrhni();
        }

        void Rozvrhni()
        {
            if (drobne == null) return;
            int okraj = S(Dlazdice.Okraj);
            int mezera = S(Dlazdice.Mezera);
            int v = S(Dlazdice.Vyska);
            int sekNazev = S(Dlazdice.Nadpis);
            bool scroll = false;
            // The first pass assumes no scrollbar. If content is taller than the client area, the
            // second pass lays out again in the width left beside the scrollbar.
            for (int cyklus = 0; cyklus < 2; cyklus++) // podruhé s posuvníkem, který ubere šířku
            {
                int client = ClientSize.Width - (scroll ? posuvnik.Width : 0);
                int sirka = Math.Max(S(Dlazdice.MinSirka), client - 2 * okraj);
                // Number of columns is as many minimum-width cards plus gaps as fit, at least 1.
                // For example, width 700, gap 10 and minimum 230 give 710 / 240 = 2 columns, each
                // (700 - 10) / 2 = 345 wide.
                sloupcu = Math.Max(1, (sirka + mezera) / (S(Dlazdice.MinSirka) + mezera));
                int w = (sirka - (sloupcu - 1) * mezera) / sloupcu;
                int y = S(4);
                foreach (Sekce s in sekce)
                {
                    // Ceiling division: 5 cards in 2 columns need 3 rows; an empty section has 0
                    // rows and only its title height plus bottom padding.
                    int radku = (s.Karty.Count + sloupcu - 1) / sloupcu;
                    int hs = sekNazev + radku * v + Math.Max(0, radku - 1) * mezera + S(10);
                    s.Obdelnik = new Rectangle(okraj, y, sirka, hs);
                    for (int j = 0; j < s.Karty.Count; j++)
                    {
                        int sl = j % sloupcu;
                        int r = j / sloupcu;
                        s.Karty[j].Obdelnik = new Rectangle(okraj + sl * (w + mezera), y + sekNazev + r * (v + mezera), w, v);
                    }
                    y += hs;
                }
                vyskaObsahu = y + S(6);
                // Stops after the second pass even if content still overflows.
                if (vyskaObsahu <= ClientSize.Height || scroll) break;
                scroll = true;
            }
            int vyska = Math.Max(1, ClientSize.Height);
            if (scroll)
            {
                // Keeps the current scroll offset across re-layout; Posun clamps it into the new
                // range.
                int pos = posuvnik.Visible ? posuvnik.Value : 0;
                posuvnik.Minimum = 0;
                // Maximum is content height minus one with LargeChange equal to client height, so
                // the thumb spans exactly one visible page.
                posuvnik.Maximum = Math.Max(0, vyskaObsahu - 1);
                posuvnik.LargeChange = vyska;
                posuvnik.SmallChange = S(54);
                posuvnik.Visible = true;
                Posun(pos);
            }
            else if (posuvnik.Visible)
            {
                posuvnik.Value = 0;
                posuvnik.Visible = false;
            }
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            if (drobne == null) return;
            Point off = AutoScrollPosition;
            TextFormatFlags zkracene = TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            TextFormatFlags cele = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            if (vse.Count == 0)
            {
                TextRenderer.DrawText(g, "Nic tu není - upravte hledání, nebo založte PC (Připojení → Nové PC).", Font,
                    new Rectangle(S(16), S(16), Math.Max(10, ClientSize.Width - S(32)), Font.Height * 2), Brand.Seda,
                    zkracene | TextFormatFlags.WordBreak);
                return;
            }
            foreach (Sekce s in sekce)
            {
                Rectangle r = s.Obdelnik;
                r.Offset(off);
                // Sections wholly outside the invalidated area are not drawn.
                if (r.Bottom < e.ClipRectangle.Top || r.Top > e.ClipRectangle.Bottom) continue; // mimo oblast kreslení
                // The title sits so that its bottom is S(10) above the first card row, which
                // starts at S(Dlazdice.Nadpis) below the section top.
                int y = r.Top + S(Dlazdice.Nadpis) - nadpis.Height - S(10); // nadpis sekce nad první řadou karet

                string txt = s.Nazev;
                Size sz = TextRenderer.MeasureText(g, txt, nadpis, new Size(int.MaxValue, int.MaxValue), cele);
                TextRenderer.DrawText(g, txt, nadpis, new Point(r.Left, y), Brand.Text, cele);
                string pocet = "(" + s.Karty.Count + ")";
                Size t2 = TextRenderer.MeasureText(g, pocet, Font, new Size(int.MaxValue, int.MaxValue), cele);
                // The card count in the regular font is vertically centred against the taller bold
                // title.
                TextRenderer.DrawText(g, pocet, Font, new Point(r.Left + sz.Width + S(6), y + (nadpis.Height - Font.Height) / 2), Brand.Seda, cele);
                // A thin rule runs from just after the count to the section's right edge, drawn
                // only if there is room left.
                int od = r.Left + sz.Width + t2.Width + S(14);
                int u = y + nadpis.Height / 2 + 1;
                using (Pen pl = new Pen(Brand.Linka))
                    if (od < r.Right) g.DrawLine(pl, od, u, r.Right, u);
                using (SolidBrush pred = new SolidBrush(Brand.Cervena))
                    g.FillRectangle(pred, r.Left, y + nadpis.Height + S(2), Math.Min(sz.Width, S(28)), Math.Max(2, S(2)));

                foreach (Karta c in s.Karty)
                    KresliKartu(g, c, off, zkracene, cele);
            }
        }

        void KresliKartu(Graphics g, Karta c, Point off, TextFormatFlags zkracene, TextFormatFlags cele)
        {
            Rectangle r = c.Obdelnik;
            r.Offset(off);
            bool aktiv = c.Index == vybrana;
            bool nadniz = c.Index == nad;
            Color pozadi = aktiv ? Dlazdice.PozadiVybrana : nadniz ? Brand.Bezova : Color.White;
            Color okraj = aktiv ? Brand.Cervena : nadniz ? Dlazdice.RamecekNad : Brand.Linka;
            using (SolidBrush p = new SolidBrush(pozadi)) g.FillRectangle(p, r);
            using (Pen pp = new Pen(okraj)) g.DrawRectangle(pp, r.X, r.Y, r.Width - 1, r.Height - 1);
            // The focused selected card gets a second, inner red frame.
            if (aktiv && Focused)
                using (Pen fp = new Pen(Brand.Cervena)) g.DrawRectangle(fp, r.X + 1, r.Y + 1, r.Width - 3, r.Height - 3);
            using (SolidBrush pr = new SolidBrush(c.Pruh)) g.FillRectangle(pr, r.X + 1, r.Y + 1, S(Dlazdice.Pruh), r.Height - 2);

            int vlevo = r.X + S(Dlazdice.Pruh) + S(8);
            // Width available for text, from the text start to S(8) before the card's right edge.
            int zprava = r.Right - vlevo - S(8);
            int hVelka = Font.Height;
            int hMala = drobne.Height;
            // Centres the title line and subtitle line together vertically, keeping at least 1
            // pixel from the top.
            int yy = r.Y + Math.Max(1, (r.Height - hVelka - hMala) / 2);

            // štítek vpravo na řádku názvu
            int pravo = 0;
            if (!string.IsNullOrEmpty(c.Stitek))
            {
                pravo = TextRenderer.MeasureText(g, c.Stitek, drobne, new Size(int.MaxValue, int.MaxValue), cele).Width;
                TextRenderer.DrawText(g, c.Stitek, drobne, new Point(r.Right - S(8) - pravo, yy + (hVelka - hMala) / 2 + 1), Brand.Seda, cele);
                // The label's width plus a gap is taken out of the title's width so the two do not
                // overlap.
                pravo += S(8);
            }
            // Greyed cards use grey text except while selected.
            TextRenderer.DrawText(g, c.Nazev, Font, new Rectangle(vlevo, yy, Math.Max(10, zprava - pravo), hVelka), c.Sede && !aktiv ? Brand.Seda : Brand.Text, zkracene);
            TextRenderer.DrawText(g, c.Podtitul, drobne, new Rectangle(vlevo, yy + hVelka, Math.Max(10, zprava), hMala), Brand.Seda, zkracene);
        }

        // --- myš a klávesnice ---

        public int IndexNa(Point bod)
        {
            // Subtracting the negative offset turns a client point into content coordinates,
            // matching the rectangles from Rozvrhni.
            Point b = new Point(bod.X - AutoScrollPosition.X, bod.Y - AutoScrollPosition.Y);
            foreach (Karta c in vse)
                if (c.Obdelnik.Contains(b)) return c.Index;
            return -1;
        }

        void Prekresli(int i)
        {
            if (i < 0 || i >= vse.Count) return;
            Rectangle r = vse[i].Obdelnik;
            r.Offset(AutoScrollPosition);
            // Enlarged by 2 pixels so both frame outlines are repainted.
            r.Inflate(2, 2);
            Invalidate(r);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int i = IndexNa(e.Location);
            // Repaints and updates the tooltip only when the hovered card actually changes.
            if (i == nad) return;
            int stare = nad;
            nad = i;
            Prekresli(stare);
            Prekresli(i);
            tip.SetToolTip(this, i >= 0 ? vse[i].Tip : null);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            int stare = nad;
            nad = -1;
            Prekresli(stare);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Clicking empty space focuses the grid but keeps the current selection.
            Focus();
            int i = IndexNa(e.Location);
            if (i >= 0) Vyber(i);
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // The context menu is only raised over a card, which the mouse-down has already
            // selected.
            if (e.Button == MouseButtons.Right && IndexNa(e.Location) >= 0 && KontextovaNabidka != null)
                KontextovaNabidka(this, e);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (e.Button == MouseButtons.Left && IndexNa(e.Location) >= 0 && Aktivovano != null)
                Aktivovano(this, EventArgs.Empty);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (!posuvnik.Visible) return;
            // Each wheel event scrolls one and a half times S(54), 81 pixels at 96 DPI, in the
            // direction of the delta's sign regardless of its magnitude.
            Posun(posuvnik.Value - Math.Sign(e.Delta) * 3 * S(54) / 2);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData & Keys.KeyCode)
            {
                // Marks the arrow keys as input keys so they reach OnKeyDown instead of moving
                // focus to another control.
                case Keys.Left: case Keys.Up: case Keys.Right: case Keys.Down: return true;
                default: return base.IsInputKey(keyData);
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled || vse.Count == 0) return;
            int aktualni = vybrana < 0 ? 0 : vybrana;
            switch (e.KeyCode)
            {
                // With no selection, Left, Right and Down select the first card. Left from card 0
                // clamps back to 0 and changes nothing.
                case Keys.Left:  Vyber(vybrana < 0 ? 0 : aktualni - 1); break;
                case Keys.Right: Vyber(vybrana < 0 ? 0 : aktualni + 1); break;
                case Keys.Up:    Vyber(Svisle(aktualni, -1)); break;
                case Keys.Down:  Vyber(vybrana < 0 ? 0 : Svisle(aktualni, 1)); break;
                case Keys.Home:  Vyber(0); break;
                case Keys.End:   Vyber(vse.Count - 1); break;
                // Page keys move by as many grid rows as S(54)-pixel steps fit in the client
                // height, at least one.
                case Keys.Next:  Vyber(Svisle(aktualni, Math.Max(1, ClientSize.Height / S(54)))); break;
                case Keys.Prior: Vyber(Svisle(aktualni, -Math.Max(1, ClientSize.Height / S(54)))); break;
                default: return;
            }
            e.Handled = true;
        }

        /// Posun o n řádků mřížky: vždy nejbližší řádek nad/pod a v něm karta
        /// s nejbližším levým okrajem.
        int Svisle(int i, int n)
        {
            int smer = Math.Sign(n);
            int kroky = Math.Abs(n);
            int v = i;
            while (kroky-- > 0)
            {
                Rectangle o = vse[v].Obdelnik;
                int najit = -1;
                int blizko = 0;
                int sir = int.MaxValue;
                foreach (Karta c in vse)
                {
                    int svisle = c.Obdelnik.Top - o.Top;
                    if (smer > 0 ? svisle <= 0 : svisle >= 0) continue;
                    int m = Math.Abs(svisle);
                    // After a candidate is found, cards in rows farther away are skipped. Among
                    // cards in the nearest row, the one whose left edge is closest wins. For
                    // example, in 3 columns, Down from the middle card lands on the last row's
                    // only card at the left if that row holds just one card.
                    if (najit >= 0 && m > blizko) continue;
                    int d = Math.Abs(c.Obdelnik.Left - o.Left);
                    if (najit < 0 || m < blizko || d < sir) { najit = c.Index; blizko = m; sir = d; }
                }
                if (najit < 0) break;
                v = najit;
            }
            return v;
        }

        /// <summary>
        /// The inner focus frame depends on Focused, so the selected card is repainted whenever
        /// focus is gained or lost.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Prekresli(vybrana); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Prekresli(vybrana); }
    }
}
