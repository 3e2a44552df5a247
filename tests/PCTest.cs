/*
 * Tests for adding, editing, deleting and merging PCs in the demo data, checked in the saved data
 * and in the "Připojit jako" menu. Dialog answers are queued in Okna before the menu click that
 * opens them. The merge test then imports an RDB file to show that a merged PC's Id is not brought
 * back.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RdpSpravce.Testy
{
    public class PCTest : TestOkna
    {
        private static string[] PripojitJako(HlavniOkno o)
        {
            // Texts of the submenu's items, with the separator as an empty string.
            return Okna.Polozka(o, "Připojení", "Připojit jako").DropDownItems.Cast<ToolStripItem>().Select(i => i.Text).ToArray();
        }

        [Fact]
        public void NovePCDoNoveSkupinyUpravaHoPresuneAPridaUctySmazaniHoOdstrani()
        {
            HlavniOkno o = Ukazka();
            // With no address, OK shows "Zadejte adresu PC." and the dialog stays open for the
            // second answer. That answer adds an address with surrounding spaces and a group name
            // that does not exist yet.
            Okna.Odpovez<DialogPC>(d =>
            {
                Okna.Radek<TextBox>(d, "Název").Text = "Nové";
                Okna.Klikni(d, "OK");
            });
            Okna.Zprava(DialogResult.OK);
            Okna.Odpovez<DialogPC>(d =>
            {
                Okna.Radek<TextBox>(d, "Adresa").Text = " nove.example ";
                Okna.Radek<ComboBox>(d, "Skupina").Text = "Nová skupina";
                Okna.Klikni(d, "OK");
            });
            Okna.Polozka(o, "Připojení", "Nové PC…").PerformClick();
            Okna.Hotovo();
            Assert.Equal(new[] { "Zadejte adresu PC." }, Okna.Zpravy);
            Data data = Uloziste.Nacti();
            Pripojeni p = data.Pripojeni.Single(x => x.Nazev == "Nové");
            // The address is saved trimmed, and the typed group name becomes a new group.
            Assert.Equal("nove.example", p.Adresa);
            Assert.Equal("Nová skupina", data.NajdiSkupinu(p.SkupinaId).Nazev);
            Assert.Equal("Nové", Karty(o).Last().Nazev);

            Okna.Odpovez<DialogPC>(d =>
            {
                // A name typed in different case matches the existing "Interní zařízení" rather
                // than creating a group. The count stays at five: four demo groups plus "Nová
                // skupina", kept although now empty.
                Okna.Radek<ComboBox>(d, "Skupina").Text = "interní ZAŘÍZENÍ";
                CheckedListBox dalsi = Okna.Radek<CheckedListBox>(d, "Další účty");
                dalsi.SetItemChecked(dalsi.Items.Cast<Ucet>().ToList().FindIndex(u => u.Uzivatel == "sklad"), true);
                Okna.Klikni(d, "OK");
            });
            Okna.Polozka(o, "Připojení", "Upravit…").PerformClick();
            Okna.Hotovo();
            data = Uloziste.Nacti();
            Assert.Equal("Interní zařízení", data.NajdiSkupinu(data.Pripojeni.Single(x => x.Nazev == "Nové").SkupinaId).Nazev);
            Assert.Equal(5, data.Skupiny.Count);
            // The new PC has no primary account, so the menu lists only the checked "sklad".
            Assert.Equal(new[] { "GAMA sklad  (sklad)", "", "Jiný účet…" }, PripojitJako(o));

            Okna.Zprava(DialogResult.Yes);
            Okna.Polozka(o, "Připojení", "Smazat").PerformClick();
            Okna.Hotovo();
            Assert.DoesNotContain(Uloziste.Nacti().Pripojeni, x => x.Nazev == "Nové");
            Assert.DoesNotContain(Karty(o), k => k.Nazev == "Nové");
        }

        [Fact]
        public void SlouceniPredaUctyPCSeStejnouAdresouAImportSlouceneSkoci()
        {
            string[] ucty = null;
            // The copy's address differs from ALFA server (AD) only in case and surrounding
            // spaces. It has novak as its primary account and Administrator and svobodova as
            // others.
            HlavniOkno o = Ukazka(data =>
            {
                ucty = new[] { "ALFA\\novak", "ALFA\\Administrator", "ALFA\\svobodova" }.Select(j => data.Ucty.First(u => u.Uzivatel == j).Id).ToArray();
                Pripojeni kopie = new Pripojeni { Id = "kopie", Nazev = "Kopie", Adresa = " SRV01.alfa.example ", UcetId = ucty[0] };
                kopie.DalsiUcty.AddRange(ucty.Skip(1));
                data.Pripojeni.Add(kopie);
            });
            Vyber(o, "ALFA tiskový server");
            // A PC with no partner at the same address gets the item disabled.
            Assert.False(Okna.Polozka(o, "Připojení", "Sloučit do").Enabled);

            Vyber(o, "Kopie");
            ToolStripMenuItem sloucit = Okna.Polozka(o, "Připojení", "Sloučit do");
            Assert.Equal(new[] { "ALFA server (AD)" }, sloucit.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));
            sloucit.DropDownItems[0].PerformClick();
            Data d = Uloziste.Nacti();
            Assert.DoesNotContain(d.Pripojeni, p => p.Id == "kopie");
            Assert.Equal(new[] { "kopie" }, d.Sloucene);
            // The target gains the copy's accounts in the copy's order. Administrator is left out
            // because it is already the target's primary, listed first in the menu below.
            Assert.Equal(new[] { ucty[0], ucty[2] }, d.Pripojeni.Single(p => p.Nazev == "ALFA server (AD)").DalsiUcty);
            Assert.Equal(new[] { "ALFA Administrator  (ALFA\\Administrator)", "ALFA Novák  (ALFA\\novak)", "ALFA Svobodová  (ALFA\\svobodova)", "", "Jiný účet…" }, PripojitJako(o));

            string rdb = Path.Combine(Slozka, "export.rdb");
            // The import record carries the merged Id, which is listed in Sloucene, so it is
            // skipped rather than re-created.
            File.WriteAllText(rdb, "{\"Connections\":[{\"PersistentModelId\":\"kopie\",\"HostName\":\"srv01.alfa.example\"}]}");
            Okna.Soubor(rdb);
            Okna.Zprava(DialogResult.OK);
            Okna.Polozka(o, "Data", "Import souboru RDB…").PerformClick();
            Okna.Hotovo();
            Assert.Contains("Připojení: 0 nových, 0 aktualizováno, 1 přeskočeno (už sloučené do jiného PC)", Okna.Zpravy.Single());
            Assert.DoesNotContain(Uloziste.Nacti().Pripojeni, p => p.Id == "kopie");
        }
    }
}
