using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RdpSpravce
{
    /// <summary>Základ dialogů pevné velikosti: řádky polí pod sebou a dole tlačítka.</summary>
    public class DialogZaklad : Form
    {
        protected int Y;
        protected int Sirka;
        protected Button Ok;
        protected Button Zrusit;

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
            Y += prvek.Height + 7;
            return prvek;
        }

        protected TextBox Pole(string popisek, string hodnota, int sirka)
        {
            TextBox t = new TextBox();
            t.Text = hodnota;
            return Radek(popisek, t, sirka);
        }

        protected void Dokonci(string textOk)
        {
            Y += 8;
            Ok = new Button();
            Ok.Text = textOk;
            Ok.Size = new Size(110, 30);
            Ok.Location = new Point(Sirka - 12 - 110 - 8 - 110, Y);
            Ok.Click += delegate
            {
                if (Over()) { DialogResult = DialogResult.OK; Close(); }
            };
            Zrusit = new Button();
            Zrusit.Text = "Zrušit";
            Zrusit.Size = new Size(110, 30);
            Zrusit.Location = new Point(Sirka - 12 - 110, Y);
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
            return true;
        }
    }

    /// <summary>Nový nebo upravovaný účet; heslo jde rovnou do Správce pověření.</summary>
    public class DialogUcet : DialogZaklad
    {
        private readonly Ucet u;
        private TextBox nazev, uzivatel, heslo;

        public DialogUcet(Ucet u, bool novy)
        {
            this.u = u;
            Zacni(novy ? "Nový účet" : "Upravit účet", 480);
            nazev = Pole("Název", u.Nazev, 300);
            uzivatel = Pole("Uživatel", u.Uzivatel, 300);
            heslo = Pole("Heslo", string.Empty, 300);
            heslo.UseSystemPasswordChar = true;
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
            if (uzivatel.Text.Trim().Length == 0) { Chyba("Zadejte uživatele."); return false; }
            u.Nazev = nazev.Text.Trim();
            u.Uzivatel = uzivatel.Text.Trim();
            if (heslo.Text.Length == 0) return true;
            try
            {
                Hesla.UlozHesloUctu(u, heslo.Text);
            }
            catch (Exception ex)
            {
                Chyba(ex.Message);
                return false;
            }
            return true;
        }
    }
}
