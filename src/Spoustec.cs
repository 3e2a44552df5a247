/*
 * Launches mstsc for a connection and account, and builds or saves matching .rdp text. When the
 * account's saved password is needed, Pripoj writes it as the server's system password via Hesla
 * before starting mstsc. A foreground thread then calls UklidServer after UklidPoSekundach seconds
 * to delete it. The per-server count in Cekajici, guarded by zamek, delays that deletion until the
 * last overlapping launch to the same server is done waiting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace RdpSpravce
{
    public static class Spoustec {
        public const int UklidPoSekundach = 20;   // za tolik sekund se dočasně uložené systémové heslo zase smaže

        private static readonly object zamek = new object();
        /// <summary>
        /// Counts, per server name from Server, the launches whose temporary password still awaits
        /// cleanup. An entry exists only while its count is above zero.
        /// </summary>
        private static readonly Dictionary<string, Rozpracovane> Cekajici = new Dictionary<string, Rozpracovane>();
        private class Rozpracovane { public int Pocet; }

        /// <summary>Adresa bez portu (pro název v Trezoru).</summary>
        public static string Server(string adresa) {
            adresa = (adresa ?? string.Empty).Trim();
            // Bracketed addresses return the text inside, so "[fe80::1]:3389" gives "fe80::1".
            // Without a closing bracket, the whole text is returned.
            if (adresa.StartsWith("[")) { int k = adresa.IndexOf(']'); return k > 0 ? adresa.Substring(1, k - 1) : adresa; }
            int d = adresa.LastIndexOf(':');
            // The port is cut only when there is exactly one colon and it is not at the start. So
            // "srv:3390" gives "srv", while an unbracketed IPv6 address such as "fe80::1" is
            // returned unchanged.
            if (d > 0 && adresa.IndexOf(':') == d) return adresa.Substring(0, d);
            return adresa;
        }

        public static string RdpText(Pripojeni p, Ucet u) {
            var t = new StringBuilder();
            t.AppendLine("full address:s:" + p.Adresa.Trim());
            if (u != null && !string.IsNullOrEmpty(u.Uzivatel)) t.AppendLine("username:s:" + u.Uzivatel);
            t.AppendLine("screen mode id:i:" + (p.CelaObrazovka ? 2 : 1));
            t.AppendLine("audiomode:i:" + Math.Max(0, Math.Min(2, p.Zvuk)));
            t.AppendLine("redirectclipboard:i:" + (p.Schranka ? 1 : 0));
            if (p.AdminRelace) t.AppendLine("administrative session:i:1");
            t.AppendLine("authentication level:i:2");
            return t.ToString();
        }

        /// <summary>
        /// Compares only the part after the last backslash, ignoring case, so "ALFA\novak" matches
        /// "novak". An empty name never matches.
        /// </summary>
        internal static bool UzivateleSedi(string a, string b) { a = Posledni(a); b = Posledni(b); return a.Length > 0 && string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        private static string Posledni(string u) { u = (u ?? string.Empty).Trim(); int j = u.LastIndexOf('\\'); return j >= 0 ? u.Substring(j + 1) : u; }

        public static string SlozkaDocasna { get { return Path.Combine(Path.GetTempPath(), "RDP-Spravce"); } }

        /// <summary>
        /// Spustí mstsc. Má-li účet uložené heslo a systémové heslo serveru nepatří témuž uživateli,
        /// zapíše heslo dočasně jako systémové heslo serveru a po chvíli ho zase smaže.
        /// </summary>
        public static string Pripoj(Pripojeni p, Ucet u) {
            if (string.IsNullOrEmpty(p.Adresa)) throw new InvalidOperationException("Připojení nemá vyplněnou adresu.");
            // Demo mode returns before touching any stored password or starting mstsc.
            if (Program.Demo) return "Ukázkový režim - připojení k " + p.Adresa + (u == null ? string.Empty : " jako " + u.Uzivatel) + " se nespouští.";
            string server = Server(p.Adresa);
            bool bylTermsrv = Hesla.ExistujeTermsrv(server);
            string kdo = bylTermsrv ? Hesla.UzivatelTermsrv(server) : null;
            bool sediUzivatel = bylTermsrv && u != null && UzivateleSedi(kdo, u.Uzivatel);
            string heslo = u == null ? null : Hesla.HesloUctu(u);
            // The account's password is written only if it exists and the server has either no
            // system password or one belonging to another user. nahrazeni marks the case of
            // overwriting another user's entry.
            bool ulozit = !string.IsNullOrEmpty(heslo) && (!bylTermsrv || !sediUzivatel);
            bool nahrazeni = ulozit && bylTermsrv;
            if (ulozit) {
                // The count is raised and the password written under one lock. A pending cleanup
                // from an earlier launch to this server therefore cannot delete the new entry,
                // because it deletes only when the count reaches zero.
                lock (zamek) {
                    Rozpracovane r;
                    if (!Cekajici.TryGetValue(server, out r)) { r = new Rozpracovane(); Cekajici[server] = r; }
                    r.Pocet++;
                    Hesla.ZapisTermsrv(server, u.Uzivatel, heslo);
                }
            }
            string argumenty = "/v:" + p.Adresa.Trim();
            if (p.CelaObrazovka) argumenty += " /f";
            if (p.AdminRelace) argumenty += " /admin";
            if (ulozit) {
                // The cleanup thread starts before mstsc, so the temporary password is still
                // removed if Process.Start throws. As a foreground thread, it keeps the process
                // alive until the deletion has run.
                var vlakno = new Thread(delegate() {
                    Thread.Sleep(UklidPoSekundach * 1000);
                    UklidServer(server);
                });
                vlakno.IsBackground = false;
                vlakno.Start();
            }
            var spusteni = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "mstsc.exe"), argumenty);
            spusteni.UseShellExecute = false;
            Process.Start(spusteni);

            if (ulozit) return "Spuštěno " + p.ZobrazovanyNazev + " jako " + u.Uzivatel + (nahrazeni ? " (systémové heslo té IP bylo nahrazeno uživatelem " + u.Uzivatel + ")." : ".");
            if (bylTermsrv) {
                string zprava = "Spuštěno " + p.ZobrazovanyNazev + " - mstsc použije uložené systémové heslo";
                if (u != null && !string.IsNullOrEmpty(kdo) && !UzivateleSedi(kdo, u.Uzivatel))
                    return zprava + " uživatele " + kdo + ", ne " + u.Uzivatel + " - zadejte heslo v Účty nebo smažte systémové heslo té IP.";
                return zprava + (string.IsNullOrEmpty(kdo) ? "." : " (" + kdo + ").");
            }
            if (u != null) return "Spuštěno " + p.ZobrazovanyNazev + " jako " + u.Uzivatel + " - heslo není uložené, mstsc se zeptá.";
            return "Spuštěno " + p.ZobrazovanyNazev + " - mstsc se zeptá na přihlášení.";
        }

        /// <summary>
        /// Smaže dočasně zapsané systémové heslo serveru, jakmile ho už žádné spuštění nečeká.
        /// </summary>
        private static void UklidServer(string server) {
            lock (zamek) {
                Rozpracovane r;
                if (!Cekajici.TryGetValue(server, out r)) return;
                r.Pocet--;
                if (r.Pocet > 0) return;   // někdo další si načítá svoje heslo k témuž serveru
                Cekajici.Remove(server);
                // A failed deletion is ignored, so the cleanup thread never ends in an unhandled
                // exception.
                try {
                    Hesla.SmazTermsrv(server);
                } catch { }
            }
        }

        /// <summary>Uloží připojení jako soubor .rdp (bez hesla).</summary>
        public static void UlozRdp(Pripojeni p, Ucet u, string cesta) {
            // Encoding.Default writes in the system's default code page, not UTF-8.
            File.WriteAllText(cesta, RdpText(p, u), Encoding.Default);
        }
    }
}
