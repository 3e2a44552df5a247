/*
 * Builds fixed-size input dialogs that edit a model object in place. DialogZaklad keeps a running
 * vertical cursor Y. A subclass constructor calls Zacni first, then adds rows with Radek, Pole or
 * its own helpers, and calls Dokonci last; Dokonci places the buttons at the final Y and sizes the
 * window to fit. Pressing OK runs the virtual Over, which checks the fields and copies them into
 * the Ucet or Pripojeni it was given. The dialog closes with DialogResult.OK only when Over
 * returns true, and the caller decides whether to add or save the object.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RdpSpravce
{
    /// <summary>Základ dialogů pevné velikosti: řádky polí pod sebou a dole tlačítka.</summary>
    public class DialogZaklad : Form
    {
        /// <summary>
        /// Y is the top of the next row in client pixels. Zacni sets it to 12, and each row moves
        /// it down by that row's height plus spacing.
        /// </summary>
        protected int Y;
        /// <summary>
        /// Sirka is the client width, set by Zacni; Dokonci uses it to right-align the buttons and
        /// to set the window width.
        /// </summary>
        protected int Sirka;
        protected Button Ok;
        protected Button Zrusit;

        /// <summary>
        /// Call this before adding any row, because it resets Y and sets the Sirka that Dokonci
        /// relies on.
        /// </summary>
        protected void Zacni(string titulek, int sirka)
        {
            Text = titulek + " - " + Program.Nazev;
            Font = new Font("Segoe UI", 9F);
            ForeColor = Brand.Text;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Brand.NastavIkonu(this);
            Sirka = sirka;
            Y = 12;
        }

        /// <summary>Popisek vlevo a ovládací prvek vedle něj na řádku Y.</summary>
        protected T Radek<T>(string popisek, T prvek, int sirka) where T : Control
        {
            Label l = new Label();
            l.Text = popisek;
            l.AutoSize = false;
            l.Size = new Size(120, 23);
            l.Location = new Point(12, Y + 3);
            Controls.Add(l);
            prvek.Location = new Point(140, Y);
            prvek.Width = sirka;
            Controls.Add(prvek);
            // The row advances by the control's real height, so taller controls push later rows
            // down further. For example, the 110 px list in DialogPC moves Y by 117.
            Y += prvek.Height + 7;
            return prvek;
        }

        protected TextBox Pole(string popisek, string hodnota, int sirka)
        {
            TextBox t = new TextBox();
            t.Text = hodnota;
            return Radek(popisek, t, sirka);
        }

        /// <summary>
        /// Call this last, because ClientSize is computed from Y at this point and leaves out
        /// anything added afterwards. With Sirka 480, Zrušit sits at x 358 and OK at x 240, 8 px
        /// apart, and 12 px of margin stays below them.
        /// </summary>
        protected void Dokonci(string textOk)
        {
            Y += 8;
            Ok = new Button();
            Ok.Text = textOk;
            Ok.Size = new Size(110, 30);
            Ok.Location = new Point(Sirka - 12 - 110 - 8 - 110, Y);
            // OK has no DialogResult of its own, so the dialog stays open when Over rejects the
            // input. Because AcceptButton is Ok, pressing Enter also goes through this check.
            Ok.Click += delegate
            {
                if (Over()) { DialogResult = DialogResult.OK; Close(); }
            };
            Zrusit = new Button();
            Zrusit.Text = "Zrušit";
            Zrusit.Size = new Size(110, 30);
            Zrusit.Location = new Point(Sirka - 12 - 110, Y);
            // Setting DialogResult on the button lets Zrušit and Esc close the modal dialog
            // without running Over.
            Zrusit.DialogResult = DialogResult.Cancel;
            Controls.Add(Ok);
            Controls.Add(Zrusit);
            AcceptButton = Ok;
            CancelButton = Zrusit;
            ClientSize = new Size(Sirka, Y + 30 + 12);
        }

        protected void Chyba(string text)
        {
            MessageBox.Show(this, text, Program.Nazev, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>Kontrola a převzetí hodnot před zavřením tlačítkem OK.</summary>
        protected virtual bool Over()
        {
            // By default the input is always accepted; subclasses override this to check fields
            // and copy them into their model.
            return true;
        }
    }

    /// <summary>Nový nebo upravovaný účet; heslo jde rovnou do Správce pověření.</summary>
    public class DialogUcet : DialogZaklad
    {
        /// <summary>
        /// u is edited in place by Over; the caller owns it and decides whether to save it.
        /// </summary>
        private readonly Ucet u;
        private TextBox nazev, uzivatel, heslo;

        public DialogUcet(Ucet u, bool novy)
        {
            this.u = u;
            Zacni(novy ? "Nový účet" : "Upravit účet", 480);
            nazev = Pole("Název", u.Nazev, 300);
            uzivatel = Pole("Uživatel", u.Uzivatel, 300);
            // The field always starts empty, so a stored password is never shown back to the user.
            heslo = Pole("Heslo", string.Empty, 300);
            heslo.UseSystemPasswordChar = true;
            // The hint appears only when editing an account, and Y moves down so that the buttons
            // sit below it.
            if (!novy)
            {
                Label vysv = new Label();
                vysv.Text = "Prázdné heslo = beze změny.";
                vysv.ForeColor = Brand.Seda;
                vysv.AutoSize = true;
                vysv.Location = new Point(140, Y);
                Controls.Add(vysv);
                Y += 24;
            }
            Dokonci("OK");
        }

        protected override bool Over()
        {
            // The user name is required, while the name may stay empty.
            if (uzivatel.Text.Trim().Length == 0) { Chyba("Zadejte uživatele."); return false; }
            u.Nazev = nazev.Text.Trim();
            u.Uzivatel = uzivatel.Text.Trim();
            // An empty field means Hesla is not called at all. For a new account, that leaves the
            // account without a stored password.
            if (heslo.Text.Length == 0) return true;
            try
            {
                Hesla.UlozHesloUctu(u, heslo.Text);
            }
            catch (Exception ex)
            {
                // The exception's message is shown and the dialog stays open, so the user can
                // retry or cancel.
                Chyba(ex.Message);
                return false;
            }
            return true;
        }
    }

    /// <summary>Nové nebo upravované PC: adresa, skupina, účty a nastavení připojení.</summary>
    public class DialogPC : DialogZaklad
    {
        /// <summary>
        /// data supplies the group and account lists, looks up the current choices by id, and
        /// resolves the typed group name in Over.
        /// </summary>
        private readonly Data data;
        private readonly Pripojeni p;
        private TextBox nazev, adresa, poznamka;
        private ComboBox skupina, ucet, zvuk;
        private CheckedListBox dalsi;
        private CheckBox schranka, celaObrazovka, admin;

        public DialogPC(Data data, Pripojeni p, bool novy)
        {
            this.data = data;
            this.p = p;
            Zacni(novy ? "Nové PC" : "Upravit PC", 520);
            nazev = Pole("Název", p.Nazev, 360);
            adresa = Pole("Adresa", p.Adresa, 360);
            // The combo keeps the default editable style, so the user can type a group name that
            // is not in the list; Over resolves whatever text is there.
            skupina = Radek("Skupina", new ComboBox(), 360);
            foreach (Skupina s in data.Skupiny) skupina.Items.Add(s.Nazev);
            Skupina sk = data.NajdiSkupinu(p.SkupinaId);
            // An empty or unknown group id leaves the field blank, which Over turns back into an
            // empty SkupinaId.
            skupina.Text = sk == null ? string.Empty : sk.Nazev;
            List<Ucet> ucty = new List<Ucet>(data.Ucty);
            // The accounts are sorted once, case-insensitively by their displayed text, so both
            // the combo and the checked list show them in the same order.
            ucty.Sort(delegate(Ucet a, Ucet b) { return String.Compare(a.ToString(), b.ToString(), StringComparison.CurrentCultureIgnoreCase); });
            ucet = Radek("Účet", new ComboBox(), 360);
            ucet.DropDownStyle = ComboBoxStyle.DropDownList;
            // Index 0 is a plain string, not an Ucet; Over's "as Ucet" turns it into an empty
            // UcetId.
            ucet.Items.Add("(zadat při připojení)");
            dalsi = Radek("Další účty", new CheckedListBox { Height = 110, IntegralHeight = false, CheckOnClick = true }, 360);
            foreach (Ucet u in ucty)
            {
                ucet.Items.Add(u);
                // DalsiUcty holds account ids, so an item starts checked when its id is in that
                // list.
                dalsi.Items.Add(u, p.DalsiUcty.Contains(u.Id));
            }
            Ucet hlavni = data.NajdiUcet(p.UcetId);
            // With no main account set, or an id that no longer resolves, the placeholder at index
            // 0 is selected.
            ucet.SelectedIndex = hlavni == null ? 0 : ucet.Items.IndexOf(hlavni);
            zvuk = Radek("Zvuk", new ComboBox(), 200);
            zvuk.DropDownStyle = ComboBoxStyle.DropDownList;
            zvuk.Items.AddRange(new object[] { "tady", "vzdálený počítač", "zakázáno" });
            // The stored value is clamped to the three entries: 5 shows as index 2 and -1 as index
            // 0. Over then writes back the shown index.
            zvuk.SelectedIndex = Math.Max(0, Math.Min(2, p.Zvuk));
            schranka = Volba("Schránka", p.Schranka);
            celaObrazovka = Volba("Celá obrazovka", p.CelaObrazovka);
            admin = Volba("Relace správce (/admin)", p.AdminRelace);
            poznamka = Pole("Poznámka", p.Poznamka, 360);
            Dokonci("OK");
        }

        /// <summary>
        /// The checkbox carries its own text, so no label is added; it sits in the control column
        /// and advances Y by a fixed 26 px.
        /// </summary>
        private CheckBox Volba(string text, bool hodnota)
        {
            CheckBox c = new CheckBox();
            c.Text = text;
            c.Checked = hodnota;
            c.AutoSize = true;
            c.Location = new Point(140, Y);
            Controls.Add(c);
            Y += 26;
            return c;
        }

        protected override bool Over()
        {
            // Only the address is required; the name, group and note may be empty.
            if (adresa.Text.Trim().Length == 0) { Chyba("Zadejte adresu PC."); return false; }
            p.Nazev = nazev.Text.Trim();
            p.Adresa = adresa.Text.Trim();
            Skupina s = data.SkupinaPodleNazvu(skupina.Text, true);
            // A null result from SkupinaPodleNazvu stores an empty id, which the main window lists
            // under "Bez skupiny".
            p.SkupinaId = s == null ? string.Empty : s.Id;
            Ucet u = ucet.SelectedItem as Ucet;
            p.UcetId = u == null ? string.Empty : u.Id;
            // The list is rebuilt from the checked items, so unchecking an account removes its id.
            p.DalsiUcty.Clear();
            foreach (Ucet d in dalsi.CheckedItems) p.DalsiUcty.Add(d.Id);
            p.Zvuk = zvuk.SelectedIndex;
            p.Schranka = schranka.Checked;
            p.CelaObrazovka = celaObrazovka.Checked;
            p.AdminRelace = admin.Checked;
            p.Poznamka = poznamka.Text.Trim();
            return true;
        }
    }
}
