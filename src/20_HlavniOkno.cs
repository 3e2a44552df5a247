using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RdpSpravce
{
    /// <summary>Hlavní okno: připojení po skupinách jako dlaždice nebo strom, hledání a nabídky.</summary>
    public class HlavniOkno : Form
    {
        private Data data;
        private readonly TextBox hledani = new TextBox();
        private readonly MrizkaDlazdic mrizka = new MrizkaDlazdic();
        private readonly TreeView strom = new TreeView();
        private readonly ToolStripStatusLabel stav = new ToolStripStatusLabel();
        private readonly ToolStripMenuItem mPripojeni = new ToolStripMenuItem("Připojení");
        private readonly ToolStripMenuItem mPripojitJako = new ToolStripMenuItem("Připojit jako");
        private readonly ToolStripMenuItem mDlazdice = new ToolStripMenuItem("Dlaždice");
        private ToolStripMenuItem mSmazatSystemove;
        private bool plnim;

        public HlavniOkno()
        {
            data = Uloziste.Nacti();
            Font = new Font("Segoe UI", 9F);
            ForeColor = Brand.Text;
            Text = Program.Nazev + " v" + Program.Verze + (Program.Demo ? " - ukázka" : string.Empty);
            StartPosition = FormStartPosition.CenterScreen;
            Brand.NastavIkonu(this);
            ClientSize = new Size(980, 640);
            MinimumSize = new Size(520, 360);

            MenuStrip menu = new MenuStrip();
            Polozka(mPripojeni, "Připojit", delegate { PripojVybrane(); });
            mPripojeni.DropDownItems.Add(mPripojitJako);
            Polozka(mPripojeni, "Uložit jako .rdp…", delegate { UlozRdp(); });
            mSmazatSystemove = Polozka(mPripojeni, "Smazat systémové heslo serveru", delegate { SmazSystemove(); });
            ToolStripMenuItem mUcty = new ToolStripMenuItem("Účty");
            Polozka(mUcty, "Účty…", delegate { Ucty(); });
            Polozka(mUcty, "Doplnit hesla hromadně…", delegate { HromadnaHesla(); });
            ToolStripMenuItem mData = new ToolStripMenuItem("Data");
            ToolStripMenuItem mZobrazeni = new ToolStripMenuItem("Zobrazení");
            mDlazdice.CheckOnClick = true;
            mDlazdice.Click += delegate
            {
                Pripojeni p = Vybrane();
                data.Dlazdice = mDlazdice.Checked;
                Uloz();
                Obnov(p);
            };
            mZobrazeni.DropDownItems.Add(mDlazdice);
            menu.Items.AddRange(new ToolStripItem[] { mPripojeni, mUcty, mData, mZobrazeni });

            Panel horni = new Panel();
            horni.Dock = DockStyle.Top;
            horni.Height = 38;
            horni.BackColor = Brand.Bezova;
            Label popisek = new Label();
            popisek.Text = "Hledat:";
            popisek.AutoSize = true;
            popisek.Location = new Point(12, 11);
            hledani.Location = new Point(70, 7);
            hledani.Width = 320;
            hledani.TextChanged += delegate { Obnov(Vybrane()); };
            horni.Controls.Add(popisek);
            horni.Controls.Add(hledani);

            mrizka.Dock = DockStyle.Fill;
            mrizka.VyberZmenen += delegate { NastavMenu(); };
            mrizka.Aktivovano += delegate { PripojVybrane(); };
            mrizka.KontextovaNabidka += delegate(object s, MouseEventArgs e) { mPripojeni.DropDown.Show(mrizka, e.Location); };
            mrizka.KeyDown += Klavesa;

            strom.Dock = DockStyle.Fill;
            strom.HideSelection = false;
            strom.ShowNodeToolTips = true;
            strom.AfterSelect += delegate { NastavMenu(); };
            strom.KeyDown += Klavesa;
            strom.NodeMouseDoubleClick += delegate(object s, TreeNodeMouseClickEventArgs e)
            {
                if (e.Node.Tag is Pripojeni) PripojVybrane();
            };
            strom.NodeMouseClick += delegate(object s, TreeNodeMouseClickEventArgs e)
            {
                if (e.Button != MouseButtons.Right || !(e.Node.Tag is Pripojeni)) return;
                strom.SelectedNode = e.Node;
                mPripojeni.DropDown.Show(strom, e.Location);
            };
            strom.AfterExpand += Rozbaleni;
            strom.AfterCollapse += Rozbaleni;

            StatusStrip stavovy = new StatusStrip();
            stavovy.Items.Add(stav);

            Controls.Add(mrizka);
            Controls.Add(strom);
            Controls.Add(horni);
            Controls.Add(stavovy);
            Controls.Add(menu);
            MainMenuStrip = menu;
            Obnov(null);
            Zprava(data.Pripojeni.Count + " připojení, data v " + Uloziste.Slozka);
        }

        private ToolStripMenuItem Polozka(ToolStripMenuItem nabidka, string text, EventHandler akce)
        {
            ToolStripMenuItem p = new ToolStripMenuItem(text);
            p.Click += akce;
            nabidka.DropDownItems.Add(p);
            return p;
        }

        private void Klavesa(object s, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return) return;
            e.Handled = true;
            PripojVybrane();
        }

        private void Rozbaleni(object s, TreeViewEventArgs e)
        {
            Skupina sk = e.Node.Tag as Skupina;
            if (plnim || sk == null) return;
            sk.Rozbalena = e.Action == TreeViewAction.Expand;
            Uloz();
        }

        private void Uloz()
        {
            Uloziste.Uloz(data);
        }

        private void Zprava(string text)
        {
            stav.Text = text;
        }

        private Pripojeni Vybrane()
        {
            if (data.Dlazdice) return mrizka.Vybrana == null ? null : mrizka.Vybrana.Tag as Pripojeni;
            return strom.SelectedNode == null ? null : strom.SelectedNode.Tag as Pripojeni;
        }

        /// <summary>Znovu naplní dlaždice i strom podle dat a hledání; vybere připojení "vybrat".</summary>
        private void Obnov(Pripojeni vybrat)
        {
            Dictionary<string, string> systemova = Hesla.SystemovaTermsrv();
            string hledat = hledani.Text.Trim();
            List<Pripojeni> vse = data.Pripojeni.FindAll(p => Odpovida(p, hledat));
            vse.Sort(delegate(Pripojeni a, Pripojeni b) { return String.Compare(a.ZobrazovanyNazev, b.ZobrazovanyNazev, StringComparison.CurrentCultureIgnoreCase); });
            List<Skupina> poradi = new List<Skupina>(data.Skupiny);
            poradi.Add(null);   // Bez skupiny
            List<Sekce> sekce = new List<Sekce>();
            plnim = true;
            strom.BeginUpdate();
            strom.Nodes.Clear();
            foreach (Skupina s in poradi)
            {
                List<Pripojeni> pc = vse.FindAll(p => s == null ? data.NajdiSkupinu(p.SkupinaId) == null : p.SkupinaId == s.Id);
                if (pc.Count == 0) continue;
                Sekce sk = new Sekce();
                sk.Nazev = s == null ? "Bez skupiny" : s.Nazev;
                sekce.Add(sk);
                TreeNode uzel = strom.Nodes.Add(sk.Nazev);
                uzel.Tag = s;
                foreach (Pripojeni p in pc)
                {
                    Karta k = NovaKarta(p, systemova);
                    sk.Karty.Add(k);
                    TreeNode n = uzel.Nodes.Add(k.Nazev);
                    n.Tag = p;
                    n.ToolTipText = k.Tip;
                    n.ForeColor = k.Sede ? Brand.Seda : k.Pruh;
                    if (p == vybrat) strom.SelectedNode = n;
                }
                if (s == null || s.Rozbalena) uzel.Expand();
            }
            strom.EndUpdate();
            plnim = false;
            mrizka.Visible = data.Dlazdice;
            strom.Visible = !data.Dlazdice;
            mDlazdice.Checked = data.Dlazdice;
            mrizka.Napln(sekce, t => t == vybrat);
            NastavMenu();
        }

        private bool Odpovida(Pripojeni p, string hledat)
        {
            if (hledat.Length == 0) return true;
            List<string> texty = new List<string> { p.Nazev, p.Adresa, p.Poznamka };
            foreach (Ucet u in p.UctyPC(data))
            {
                texty.Add(u.Nazev);
                texty.Add(u.Uzivatel);
            }
            return texty.Exists(t => t != null && t.IndexOf(hledat, StringComparison.CurrentCultureIgnoreCase) >= 0);
        }

        /// <summary>Dlaždice připojení se stavem podle hlavního účtu a systémových hesel serverů.</summary>
        private Karta NovaKarta(Pripojeni p, Dictionary<string, string> systemova)
        {
            Ucet u = data.NajdiUcet(p.UcetId);
            string kdo;
            bool systemove = systemova.TryGetValue(Spoustec.Server(p.Adresa), out kdo);
            Karta k = new Karta();
            k.Tag = p;
            k.Nazev = p.ZobrazovanyNazev;
            k.Podtitul = p.Adresa + "  ·  " + (u == null ? "účet se zadá při připojení" : u.Uzivatel);
            k.Stitek = p.AdminRelace ? "admin" : string.Empty;
            if (u != null && Hesla.MaHeslo(u))
            {
                k.Pruh = Dlazdice.Zelena;
                k.Tip = "Heslo účtu je uložené.";
            }
            else if (systemove && (u == null || Spoustec.UzivateleSedi(kdo, u.Uzivatel)))
            {
                k.Pruh = Dlazdice.Zelena;
                k.Tip = "Server má systémové heslo (" + kdo + ").";
            }
            else if (systemove)
            {
                k.Pruh = Dlazdice.Oranzova;
                k.Tip = "Server má systémové heslo jiného uživatele (" + kdo + ").";
            }
            else
            {
                k.Sede = true;
                k.Tip = "Bez hesla - mstsc se zeptá.";
            }
            if (!string.IsNullOrEmpty(p.Poznamka)) k.Tip += "\r\n" + p.Poznamka;
            return k;
        }

        /// <summary>Povolí položky podle vybraného připojení a naplní podnabídku Připojit jako.</summary>
        private void NastavMenu()
        {
            Pripojeni p = Vybrane();
            foreach (ToolStripItem i in mPripojeni.DropDownItems) i.Enabled = p != null;
            mSmazatSystemove.Enabled = p != null && Hesla.ExistujeTermsrv(Spoustec.Server(p.Adresa));
            mPripojitJako.DropDownItems.Clear();
            if (p == null) return;
            foreach (Ucet u in p.UctyPC(data))
            {
                Ucet x = u;
                Polozka(mPripojitJako, u.ToString(), delegate { Pripoj(p, x); });
            }
            mPripojitJako.DropDownItems.Add(new ToolStripSeparator());
            Polozka(mPripojitJako, "Jiný účet…", delegate { JinyUcet(p); });
        }

        private void PripojVybrane()
        {
            Pripojeni p = Vybrane();
            if (p != null) Pripoj(p, data.NajdiUcet(p.UcetId));
        }

        private void Pripoj(Pripojeni p, Ucet u)
        {
            try
            {
                Zprava(Spoustec.Pripoj(p, u));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Program.Nazev, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void JinyUcet(Pripojeni p)
        {
            using (DialogVyberUctu d = new DialogVyberUctu(data, p.ZobrazovanyNazev))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                if (d.PridatKPC && !p.UctyPC(data).Contains(d.Vybrany))
                {
                    p.DalsiUcty.Add(d.Vybrany.Id);
                    Uloz();
                    Obnov(p);
                }
                Pripoj(p, d.Vybrany);
            }
        }

        private void UlozRdp()
        {
            Pripojeni p = Vybrane();
            if (p == null) return;
            using (SaveFileDialog d = new SaveFileDialog())
            {
                d.Filter = "Připojení ke vzdálené ploše (*.rdp)|*.rdp";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                Spoustec.UlozRdp(p, data.NajdiUcet(p.UcetId), d.FileName);
                Zprava("Uloženo do " + d.FileName);
            }
        }

        private void SmazSystemove()
        {
            Pripojeni p = Vybrane();
            if (p == null) return;
            string server = Spoustec.Server(p.Adresa);
            if (MessageBox.Show(this, "Smazat systémové heslo serveru " + server + "?", Program.Nazev,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Hesla.SmazTermsrv(server);
            Obnov(p);
            Zprava("Systémové heslo serveru " + server + " je smazané.");
        }

        private void Ucty()
        {
            using (OknoUcty o = new OknoUcty(data))
            {
                o.ShowDialog(this);
                if (o.Zmeneno) { Uloz(); Obnov(Vybrane()); }
            }
        }

        private void HromadnaHesla()
        {
            Dictionary<string, string> systemova = Hesla.SystemovaTermsrv();
            List<Ucet> ucty = new List<Ucet>();
            foreach (Pripojeni p in data.Pripojeni)
                if (!systemova.ContainsKey(Spoustec.Server(p.Adresa)))
                    foreach (Ucet u in p.UctyPC(data))
                        if (!ucty.Contains(u) && !Hesla.MaHeslo(u)) ucty.Add(u);
            if (ucty.Count == 0)
            {
                MessageBox.Show(this, "Žádný účet, který PC potřebuje, heslo nepostrádá.", Program.Nazev,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (OknoHromadnaHesla o = new OknoHromadnaHesla(ucty))
            {
                o.ShowDialog(this);
                if (o.Zmeneno) { Uloz(); Obnov(Vybrane()); }
            }
        }
    }
}
