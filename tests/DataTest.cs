/*
 * Tests the Data menu of the main window end to end: importing an RDB file, importing a folder of
 * model files, and a backup with passwords restored into fresh storage. Each test first lines up
 * the Okna answers for file dialogs, message boxes and dialogs, clicks the menu item, and then
 * calls Okna.Hotovo. It checks the texts collected in Okna.Zpravy, the data reloaded from Uloziste
 * and the cards shown by the window.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RdpSpravce.Testy
{
    public class DataTest : TestOkna
    {
        /// <summary>
        /// Sets the chosen path and an OK for the result message, then clicks the given item of the
        /// Data menu.
        /// </summary>
        private static void Import(HlavniOkno o, string polozka, string cesta)
        {
            Okna.Soubor(cesta);
            Okna.Zprava(DialogResult.OK);
            Okna.Polozka(o, "Data", polozka).PerformClick();
            Okna.Hotovo();
        }

        [Fact]
        public void ImportRdbPridaPCDoSkupinAChybnySouborNicNezmeni()
        {
            HlavniOkno o = Ukazka();
            string rdb = Path.Combine(Slozka, "export.rdb");
            // A minimal export with one group, one credential and one connection.
            // ConnectFullscreen false and AdminSession true should come through as CelaObrazovka
            // and AdminRelace.
            File.WriteAllText(rdb, @"{""GeneralSettings"":{""ConnectFullscreen"":false},
                ""Groups"":[{""PersistentModelId"":""g"",""Name"":""Pobočka""}],
                ""Credentials"":[{""PersistentModelId"":""c"",""FriendlyName"":""Pobočka admin"",""Username"":""POB\\admin"",""PasswordVaultResourceID"":""x""}],
                ""Connections"":[{""PersistentModelId"":""p"",""FriendlyName"":""Pobočka server"",""HostName"":""pob.example"",""GroupId"":""g"",""CredentialsId"":""c"",""AdminSession"":true}]}");
            Import(o, "Import souboru RDB…", rdb);
            Assert.StartsWith("Skupiny: 1 nových, 0 aktualizováno", Okna.Zpravy.Last());
            Assert.Contains("Účty: 1 nových, 0 aktualizováno (z toho 1 mělo", Okna.Zpravy.Last());
            Data d = Uloziste.Nacti();
            Pripojeni p = d.NajdiPripojeni("p");
            Assert.Equal("Pobočka", d.NajdiSkupinu(p.SkupinaId).Nazev);
            Assert.Equal("POB\\admin", d.NajdiUcet(p.UcetId).Uzivatel);
            Assert.False(p.CelaObrazovka);
            Assert.True(p.AdminRelace);
            Assert.Equal("Pobočka server", Karty(o).Last().Nazev);

            // Without Connections the import must fail. The file is read beforehand to prove that
            // Importuj wrote nothing.
            File.WriteAllText(rdb, "{\"Groups\":[]}");
            string pred = File.ReadAllText(Uloziste.Soubor);
            Import(o, "Import souboru RDB…", rdb);
            Assert.Equal("Soubor nevypadá jako export z aplikace Remote Desktop (chybí Connections).", Okna.Zpravy.Last());
            Assert.Equal(pred, File.ReadAllText(Uloziste.Soubor));
            // The card count confirms that the view still shows the data from the first import.
            Assert.Equal(15, Karty(o).Count);
        }

        [Fact]
        public void ImportSlozkyRemoteDesktopData()
        {
            HlavniOkno o = Ukazka();
            string slozka = Path.Combine(Slozka, "RemoteDesktopData");
            // Writes one XML model file under the import folder, creating its subfolders first.
            Action<string, string> model = (cesta, xml) =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(slozka, cesta)));
                File.WriteAllText(Path.Combine(slozka, cesta), xml);
            };
            // IsExpanded false should become Rozbalena false. In the connection below, NoSound
            // should become Zvuk 2, the third entry of the sound list in DialogPC.
            model("groups/g.model", "<Group><Name>Sklad</Name><IsExpanded>false</IsExpanded></Group>");
            model("credentials/c.model", "<Credentials><FriendlyName>Skladník</FriendlyName><Username>skladnik</Username></Credentials>");
            model("LocalWorkspace/connections/p.model", "<Connection><FriendlyName>Skladový PC</FriendlyName><HostName>sklad.example</HostName>"
                + "<GroupId>g</GroupId><CredentialsId>c</CredentialsId><AudioMode>NoSound</AudioMode></Connection>");
            Import(o, "Import složky aplikace Remote Desktop…", slozka);
            Assert.Contains("Připojení: 1 nových", Okna.Zpravy.Single());
            Data d = Uloziste.Nacti();
            Pripojeni p = d.NajdiPripojeni("p");
            Assert.False(d.NajdiSkupinu(p.SkupinaId).Rozbalena);
            Assert.Equal("skladnik", d.NajdiUcet(p.UcetId).Uzivatel);
            Assert.Equal(2, p.Zvuk);
            Assert.Equal("Skladový PC", Karty(o).Last().Nazev);
        }

        private static void HesloZalohy(string heslo, bool znovu)
        {
            // Fills "Heslo zálohy" and, when znovu is true, "Znovu" with the same text, then
            // presses OK.
            Okna.Odpovez<DialogHesloZalohy>(h =>
            {
                Okna.Radek<TextBox>(h, "Heslo zálohy").Text = heslo;
                if (znovu) Okna.Radek<TextBox>(h, "Znovu").Text = heslo;
                Okna.Klikni(h, "OK");
            });
        }

        [Fact]
        public void ZalohaSHeslySeObnoviDoNovychDatAzPoSpravnemHeslu()
        {
            // Dlazdice is true so that the restored data shows cards for Karta and Karty to read.
            Data d = new Data { Dlazdice = true };
            Ucet u = new Ucet { Nazev = "Správce", Uzivatel = "ALFA\\spravce" };
            d.Ucty.Add(u);
            d.Pripojeni.Add(new Pripojeni { Nazev = "Server", Adresa = "srv.example", UcetId = u.Id });
            Uloziste.Uloz(d);
            Hesla.UlozHesloUctu(u, "tajné");
            HlavniOkno o = Otevri();
            string zaloha = Path.Combine(Slozka, "zaloha" + Zaloha.Pripona);
            Okna.Soubor(zaloha);
            Okna.Zprava(DialogResult.Yes);
            // The first password is expected to be rejected with a message (Zpravy[1]); the second
            // is accepted, and Zpravy[2] is the final report.
            HesloZalohy("krátké", true);
            Okna.Zprava(DialogResult.OK);
            HesloZalohy("dlouhé heslo", true);
            Okna.Zprava(DialogResult.OK);
            Okna.Polozka(o, "Data", "Záloha…").PerformClick();
            Okna.Hotovo();
            Assert.StartsWith("Heslo zálohy chrání", Okna.Zpravy[1]);
            Assert.EndsWith("Uložených hesel: 1.", Okna.Zpravy[2]);
            o.Close();

            // Both variables point at new empty folders, so the reopened window starts with no
            // data, and the restore must rebuild the data and the stored password there.
            Environment.SetEnvironmentVariable("RDPSPRAVCE_DATA", Path.Combine(Slozka, "nova"));
            Environment.SetEnvironmentVariable("RDPSPRAVCE_TREZOR", Path.Combine(Slozka, "novy-trezor"));
            o = Otevri();
            Assert.Empty(Karty(o));
            Okna.Soubor(zaloha);
            Okna.Zprava(DialogResult.Yes);
            // The wrong password produces Zpravy[4], and the loop asks again; the correct one then
            // leads to the report in Zpravy[5].
            HesloZalohy("špatné heslo", false);
            Okna.Zprava(DialogResult.OK);
            HesloZalohy("dlouhé heslo", false);
            Okna.Zprava(DialogResult.OK);
            Okna.Polozka(o, "Data", "Obnovit ze zálohy…").PerformClick();
            Okna.Hotovo();
            Assert.Contains("s 1 PC?", Okna.Zpravy[3]);
            Assert.Equal("Heslo zálohy nesouhlasí (nebo je soubor poškozený).", Okna.Zpravy[4]);
            Assert.Equal("Obnoveno 1 PC a 1 hesel.", Okna.Zpravy[5]);
            // The password is read back from the new storage, and the card turns green because the
            // account's password is now stored.
            Assert.Equal("tajné", Hesla.HesloUctu(Uloziste.Nacti().Ucty[0]));
            Assert.Equal(Dlazdice.Zelena, Karta(o, "Server").Pruh);
        }
    }
}
