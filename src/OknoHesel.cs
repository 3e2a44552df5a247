/*
 * Three password-related dialogs built on the shared dialog base. DialogHesloZalohy asks for a
 * backup password, optionally with a confirmation field and a stricter length rule.
 * OknoHromadnaHesla lists accounts that lack a password, saves each non-empty field through
 * Hesla.UlozHesloUctu, and reports success to its caller through Zmeneno and DialogResult.
 * DialogVyberUctu offers the accounts from Data sorted by display text. Its caller reads back the
 * chosen account and whether to attach it to the PC.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RdpSpravce
{
    /// <summary>Zadání hesla zálohy.</summary>
    public class DialogHesloZalohy : DialogZaklad
    {
        public DialogHesloZalohy(bool potvrdit, string popis)
        {
            // Confirmation mode creates the second field and enables the length and match checks.
            // Without it, h2 stays null, and Over touches h2 only when potvrdit is true.
            this.potvrdit = potvrdit;
            Zacni("Heslo zálohy", 480);
            Label vysv = new Label();
            vysv.Text = popis;
            vysv.ForeColor = Brand.Seda;
            vysv.Location = new Point(12, Y);
            vysv.Size = new Size(Sirka - 24, 52);
            Controls.Add(vysv);
            // Advances past the 52-pixel description plus a 6-pixel gap before the first field is
            // placed.
            Y += 58;
            h1 = Pole("Heslo zálohy", string.Empty, 300);
            h1.UseSystemPasswordChar = true;
            if (potvrdit)
            {
                h2 = Pole("Znovu", string.Empty, 300);
                h2.UseSystemPasswordChar = true;
            }
            Dokonci("OK");
        }

        private TextBox h1, h2;
        private readonly bool potvrdit;
        public string Heslo { get { return h1.Text; } }

        protected override bool Over()
        {
            if (h1.Text.Length == 0) { Chyba("Zadejte heslo."); return false; }
            // The 10-character minimum applies only in confirmation mode. When an existing
            // password is entered, any non-empty text passes.
            if (potvrdit && h1.Text.Length < 10)
            {
                Chyba("Heslo zálohy chrání všechna hesla k PC - použijte aspoň 10 znaků.");
                return false;
            }
            // Ordinal string comparison, so the two entries must match exactly, including case.
            if (potvrdit && h1.Text != h2.Text) { Chyba("Hesla se neshodují."); return false; }
            return true;
        }
    }

    /// <summary>Doplnění chybějících hesel účtům jedním formulářem.</summary>
    public class OknoHromadnaHesla : Form
    {
        /// <summary>
        /// The caller's list, kept so its Count can appear in the header text. Each password field
        /// also carries its own Ucet in Tag.
        /// </summary>
        private readonly List<Ucet> ucty;
        /// <summary>
        /// The fields in row order. DalsiPole uses this order for Enter navigation, and Uloz uses
        /// it for saving.
        /// </summary>
        private readonly List<TextBox> pola = new List<TextBox>();
        /// <summary>
        /// Set only when at least one password was saved, so the caller knows to refresh greyed-out
        /// PCs.
        /// </summary>
        public bool Zmeneno;

        public OknoHromadnaHesla(List<Ucet> ucty)
        {
            this.ucty = ucty;
            Font = new Font("Segoe UI", 9F);
            ForeColor = Brand.Text;
            Text = "Doplnit hesla hromadně - RDP Správce";
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Brand.NastavIkonu(this);
            ClientSize = new Size(600, 560);
            MinimumSize = new Size(520, 360);

            Label vysv = new Label();
            vysv.Dock = DockStyle.Top;
            vysv.Height = 52;
            vysv.Padding = new Padding(12, 10, 12, 0);
            vysv.Text = ucty.Count + " účtů potřebuje heslo (používá je PC, které nekryje systémové heslo). "
                      + "Prázdné pole = beze změny. Uloží se do Správce pověření a při připojení ho program předá mstsc.";
            vysv.ForeColor = Brand.Seda;

            Panel seznam = new Panel();
            seznam.Dock = DockStyle.Fill;
            seznam.AutoScroll = true;
            seznam.Padding = new Padding(12, 6, 12, 6);
            // Rows are 30 pixels apart, starting at 6. For example, the third account's field sits
            // at y=66 and its label at 69, which centres the 23-pixel label on the text box.
            int y = 6;
            foreach (Ucet u in ucty)
            {
                Label jmeno = new Label();
                jmeno.Text = u.ToString();
                jmeno.AutoSize = false;
                jmeno.Size = new Size(280, 23);
                jmeno.Location = new Point(0, y + 3);
                jmeno.TextAlign = ContentAlignment.MiddleLeft;
                jmeno.AutoEllipsis = true;
                TextBox h = new TextBox();
                h.UseSystemPasswordChar = true;
                h.Location = new Point(290, y);
                h.Width = 260;
                h.Tag = u;
                pola.Add(h);
                // Return moves focus to the next field instead of being passed on as a normal key
                // press.
                h.KeyDown += delegate(object s, KeyEventArgs e)
                {
                    if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; DalsiPole((TextBox)s); }
                };
                seznam.Controls.Add(jmeno);
                seznam.Controls.Add(h);
                y += 30;
            }

            Panel spodni = new Panel();
            spodni.Dock = DockStyle.Bottom;
            spodni.Height = 50;
            spodni.Width = ClientSize.Width;
            spodni.BackColor = Brand.Bezova;
            Button ulozit = new Button();
            ulozit.Text = "Uložit vše";
            ulozit.Font = new Font(Font, FontStyle.Bold);
            ulozit.BackColor = Brand.HlavniAkce;
            ulozit.UseVisualStyleBackColor = false;
            ulozit.Size = new Size(120, 30);
            // Resolves to 350 at the initial width of 600. That leaves an 8-pixel gap before the
            // Close button at 478, and the right anchor keeps the pair together when the window is
            // resized.
            ulozit.Location = new Point(ClientSize.Width - 12 - 110 - 8 - 120, 10);
            ulozit.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            ulozit.Click += delegate { Uloz(); };
            Button zavrit = new Button();
            zavrit.Text = "Zavřít";
            zavrit.Size = new Size(110, 30);
            zavrit.Location = new Point(ClientSize.Width - 12 - 110, 10);
            zavrit.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            zavrit.DialogResult = DialogResult.Cancel;
            spodni.Controls.Add(ulozit);
            spodni.Controls.Add(zavrit);

            // Docked controls are laid out from the last added to the first. The bottom bar and
            // the header therefore claim their space first, and the Fill list takes what remains.
            Controls.Add(seznam);
            Controls.Add(vysv);
            Controls.Add(spodni);
            AcceptButton = ulozit;
            CancelButton = zavrit;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;

            Shown += delegate
            {
                if (pola.Count > 0) pola[0].Focus();
            };
        }

        private void DalsiPole(TextBox t)
        {
            int i = pola.IndexOf(t);
            // Nothing happens on the last field or on a text box that is not in the list.
            if (i >= 0 && i + 1 < pola.Count) { pola[i + 1].Focus(); pola[i + 1].ScrollToCaret(); }
        }

        private void Uloz()
        {
            int ulozeno = 0;
            foreach (TextBox h in pola)
            {
                // An empty field means no change for that account.
                if (h.Text.Length == 0) continue;
                try
                {
                    Hesla.UlozHesloUctu((Ucet)h.Tag, h.Text);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Účet „" + h.Tag + "“: " + ex.Message, "RDP Správce",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Stops at the first failing account and leaves the window open. Fields saved
                    // before it were already cleared, so clicking Save again retries only the
                    // remaining ones.
                    return;
                }
                h.Text = string.Empty;
                ulozeno++;
            }
            if (ulozeno > 0) Zmeneno = true;
            MessageBox.Show(this, "Uloženo " + ulozeno + " hesel." + (ulozeno > 0 ? "\r\n\r\nPC, která tyto účty používají, už nebudou šedě." : string.Empty),
                "RDP Správce", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // If every field was empty, the dialog reports 0 saved and closes with Cancel.
            DialogResult = ulozeno > 0 ? DialogResult.OK : DialogResult.Cancel;
            Close();
        }
    }

    /// <summary>Výběr účtu pro připojení.</summary>
    public class DialogVyberUctu : DialogZaklad
    {
        private ListBox seznam;
        private CheckBox pridat;

        public DialogVyberUctu(Data data, string pc)
        {
            Zacni("Připojit jako", 460);
            Label jmeno = new Label();
            jmeno.Text = "Účet pro " + pc + ":";
            jmeno.AutoSize = true;
            jmeno.Location = new Point(12, Y);
            Controls.Add(jmeno);
            Y += 24;
            seznam = new ListBox();
            seznam.Location = new Point(12, Y);
            seznam.Size = new Size(Sirka - 24, 300);
            seznam.IntegralHeight = false;
            List<Ucet> kopie = new List<Ucet>(data.Ucty);
            // Sorting a copy by display text, ignoring case, leaves the order of data.Ucty
            // untouched.
            kopie.Sort(delegate(Ucet a, Ucet b) { return String.Compare(a.ToString(), b.ToString(), StringComparison.CurrentCultureIgnoreCase); });
            foreach (Ucet u in kopie) seznam.Items.Add(u);
            seznam.DoubleClick += delegate
            {
                // Double-click closes with OK only when Over accepts the current selection.
                if (Over()) { DialogResult = DialogResult.OK; Close(); }
            };
            Controls.Add(seznam);
            // Skips the 300-pixel list plus a 6-pixel gap.
            Y += 306;
            pridat = new CheckBox();
            pridat.Text = "Přidat tento účet k PC do „Další účty“";
            pridat.AutoSize = false;
            pridat.Size = new Size(Sirka - 24, 22);
            pridat.Location = new Point(12, Y);
            // Checked by default, so a chosen account is added to the PC unless the user opts out.
            pridat.Checked = true;
            Controls.Add(pridat);
            Y += 28;
            Dokonci("Připojit");
        }

        /// <summary>
        /// Null when nothing is selected, which is the case Over rejects.
        /// </summary>
        public Ucet Vybrany { get { return seznam.SelectedItem as Ucet; } }
        public bool PridatKPC { get { return pridat.Checked; } }

        protected override bool Over()
        {
            if (Vybrany == null) { Chyba("Vyberte účet."); return false; }
            return true;
        }
    }
}
