/*
 * UI tests of the main window on the prepared demo data. They cover group and tree order, search,
 * the colour of each PC's stripe by credential state, connecting, .rdp export, deleting the system
 * password, and editing account passwords singly or in bulk. Each test builds the window through
 * Ukazka, optionally editing the saved data first, and drives menu items with PerformClick.
 * Answers for any modal windows the click will open are queued in Okna beforehand, because the
 * click blocks inside their modal loops. Results are read from the window's controls and from the
 * data reloaded with Uloziste.Nacti.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace RdpSpravce.Testy
{
    public class HlavniOknoTest : TestOkna
    {
        /// <summary>
        /// Reads the first item of the first StatusStrip found by Okna.Prvek's depth-first search;
        /// this is where the window reports connection attempts.
        /// </summary>
        private static string Stav(HlavniOkno o) { return Okna.Prvek<StatusStrip>(o).Items[0].Text; }

        [Fact]
        public void ZobraziSkupinyVPoradiDatBezSkupinyNakonecAPrepinaNaStrom()
        {
            // The edits run on the saved demo data before the window opens. "Prázdná" is appended
            // after the demo's four groups (PCTest counts five after adding one), and group 1 is
            // collapsed. One connection points to a group Id that no group has, and one has no
            // group and no name.
            HlavniOkno o = Ukazka(d =>
            {
                d.Skupiny.Add(new Skupina { Nazev = "Prázdná" });
                d.Skupiny[1].Rozbalena = false;
                d.Pripojeni.Add(new Pripojeni { Adresa = "zz.example", SkupinaId = "neznámá" });
                d.Pripojeni.Add(new Pripojeni { Nazev = "Bez 1", Adresa = "a.example" });
            });
            // Loaded after the edits, so its group list already ends with the empty "Prázdná".
            Data data = Uloziste.Nacti();

            Assert.Equal("RDP Správce v0.1.6 - ukázka", o.Text);
            // Cards come group by group, and within the first group "server" sits between "Novák"
            // and "stavbyvedoucí", so names are ordered without regard to case.
            Assert.Equal(new[] { "ALFA Novák na PC-02", "ALFA server (AD)", "ALFA stavbyvedoucí – notebook", "ALFA Svobodová na PC-05", "ALFA tiskový server" },
                Karty(o).Take(5).Select(k => k.Nazev));
            // The connection with an unknown group ends up with the ungrouped one at the end, and
            // the unnamed one is shown by its address; the demo's grouped cards fill indexes 0 to
            // 13.
            Assert.Equal(new[] { "Bez 1", "zz.example" }, Karty(o).Skip(14).Select(k => k.Nazev));

            // The demo starts in tile view, so the first click switches to the tree and the choice
            // is saved at once.
            Okna.Polozka(o, "Zobrazení", "Dlaždice").PerformClick();
            Assert.False(Uloziste.Nacti().Dlazdice);
            TreeView strom = Okna.Prvek<TreeView>(o);
            Assert.True(strom.Visible);
            Assert.False(Okna.Prvek<MrizkaDlazdic>(o).Visible);
            // Take(4) stops before the appended "Prázdná", so an empty group gets no node, while
            // "Bez skupiny" is the last top node.
            Assert.Equal(data.Skupiny.Take(4).Select(s => s.Nazev).Concat(new[] { "Bez skupiny" }), strom.Nodes.Cast<TreeNode>().Select(n => n.Text));
            Assert.Equal(new[] { "Bez 1", "zz.example" }, strom.Nodes[4].Nodes.Cast<TreeNode>().Select(n => n.Text));
            // Nodes start expanded per each group's saved Rozbalena flag, and collapsing or
            // expanding a node writes the flag back immediately, as the reloads show.
            Assert.True(strom.Nodes[0].IsExpanded);
            Assert.False(strom.Nodes[1].IsExpanded);
            strom.Nodes[0].Collapse();
            Assert.False(Uloziste.Nacti().Skupiny[0].Rozbalena);
            strom.Nodes[1].Expand();
            Assert.True(Uloziste.Nacti().Skupiny[1].Rozbalena);

            // The second click toggles back to tiles and saves that too.
            Okna.Polozka(o, "Zobrazení", "Dlaždice").PerformClick();
            Assert.True(Uloziste.Nacti().Dlazdice);
            Assert.True(Okna.Prvek<MrizkaDlazdic>(o).Visible);
        }

        [Fact]
        public void HledaniZuziDlazdiceIStromPodleNazvuAdresyPoznamkyIUctu()
        {
            HlavniOkno o = Ukazka();
            TextBox hledani = Okna.Prvek<TextBox>(o);
            // Matching ignores case and diacritics. "novak" finds "Novák", "DVOŘÁK" finds the
            // terminal server through its account "BETA Dvořáková", "vpn" finds the notebook
            // through its note, and the address matches two PCs.
            hledani.Text = "novak";
            Assert.Equal(new[] { "ALFA Novák na PC-02" }, Karty(o).Select(k => k.Nazev));
            hledani.Text = "DVOŘÁK";
            Assert.Equal(new[] { "BETA terminálový server" }, Karty(o).Select(k => k.Nazev));
            hledani.Text = "vpn";
            Assert.Equal(new[] { "ALFA stavbyvedoucí – notebook" }, Karty(o).Select(k => k.Nazev));
            hledani.Text = "203.0.113.21";
            Assert.Equal(2, Karty(o).Count);
            // The tree is filtered the same way; only child nodes are collected because top-level
            // nodes are groups.
            TreeView strom = Okna.Prvek<TreeView>(o);
            Assert.Equal(new[] { "BETA Černý na PC-01", "BETA Procházková na PC-03" }, strom.Nodes.Cast<TreeNode>().SelectMany(n => n.Nodes.Cast<TreeNode>()).Select(n => n.Text));
            hledani.Text = "nic takového";
            Assert.Empty(Karty(o));
        }

        [Fact]
        public void StavPCPodleHeslaUctuASystemovehoHeslaServeru()
        {
            // "ADMIN" has no password, and the system password stored for "x.example" belongs to
            // "JINA\Admin". The first added PC uses port 3390 with that account; the second has no
            // account at all.
            HlavniOkno o = Ukazka(d =>
            {
                Ucet jiny = new Ucet { Uzivatel = "ADMIN" };
                d.Ucty.Add(jiny);
                d.Pripojeni.Add(new Pripojeni { Nazev = "Shoda za lomítkem", Adresa = "x.example:3390", UcetId = jiny.Id });
                d.Pripojeni.Add(new Pripojeni { Nazev = "Bez účtu se systémovým", Adresa = "x.example" });
                RdpSpravce.Ukazka.SystemovaHesla()["x.example"] = "JINA\\Admin";
            });

            // "Shoda za lomítkem" is green because the port is dropped from the address and
            // "ADMIN" matches the part after the backslash regardless of case. The PC without an
            // account is green on the system password alone.
            foreach (string zelena in new[] { "ALFA server (AD)", "ALFA Novák na PC-02", "BETA terminálový server", "GAMA sklad terminál", "Shoda za lomítkem", "Bez účtu se systémovým" })
                Assert.Equal(Dlazdice.Zelena, Karta(o, zelena).Pruh);
            // Orange marks a system password saved for a different user, and the tooltip names
            // that user.
            Assert.Equal(Dlazdice.Oranzova, Karta(o, "GAMA server").Pruh);
            Assert.Contains("jiného uživatele (sklad)", Karta(o, "GAMA server").Tip);
            // The notebook has no account and no system password: it is gray, its subtitle says
            // the account is entered on connect, and its tooltip ends with its note.
            Karta seda = Karta(o, "ALFA stavbyvedoucí – notebook");
            Assert.True(seda.Sede);
            Assert.Equal(Dlazdice.SedaPruh, seda.Pruh);
            Assert.Equal("nb-sv.alfa.example  ·  účet se zadá při připojení", seda.Podtitul);
            Assert.EndsWith("Jen přes VPN", seda.Tip);
            Assert.True(Karta(o, "ALFA tiskový server").Sede);
            Assert.Equal("admin", Karta(o, "ALFA server (AD)").Stitek);
            Assert.Equal("", Karta(o, "ALFA tiskový server").Stitek);

            // Tree leaves take the same colours as the tile stripes, except gray, which is
            // Brand.Seda rather than Dlazdice.SedaPruh.
            TreeNode[] uzly = Okna.Prvek<TreeView>(o).Nodes.Cast<TreeNode>().SelectMany(n => n.Nodes.Cast<TreeNode>()).ToArray();
            Assert.Equal(Dlazdice.Oranzova, uzly.First(n => n.Text == "GAMA server").ForeColor);
            Assert.Equal(Brand.Seda, uzly.First(n => n.Text == "ALFA tiskový server").ForeColor);
            Assert.Equal(Dlazdice.Zelena, uzly.First(n => n.Text == "ALFA server (AD)").ForeColor);
        }

        [Fact]
        public void PripojitUkaziTextSpoustaceAChybuVeZprave()
        {
            // Adds a PC with a name but no address for the second half of the test.
            HlavniOkno o = Ukazka(d => d.Pripojeni.Add(new Pripojeni { Nazev = "Bez adresy" }));
            Vyber(o, "ALFA server (AD)");
            // In demo mode Připojit only writes into the status bar what it would launch,
            // including the PC's saved account.
            Okna.Polozka(o, "Připojení", "Připojit").PerformClick();
            Assert.Equal("Ukázkový režim - připojení k srv01.alfa.example jako ALFA\\Administrator se nespouští.", Stav(o));

            Vyber(o, "Bez adresy");
            // The answer must be queued before the click, because PerformClick stays inside the
            // message box's modal loop until Okna's timer answers it.
            Okna.Zprava(DialogResult.OK);
            Okna.Polozka(o, "Připojení", "Připojit").PerformClick();
            Okna.Hotovo();
            Assert.Equal(new[] { "Připojení nemá vyplněnou adresu." }, Okna.Zpravy);
        }

        [Fact]
        public void PripojitJakoNabidneUctyPCAJinyUcetPridaKPC()
        {
            HlavniOkno o = Ukazka();
            Vyber(o, "BETA terminálový server");
            ToolStripMenuItem jako = Okna.Polozka(o, "Připojení", "Připojit jako");
            // The menu lists the PC's primary account, then its other accounts, a separator with
            // empty text and "Jiný účet…". Each account reads as name, two spaces, then the user
            // in parentheses.
            Assert.Equal(new[] { "BETA Dvořáková  (BETA\\dvorakova)", "BETA Černý  (BETA\\cerny)", "BETA Procházková  (BETA\\prochazkova)", "", "Jiný účet…" },
                jako.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));
            // Item 1 is the first of the other accounts, so the connection runs as BETA\cerny.
            jako.DropDownItems[1].PerformClick();
            Assert.Contains("jako BETA\\cerny", Stav(o));

            // The account picked here is appended to the PC's DalsiUcty and saved. The menu
            // therefore grows from five items to six: four accounts, the separator and "Jiný
            // účet…".
            Okna.Odpovez<DialogVyberUctu>(d =>
            {
                ListBox s = Okna.Prvek<ListBox>(d);
                s.SelectedItem = s.Items.Cast<Ucet>().First(u => u.Uzivatel == "admin");
                Okna.Klikni(d, "Připojit");
            });
            Okna.Polozka(o, "Připojení", "Připojit jako", "Jiný účet…").PerformClick();
            Okna.Hotovo();
            Assert.Contains("jako admin", Stav(o));
            Data ulozena = Uloziste.Nacti();
            Pripojeni ts = ulozena.Pripojeni.First(p => p.Nazev == "BETA terminálový server");
            Assert.Equal(new[] { "BETA\\cerny", "BETA\\prochazkova", "admin" }, ts.DalsiUcty.Select(id => ulozena.NajdiUcet(id).Uzivatel));
            Assert.Equal(5, Okna.Polozka(o, "Připojení", "Připojit jako").DropDownItems.Count - 1);
        }

        [Fact]
        public void UlozitJakoRdpZapiseSouborSNastavenimPC()
        {
            HlavniOkno o = Ukazka();
            Vyber(o, "ALFA server (AD)");
            // Okna.Soubor types this path into the save dialog and confirms it while the menu
            // click is blocked in that dialog.
            string cesta = Path.Combine(Slozka, "srv01.rdp");
            Okna.Soubor(cesta);
            Okna.Polozka(o, "Připojení", "Uložit jako .rdp…").PerformClick();
            Okna.Hotovo();
            string text = File.ReadAllText(cesta);
            // The file holds name:type:value lines taken from the PC's address, account and
            // administrative session setting.
            Assert.Contains("full address:s:srv01.alfa.example", text);
            Assert.Contains("username:s:ALFA\\Administrator", text);
            Assert.Contains("administrative session:i:1", text);
        }

        [Fact]
        public void SmazaniSystemovehoHeslaServeruZesediPC()
        {
            HlavniOkno o = Ukazka();
            // The item is disabled for the print server, which has no system password, and enabled
            // for the AD server, which has one.
            ToolStripMenuItem smazat = Okna.Polozka(o, "Připojení", "Smazat systémové heslo serveru");
            Vyber(o, "ALFA tiskový server");
            Assert.False(smazat.Enabled);
            Vyber(o, "ALFA server (AD)");
            Assert.True(smazat.Enabled);
            // Answering No to the confirmation keeps the credential, so the card stays green.
            Okna.Zprava(DialogResult.No);
            smazat.PerformClick();
            Okna.Hotovo();
            Assert.Equal(Dlazdice.Zelena, Karta(o, "ALFA server (AD)").Pruh);

            // Yes removes it: the card turns gray and the item disables because nothing is left to
            // delete.
            Okna.Zprava(DialogResult.Yes);
            smazat.PerformClick();
            Okna.Hotovo();
            Assert.True(Karta(o, "ALFA server (AD)").Sede);
            Assert.False(smazat.Enabled);
            // The demo window is closed before leaving demo mode so the next Otevri reads only the
            // plain data saved below.
            o.Close();

            // obecné pověření TERMSRV (cmdkey /generic) mimo ukázku
            Program.Demo = false;
            // The single PC has no account, so its green stripe can come only from the vault
            // record written next.
            Uloziste.Uloz(new Data { Dlazdice = true, Pripojeni = { new Pripojeni { Nazev = "Tiskárna", Adresa = "tisk.example" } } });
            // The record goes to the file that RDPSPRAVCE_TREZOR points to. It is "1 " followed by
            // three space-separated tokens, each the UTF-16LE bytes of a string as hex without
            // dashes, ending in a newline.
            File.WriteAllText(Path.Combine(Slozka, "trezor"), "1 " + string.Join(" ", new[] { "TERMSRV/tisk.example", "JINY\\uzivatel", "heslo" }
                .Select(t => BitConverter.ToString(Encoding.Unicode.GetBytes(t)).Replace("-", ""))) + "\n");
            o = Otevri();
            Vyber(o, "Tiskárna");
            Assert.Equal(Dlazdice.Zelena, Karta(o, "Tiskárna").Pruh);
            Okna.Zprava(DialogResult.Yes);
            Okna.Polozka(o, "Připojení", "Smazat systémové heslo serveru").PerformClick();
            Okna.Hotovo();
            Assert.True(Karta(o, "Tiskárna").Sede);
        }

        [Fact]
        public void HesloZadaneVUctechZezeleniPCAPrazdnyUzivatelSeOdmitne()
        {
            HlavniOkno o = Ukazka();
            // Svobodová's account starts without a password, so her PC is gray.
            Assert.True(Karta(o, "ALFA Svobodová na PC-05").Sede);
            // Answers are taken in the order the modal windows appear. The accounts window opens
            // the edit dialog, and OK with a blank user raises a message box while the dialog
            // stays open. Once the box closes, the same dialog is the top modal form again and
            // takes the second DialogUcet answer; after it closes, the accounts window gets
            // "Zavřít".
            Okna.Odpovez<OknoUcty>(u =>
            {
                Okna.Prvek<ListView>(u).Items.Cast<ListViewItem>().First(i => i.Text == "ALFA Svobodová").Selected = true;
                Okna.Klikni(u, "Upravit…");
            });
            Okna.Odpovez<DialogUcet>(d =>
            {
                // A single space counts as an empty user.
                Okna.Radek<TextBox>(d, "Uživatel").Text = " ";
                Okna.Radek<TextBox>(d, "Heslo").Text = "tajne";
                Okna.Klikni(d, "OK");
            });
            Okna.Zprava(DialogResult.OK);
            Okna.Odpovez<DialogUcet>(d =>
            {
                Okna.Radek<TextBox>(d, "Uživatel").Text = "ALFA\\svobodova2";
                Okna.Klikni(d, "OK");
            });
            Okna.Odpovez<OknoUcty>(u => Okna.Klikni(u, "Zavřít"));
            Okna.Polozka(o, "Účty", "Účty…").PerformClick();
            Okna.Hotovo();
            Assert.Equal(new[] { "Zadejte uživatele." }, Okna.Zpravy);
            // The second answer only fixes the user, so the password typed before the rejection
            // stayed in the dialog and was saved with the second OK.
            Assert.Equal(Dlazdice.Zelena, Karta(o, "ALFA Svobodová na PC-05").Pruh);
            Assert.Contains(Uloziste.Nacti().Ucty, u => u.Uzivatel == "ALFA\\svobodova2");
        }

        [Fact]
        public void HromadnaHeslaNabidnouUctyBezHeslaNaServerechBezSystemovehoHesla()
        {
            HlavniOkno o = Ukazka();
            Okna.Odpovez<OknoHromadnaHesla>(h =>
            {
                // Only accounts without a password on PCs without a system password are offered;
                // each text box is tagged with the account's name and user.
                Assert.Equal(new[] { "ALFA Svobodová  (ALFA\\svobodova)", "ALFA Administrator  (ALFA\\Administrator)" },
                    Okna.Vse(h).OfType<TextBox>().Select(t => t.Tag.ToString()));
                Okna.Vse(h).OfType<TextBox>().First().Text = "heslo";
                Button ulozit = Okna.Vse(h).OfType<Button>().First(b => b.Text == "Uložit vše");
                // The button's rectangle, mapped to the screen and back into the window, must lie
                // inside the client area, so it is visible without resizing.
                Assert.True(h.ClientRectangle.Contains(h.RectangleToClient(ulozit.RectangleToScreen(ulozit.ClientRectangle))));
                ulozit.PerformClick();
            });
            Okna.Zprava(DialogResult.OK);
            Okna.Polozka(o, "Účty", "Doplnit hesla hromadně…").PerformClick();
            Okna.Hotovo();
            // Only the first field was filled: Svobodová's PC turns green, while the print
            // server's account is still empty and stays gray.
            Assert.Equal(Dlazdice.Zelena, Karta(o, "ALFA Svobodová na PC-05").Pruh);
            Assert.True(Karta(o, "ALFA tiskový server").Sede);

            // With the Administrator password set too, no account qualifies. Only a message answer
            // is queued, so the bulk window must not open this time.
            RdpSpravce.Ukazka.NastavHeslo(Uloziste.Nacti().Ucty.First(u => u.Uzivatel == "ALFA\\Administrator"), true);
            Okna.Zprava(DialogResult.OK);
            Okna.Polozka(o, "Účty", "Doplnit hesla hromadně…").PerformClick();
            Okna.Hotovo();
            Assert.StartsWith("Žádný účet", Okna.Zpravy.Last());
        }
    }
}
