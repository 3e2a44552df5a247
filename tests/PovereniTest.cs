/*
 * Runs outside demo mode with data and a vault file in the test folder. An account password saved
 * in the accounts window survives a restart of the window. Connecting hands the chosen account to
 * the system credential for the host, and that credential is removed again after
 * Spoustec.UklidPoSekundach even when mstsc cannot start.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RdpSpravce.Testy
{
    /// <summary>Běžné spuštění (bez /demo): Správce pověření a mstsc zastupují stand-iny ze stubs/.</summary>
    public class PovereniTest : TestOkna
    {
        [Fact]
        public void HesloZUctuPrezijeRestartAPripojeniHoDocasnePredaSystemu()
        {
            // Only the second account has a password before the window opens, and the card starts
            // gray, so only the primary account counts.
            Data d = new Data { Dlazdice = true };
            Ucet u = new Ucet { Nazev = "Správce", Uzivatel = "ALFA\\spravce" };
            Ucet druhy = new Ucet { Nazev = "Záložní", Uzivatel = "ALFA\\druhy" };
            d.Ucty.Add(u);
            d.Ucty.Add(druhy);
            d.Pripojeni.Add(new Pripojeni { Nazev = "Server", Adresa = "srv.example:3390", UcetId = u.Id, DalsiUcty = { druhy.Id }, AdminRelace = true });
            Uloziste.Uloz(d);
            Hesla.UlozHesloUctu(druhy, "jiné heslo");
            HlavniOkno o = Otevri();
            Assert.True(Karta(o, "Server").Sede);
            Okna.Odpovez<OknoUcty>(w =>
            {
                Okna.Prvek<ListView>(w).Items[0].Selected = true;
                Okna.Klikni(w, "Upravit…");
            });
            Okna.Odpovez<DialogUcet>(w =>
            {
                Okna.Radek<TextBox>(w, "Heslo").Text = "tajné heslo";
                Okna.Klikni(w, "OK");
            });
            Okna.Odpovez<OknoUcty>(w => Okna.Klikni(w, "Zavřít"));
            Okna.Polozka(o, "Účty", "Účty…").PerformClick();
            Okna.Hotovo();
            o.Close();

            // The reopened window turns green, so the password typed before Close was kept.
            o = Otevri();
            Assert.Equal(Dlazdice.Zelena, Karta(o, "Server").Pruh);
            Vyber(o, "Server");
            Okna.Polozka(o, "Připojení", "Připojit").PerformClick();
            Assert.Equal("Spuštěno Server jako ALFA\\spravce.", Okna.Prvek<StatusStrip>(o).Items[0].Text);
            // The system credential is keyed by the host without its port and holds the primary
            // user.
            Assert.Equal("ALFA\\spravce", Hesla.UzivatelTermsrv("srv.example"));
            Assert.Equal("tajné heslo", Hesla.HesloUctu(Uloziste.Nacti().Ucty[0]));

            // mstsc se nespustí: dočasné systémové heslo se i tak zase smaže
            string cesta = Environment.GetEnvironmentVariable("PATH");
            // With PATH pointing at the test folder the launch fails and raises a message box;
            // PATH is restored before Hotovo checks the answers.
            Environment.SetEnvironmentVariable("PATH", Slozka);
            Okna.Zprava(DialogResult.OK);
            Okna.Polozka(o, "Připojení", "Připojit jako", druhy.ToString()).PerformClick();
            Environment.SetEnvironmentVariable("PATH", cesta);
            Okna.Hotovo();
            Assert.Equal("ALFA\\druhy", Hesla.UzivatelTermsrv("srv.example"));
            // Waits two seconds beyond the cleanup delay before checking that the credential is
            // gone.
            Thread.Sleep((Spoustec.UklidPoSekundach + 2) * 1000);
            Assert.False(Hesla.ExistujeTermsrv("srv.example"));
        }
    }
}
