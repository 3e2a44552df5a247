/*
 * Shows the main window: connections loaded from Uloziste, grouped and shown either as a tile grid
 * or as a tree. Obnov rebuilds both views after every change, and only the one chosen by
 * data.Dlazdice is visible. Menu commands act on Vybrane(), which reads the selection from the
 * visible view, and NastavMenu re-enables items and rebuilds the per-connection submenus whenever
 * the selection changes. Each edit follows the same order: change data, call Uloz to write it all
 * out, then call Obnov with the connection to keep selected. Obnov also reads the servers' system
 * passwords to decide each tile's colour and tooltip.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace RdpSpravce
{
    /// <summary>Hlavní okno: připojení po skupinách jako dlaždice nebo strom, hledání a nabídky.</summary>
    public class HlavniOkno : Form
    {
        /// <summary>
        /// data is not readonly because restoring from a backup replaces the whole object.
        /// </summary>
        private Data data;
        private readonly TextBox hledani = new TextBox();
        private readonly MrizkaDlazdic mrizka = new MrizkaDlazdic();
        private readonly TreeView strom = new TreeView();
        private readonly ToolStripStatusLabel stav = new ToolStripStatusLabel();
        private readonly ToolStripMenuItem mPripojeni = new ToolStripMenuItem("Připojení");
        private readonly ToolStripMenuItem mPripojitJako = new ToolStripMenuItem("Připojit jako");
        private readonly ToolStripMenuItem mDlazdice = new ToolStripMenuItem("Dlaždice");
        private readonly ToolStripMenuItem mSloucit = new ToolStripMenuItem("Sloučit do");
        private ToolStripMenuItem mSmazatSystemove, mNovePC;
        /// <summary>
        /// plnim is true while Obnov fills the tree. The Expand calls made during filling fire
        /// AfterExpand, and Rozbaleni skips them so that a rebuild neither overwrites the saved
        /// state nor saves repeatedly.
        /// </summary>
        private bool plnim;
        /// <summary>
        /// The save and open dialogs share one filter, built from Zaloha.Pripona.
        /// </summary>
        private static readonly string FiltrZalohy = "Záloha RDP Správce (*" + Zaloha.Pripona + ")|*" + Zaloha.Pripona;

        public HlavniOkno()
        {
            // Data is loaded before the window is built, because the title, Obnov and the status
            // text all read it.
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
            // Only the items that need individual enabling later are kept in fields; the others
            // are added through Polozka and then forgotten.
            mSmazatSystemove = Polozka(mPripojeni, "Smazat systémové heslo serveru", delegate { SmazSystemove(); });
            mPripojeni.DropDownItems.Add(new ToolStripSeparator());
            // A fresh Pripojeni is passed with novy true; UpravPC adds it to data only after the
            // dialog is confirmed.
            mNovePC = Polozka(mPripojeni, "Nové PC…", delegate { UpravPC(new Pripojeni(), true); });
            Polozka(mPripojeni, "Upravit…", delegate { UpravPC(Vybrane(), false); });
            Polozka(mPripojeni, "Smazat", delegate { SmazPC(); });
            mPripojeni.DropDownItems.Add(mSloucit);
            ToolStripMenuItem mUcty = new ToolStripMenuItem("Účty");
            Polozka(mUcty, "Účty…", delegate { Ucty(); });
            Polozka(mUcty, "Doplnit hesla hromadně…", delegate { HromadnaHesla(); });
            ToolStripMenuItem mData = new ToolStripMenuItem("Data");
            Polozka(mData, "Import souboru RDB…", delegate { ImportRdb(); });
            Polozka(mData, "Import složky aplikace Remote Desktop…", delegate { ImportSlozky(); });
            mData.DropDownItems.Add(new ToolStripSeparator());
            Polozka(mData, "Záloha…", delegate { Zalohuj(); });
            Polozka(mData, "Obnovit ze zálohy…", delegate { ObnovZeZalohy(); });
            ToolStripMenuItem mZobrazeni = new ToolStripMenuItem("Zobrazení");
            mDlazdice.CheckOnClick = true;
            // CheckOnClick has already flipped Checked when this runs. Vybrane is read before
            // data.Dlazdice changes, so it takes the selection from the view that was visible, and
            // Obnov selects the same connection in the other view.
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
            // Every keystroke rebuilds both views while keeping the current connection selected,
            // provided it still matches.
            hledani.TextChanged += delegate { Obnov(Vybrane()); };
            horni.Controls.Add(popisek);
            horni.Controls.Add(hledani);

            mrizka.Dock = DockStyle.Fill;
            mrizka.VyberZmenen += delegate { NastavMenu(); };
            mrizka.Aktivovano += delegate { PripojVybrane(); };
            // A right-click on a tile opens the Připojení menu's own dropdown as a context menu.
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
                // Group nodes and left clicks are ignored. Selecting the node first fires
                // AfterSelect, so NastavMenu updates the items before the menu appears.
                if (e.Button != MouseButtons.Right || !(e.Node.Tag is Pripojeni)) return;
                strom.SelectedNode = e.Node;
                mPripojeni.DropDown.Show(strom, e.Location);
            };
            strom.AfterExpand += Rozbaleni;
            strom.AfterCollapse += Rozbaleni;

            StatusStrip stavovy = new StatusStrip();
            stavovy.Items.Add(stav);

            // The Fill controls are added first. WinForms docks from the last-added control back,
            // so the menu, the status strip and the top panel take their edges and both Fill
            // controls share the rest; only one of them is visible at a time.
            Controls.Add(mrizka);
            Controls.Add(strom);
            Controls.Add(horni);
            Controls.Add(stavovy);
            Controls.Add(menu);
            MainMenuStrip = menu;
            // The first Obnov fills both views and sets which one is visible.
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
            // Enter connects to the selection in either view; Handled stops any other handling of
            // the key.
            if (e.KeyCode != Keys.Return) return;
            e.Handled = true;
            PripojVybrane();
        }

        private void Rozbaleni(object s, TreeViewEventArgs e)
        {
            // The "Bez skupiny" node has a null Tag, so only real groups save their expanded
            // state.
            Skupina sk = e.Node.Tag as Skupina;
            if (plnim || sk == null) return;
            sk.Rozbalena = e.Node.IsExpanded;
            Uloz();
        }

        private void Uloz()
        {
            // Every change writes the whole data set at once through Uloziste.
            Uloziste.Uloz(data);
        }

        private void Zprava(string text)
        {
            stav.Text = text;
        }

        private Pripojeni Vybrane()
        {
            // A group node's Tag is a Skupina, so the "as" cast returns null and the commands
            // treat that as no selection.
            if (data.Dlazdice) return mrizka.Vybrana == null ? null : mrizka.Vybrana.Tag as Pripojeni;
            return strom.SelectedNode == null ? null : strom.SelectedNode.Tag as Pripojeni;
        }

        /// <summary>Znovu naplní dlaždice i strom podle dat a hledání; vybere připojení "vybrat".</summary>
        private void Obnov(Pripojeni vybrat)
        {
            // The system passwords are read once per refresh and then passed to every card.
            Dictionary<string, string> systemova = Hesla.SystemovaTermsrv();
            string hledat = hledani.Text.Trim();
            List<Pripojeni> vse = data.Pripojeni.FindAll(p => Odpovida(p, hledat));
            // Filtering comes before sorting, and names are compared case-insensitively in the
            // current culture, so the sections never need a sort of their own.
            vse.Sort(delegate(Pripojeni a, Pripojeni b) { return String.Compare(a.ZobrazovanyNazev, b.ZobrazovanyNazev, StringComparison.CurrentCultureIgnoreCase); });
            List<Skupina> poradi = new List<Skupina>(data.Skupiny);
            // The null entry comes last, so ungrouped connections appear after every group, in the
            // order of data.Skupiny.
            poradi.Add(null);   // Bez skupiny
            List<Sekce> sekce = new List<Sekce>();
            plnim = true;
            strom.BeginUpdate();
            strom.Nodes.Clear();
            foreach (Skupina s in poradi)
            {
                // The null section takes every connection whose SkupinaId matches no existing
                // group, including stale ids. For example, a SkupinaId "x" with no such group
                // lands under "Bez skupiny", so no connection disappears.
                List<Pripojeni> pc = vse.FindAll(p => s == null ? data.NajdiSkupinu(p.SkupinaId) == null : p.SkupinaId == s.Id);
                // A group with no matching connections gets neither a node nor a section, so
                // searching hides empty groups.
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
                    // Selection is restored by reference; if the connection was filtered out,
                    // nothing is selected.
                    if (p == vybrat) strom.SelectedNode = n;
                }
                // "Bez skupiny" is always expanded, while other groups follow their saved
                // Rozbalena; plnim stops these expansions from being saved.
                if (s == null || s.Rozbalena) uzel.Expand();
            }
            strom.EndUpdate();
            plnim = false;
            mrizka.Visible = data.Dlazdice;
            strom.Visible = !data.Dlazdice;
            mDlazdice.Checked = data.Dlazdice;
            // The grid receives the same sections and picks the tile whose Tag is the connection
            // to select.
            mrizka.Napln(sekce, t => t == vybrat);
            NastavMenu();
        }

        private bool Odpovida(Pripojeni p, string hledat)
        {
            // An empty search matches everything. Otherwise any case-insensitive substring of the
            // name, address or note, or of the name or user of any account of the PC, is a match;
            // null fields are skipped.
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
            // kdo receives the user stored with the server's system password, looked up by the
            // server part of the address.
            bool systemove = systemova.TryGetValue(Spoustec.Server(p.Adresa), out kdo);
            Karta k = new Karta();
            k.Tag = p;
            k.Nazev = p.ZobrazovanyNazev;
            k.Podtitul = p.Adresa + "  ·  " + (u == null ? "účet se zadá při připojení" : u.Uzivatel);
            k.Stitek = p.AdminRelace ? "admin" : string.Empty;
            // The checks run in order: a stored password for the main account gives green; a
            // system password for the same user, or any system password when there is no main
            // account, gives green; a system password for another user gives orange; anything else
            // is grey.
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
            // A note is added to the tooltip on its own line.
            if (!string.IsNullOrEmpty(p.Poznamka)) k.Tip += "\r\n" + p.Poznamka;
            return k;
        }

        /// <summary>Povolí položky podle vybraného připojení a naplní podnabídku Připojit jako.</summary>
        private void NastavMenu()
        {
            Pripojeni p = Vybrane();
            // With no selection every item is disabled, and then Nové PC is turned back on because
            // it does not need one.
            foreach (ToolStripItem i in mPripojeni.DropDownItems) i.Enabled = p != null;
            mNovePC.Enabled = true;
            // Deleting the system password is offered only when the server actually has one.
            mSmazatSystemove.Enabled = p != null && Hesla.ExistujeTermsrv(Spoustec.Server(p.Adresa));
            // Both submenus are rebuilt every time, because their handlers capture the connection
            // that is selected now.
            mPripojitJako.DropDownItems.Clear();
            mSloucit.DropDownItems.Clear();
            if (p == null) return;
            foreach (Pripojeni cil in data.Pripojeni)
                if (cil != p && string.Equals(cil.Adresa.Trim(), p.Adresa.Trim(), StringComparison.OrdinalIgnoreCase))
                    Polozka(mSloucit, cil.ZobrazovanyNazev, delegate { Sluc(p, cil); });
            // This overrides the blanket enable above, so Sloučit do stays disabled when there are
            // no targets.
            mSloucit.Enabled = mSloucit.DropDownItems.Count > 0;
            foreach (Ucet u in p.UctyPC(data))
                Polozka(mPripojitJako, u.ToString(), delegate { Pripoj(p, u); });
            // The separator and "Jiný účet…" are always there, even for a PC with no accounts.
            mPripojitJako.DropDownItems.Add(new ToolStripSeparator());
            Polozka(mPripojitJako, "Jiný účet…", delegate { JinyUcet(p); });
        }

        private void PripojVybrane()
        {
            Pripojeni p = Vybrane();
            // The main account may be null; it is passed on to Spoustec.Pripoj unchanged.
            if (p != null) Pripoj(p, data.NajdiUcet(p.UcetId));
        }

        private void Pripoj(Pripojeni p, Ucet u)
        {
            try
            {
                // Spoustec.Pripoj returns the status text, and any exception it throws is shown as
                // a warning.
                Zprava(Spoustec.Pripoj(p, u));
            }
            catch (Exception ex)
            {
                Upozorni(ex.Message);
            }
        }

        private void JinyUcet(Pripojeni p)
        {
            using (DialogVyberUctu d = new DialogVyberUctu(data, p.ZobrazovanyNazev))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // When asked, an account the PC does not list yet is added to its extra accounts,
                // and saved and shown, before connecting with it.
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
                // The .rdp file is written for the main account, which may be null.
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
            // The refresh recolours the tiles, because the server's system password is now gone.
            Obnov(p);
            Zprava("Systémové heslo serveru " + server + " je smazané.");
        }

        private void UpravPC(Pripojeni p, bool novy)
        {
            if (p == null) return;
            using (DialogPC d = new DialogPC(data, p, novy))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // A new PC joins data only after OK, so cancelling discards it; an edited PC has
                // already been changed in place by the dialog.
                if (novy) data.Pripojeni.Add(p);
                Uloz();
                Obnov(p);
            }
        }

        private void SmazPC()
        {
            Pripojeni p = Vybrane();
            if (p == null) return;
            if (MessageBox.Show(this, "Smazat PC „" + p.ZobrazovanyNazev + "“?", Program.Nazev,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            data.Pripojeni.Remove(p);
            Uloz();
            Obnov(null);
        }

        /// <summary>Přesune účty PC p do dalších účtů PC cil a p odstraní; import ho pak přeskočí.</summary>
        private void Sluc(Pripojeni p, Pripojeni cil)
        {
            // The main and extra account ids of p are collected, then empty ids, cil's main id and
            // ids cil already lists are skipped. Example: p has main "a" and extras ["b","c"], and
            // cil has main "b" and extras ["c"]; cil's extras become ["c","a"].
            List<string> ucty = new List<string> { p.UcetId };
            ucty.AddRange(p.DalsiUcty);
            foreach (string id in ucty)
                if (!string.IsNullOrEmpty(id) && id != cil.UcetId && !cil.DalsiUcty.Contains(id)) cil.DalsiUcty.Add(id);
            data.Pripojeni.Remove(p);
            // The id is recorded before saving, so the merge is written together with the data.
            data.Sloucene.Add(p.Id);
            Uloz();
            Obnov(cil);
            Zprava("„" + p.ZobrazovanyNazev + "“ je sloučené do „" + cil.ZobrazovanyNazev + "“.");
        }

        private void Ucty()
        {
            using (OknoUcty o = new OknoUcty(data))
            {
                o.ShowDialog(this);
                // The data is saved and the views refreshed only if the window reports a change.
                if (o.Zmeneno) { Uloz(); Obnov(Vybrane()); }
            }
        }

        private void HromadnaHesla()
        {
            Dictionary<string, string> systemova = Hesla.SystemovaTermsrv();
            List<Ucet> ucty = new List<Ucet>();
            // The list collects each account that is used by a PC without a system password and
            // has no stored password of its own, and each one is added only once.
            foreach (Pripojeni p in data.Pripojeni)
                if (!systemova.ContainsKey(Spoustec.Server(p.Adresa)))
                    foreach (Ucet u in p.UctyPC(data))
                        if (!ucty.Contains(u) && !Hesla.MaHeslo(u)) ucty.Add(u);
            if (ucty.Count == 0)
            {
                Oznam("Žádný účet, který PC potřebuje, heslo nepostrádá.");
                return;
            }
            using (OknoHromadnaHesla o = new OknoHromadnaHesla(ucty))
            {
                o.ShowDialog(this);
                if (o.Zmeneno) { Uloz(); Obnov(Vybrane()); }
            }
        }

        private void Upozorni(string text)
        {
            MessageBox.Show(this, text, Program.Nazev, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void Oznam(string text)
        {
            MessageBox.Show(this, text, Program.Nazev, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void ImportRdb()
        {
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Filter = "Export aplikace Remote Desktop (*.rdb)|*.rdb|Všechny soubory|*.*";
                if (d.ShowDialog(this) == DialogResult.OK) Importuj(() => Import.ZRdb(data, d.FileName));
            }
        }

        private void ImportSlozky()
        {
            using (FolderBrowserDialog d = new FolderBrowserDialog())
            {
                d.Description = "Složka RemoteDesktopData aplikace Remote Desktop";
                if (Directory.Exists(Import.SlozkaAplikace)) d.SelectedPath = Import.SlozkaAplikace;
                if (d.ShowDialog(this) == DialogResult.OK) Importuj(() => Import.ZeSlozky(data, d.SelectedPath));
            }
        }

        /// <summary>
        /// A failing import shows its message and returns without saving, so the data file stays as
        /// it was. Otherwise the result is saved, shown, and summarised by its ToString.
        /// </summary>
        private void Importuj(Func<VysledekImportu> import)
        {
            VysledekImportu v;
            try
            {
                v = import();
            }
            catch (Exception ex)
            {
                Upozorni(ex.Message);
                return;
            }
            Uloz();
            Obnov(Vybrane());
            Oznam(v.ToString());
        }

        private void Zalohuj()
        {
            using (SaveFileDialog d = new SaveFileDialog())
            {
                d.Filter = FiltrZalohy;
                if (d.ShowDialog(this) != DialogResult.OK) return;
                DialogResult sHesly = MessageBox.Show(this, "Zahrnout do zálohy i uložená hesla účtů? Zašifrují se heslem zálohy.",
                    Program.Nazev, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                // Cancel aborts the backup. No leaves heslo null, so Zaloha.Uloz writes the backup
                // without passwords.
                if (sHesly == DialogResult.Cancel) return;
                string heslo = null;
                if (sHesly == DialogResult.Yes)
                    using (DialogHesloZalohy h = new DialogHesloZalohy(true, "Hesla účtů se zašifrují tímto heslem. Bez něj je ze zálohy nepůjde obnovit."))
                    {
                        // Cancelling the password dialog aborts the whole backup.
                        if (h.ShowDialog(this) != DialogResult.OK) return;
                        heslo = h.Heslo;
                    }
                // Zaloha.Uloz returns how many passwords it wrote, which the message reports.
                int pocet = Zaloha.Uloz(data, d.FileName, heslo);
                Oznam("Záloha je uložená v " + d.FileName + ".\r\nUložených hesel: " + pocet + ".");
            }
        }

        private void ObnovZeZalohy()
        {
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Filter = FiltrZalohy;
                if (d.ShowDialog(this) != DialogResult.OK) return;
                Zaloha.Obsah o;
                try
                {
                    // If the backup cannot be read, the restore stops before anything changes.
                    o = Zaloha.Nacti(d.FileName);
                }
                catch (Exception ex)
                {
                    Upozorni(ex.Message);
                    return;
                }
                if (MessageBox.Show(this, "Obnovit zálohu z " + o.Vytvoreno.ToString("d. M. yyyy H:mm") + " (počítač " + o.Pocitac + ", " + o.VerzeProgramu
                    + ") s " + o.Data.Pripojeni.Count + " PC?\r\n\r\nSoučasná data se nahradí.", Program.Nazev,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // The data is replaced and saved before any password is asked for, so the
                // connections stay restored even if the user never enters the backup password.
                data = o.Data;
                Uloz();
                Dictionary<string, string> hesla = null;
                // The dialog repeats until decryption succeeds or the user cancels. A wrong
                // password shows the exception's message and asks again.
                while (o.MaHesla && hesla == null)
                    using (DialogHesloZalohy h = new DialogHesloZalohy(false, "Záloha obsahuje zašifrovaná hesla účtů. Zadejte heslo zálohy."))
                    {
                        if (h.ShowDialog(this) != DialogResult.OK) break;
                        try { hesla = Zaloha.RozsifrujHesla(o, h.Heslo); }
                        catch (Exception ex) { Upozorni(ex.Message); }
                    }
                int pocet = 0;
                if (hesla != null)
                    foreach (Ucet u in data.Ucty)
                        if (hesla.ContainsKey(u.Id)) { Hesla.UlozHesloUctu(u, hesla[u.Id]); pocet++; }
                // The selection is cleared, because the old selected object belonged to the
                // replaced data.
                Obnov(null);
                Oznam("Obnoveno " + data.Pripojeni.Count + " PC a " + pocet + " hesel.");
            }
        }
    }
}
