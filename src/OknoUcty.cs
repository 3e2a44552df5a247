/*
 * Account manager window that lists every account in Data with its password state and usage count.
 * It lets the user add, edit or delete accounts. Each change updates data.Ucty, sets Zmeneno for
 * the caller and rebuilds the list through Napln.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RdpSpravce
{
    /// <summary>Seznam účtů s počtem použití.</summary>
    public class OknoUcty : DialogZaklad
    {
        private readonly Data data;
        private ListView seznam;
        public bool Zmeneno;

        public OknoUcty(Data data)
        {
            this.data = data;
            Zacni("Účty", 720);
            seznam = new ListView();
            seznam.View = View.Details;
            seznam.FullRowSelect = true;
            seznam.HideSelection = false;
            seznam.MultiSelect = false;
            seznam.Location = new Point(12, Y);
            seznam.Size = new Size(Sirka - 24, 380);
            seznam.Columns.Add("Název", 230);
            seznam.Columns.Add("Uživatel", 220);
            seznam.Columns.Add("Heslo", 90);
            seznam.Columns.Add("Použito", 80);
            seznam.DoubleClick += delegate { Uprav(); };
            Controls.Add(seznam);
            Y += 388;
            Button novy = new Button(); novy.Text = "Nový…"; novy.Size = new Size(96, 28); novy.Location = new Point(12, Y);
            Button uprav = new Button(); uprav.Text = "Upravit…"; uprav.Size = new Size(96, 28); uprav.Location = new Point(116, Y);
            Button smaz = new Button(); smaz.Text = "Smazat"; smaz.Size = new Size(96, 28); smaz.Location = new Point(220, Y);
            novy.Click += delegate
            {
                // The new instance is passed to DialogUcet and added to data.Ucty only after the
                // dialog returns OK.
                Ucet u = new Ucet();
                using (DialogUcet d = new DialogUcet(u, true))
                    if (d.ShowDialog(this) == DialogResult.OK)
                    {
                        data.Ucty.Add(u);
                        Zmeneno = true;
                        Napln();
                    }
            };
            uprav.Click += delegate { Uprav(); };
            smaz.Click += delegate { Smaz(); };
            Controls.Add(novy); Controls.Add(uprav); Controls.Add(smaz);
            Y += 34;
            Dokonci("Zavřít");
            // The window is closed with a single button, so Cancel is hidden and OK moves to the
            // right edge.
            Zrusit.Visible = false;
            Ok.Location = new Point(Sirka - 12 - 110, Ok.Top);
            Napln();
        }

        private void Napln()
        {
            List<Ucet> kopie = new List<Ucet>(data.Ucty);
            // Sorting by Nazev, ignoring case, affects only the displayed copy, not the stored
            // order.
            kopie.Sort(delegate(Ucet a, Ucet b) { return String.Compare(a.Nazev, b.Nazev, StringComparison.CurrentCultureIgnoreCase); });
            seznam.BeginUpdate();
            seznam.Items.Clear();
            foreach (Ucet u in kopie)
            {
                bool maHeslo = Hesla.MaHeslo(u);
                ListViewItem radek = new ListViewItem(new string[]
                {
                    u.Nazev,
                    u.Uzivatel,
                    maHeslo ? "uloženo" : (u.PuvodneSHeslem ? "zadat" : "-"),
                    data.PocetPouziti(u).ToString()
                });
                // Tag links each row back to its Ucet, so Vybrany can return the account
                // regardless of sort order.
                radek.Tag = u;
                if (!maHeslo && u.PuvodneSHeslem) radek.ForeColor = Brand.Cervena;
                seznam.Items.Add(radek);
            }
            seznam.EndUpdate();
        }

        private Ucet Vybrany()
        {
            return seznam.SelectedItems.Count == 0 ? null : seznam.SelectedItems[0].Tag as Ucet;
        }

        private void Uprav()
        {
            Ucet u = Vybrany();
            if (u == null) return;
            using (DialogUcet d = new DialogUcet(u, false))
                if (d.ShowDialog(this) == DialogResult.OK)
                {
                    Zmeneno = true;
                    Napln();
                }
        }

        private void Smaz()
        {
            Ucet u = Vybrany();
            if (u == null) return;
            int pouzito = data.PocetPouziti(u);
            // An account that connections still use cannot be deleted.
            if (pouzito > 0)
            {
                Chyba("Účet používá " + pouzito + " připojení. Nejdřív ho u nich změňte.");
                return;
            }
            if (MessageBox.Show(this, "Smazat účet „" + u + "“ i s uloženým heslem?", "RDP Správce",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Errors from deleting the stored password are ignored, so the account is removed from
            // the list even if that step fails.
            try { Hesla.SmazHesloUctu(u); } catch { }
            data.Ucty.Remove(u);
            Zmeneno = true;
            Napln();
        }
    }
}
