/*
 * Builds sample data for demo mode. It also keeps in-memory records, for the life of the process,
 * of which accounts have a password and which servers have a system password. Priprav recreates
 * the demo folder, fills a new Data through the helpers Sk, Uc and Pc, fills both records and
 * hands the Data to Uloziste.Uloz.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RdpSpravce
{
    public static class Ukazka {
        /// <summary>
        /// Ids of accounts treated as having a saved password. NastavHeslo adds or removes an Id,
        /// and a null account is ignored.
        /// </summary>
        private static readonly HashSet<string> hesla = new HashSet<string>();
        /// <summary>
        /// Maps a server name to the user of its system password. Keys compare ignoring case and
        /// hold no port.
        /// </summary>
        private static readonly Dictionary<string, string> systemova = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public static string Slozka { get { return Path.Combine(Path.GetTempPath(), "RDP-Spravce-ukazka"); } }

        public static bool MaHeslo(Ucet u) { return u != null && hesla.Contains(u.Id); }
        public static void NastavHeslo(Ucet u, bool ma) { if (u != null) { if (ma) hesla.Add(u.Id); else hesla.Remove(u.Id); } }
        /// <summary>
        /// Returns the live dictionary, so changes made by callers affect later lookups.
        /// </summary>
        public static Dictionary<string, string> SystemovaHesla() { return systemova; }

        /// <summary>
        /// Připraví v %TEMP% ukázková data: skupiny, účty a připojení, u některých serverů i systémová hesla.
        /// </summary>
        public static void Priprav() {
            // Any earlier demo folder is deleted first. A failure there is ignored, and
            // CreateDirectory still succeeds on an existing folder.
            try { if (Directory.Exists(Slozka)) Directory.Delete(Slozka, true); } catch { }
            Directory.CreateDirectory(Slozka);

            var d = new Data();
            d.Dlazdice = true;

            var alfa = Sk(d, "ALFA  (ověř heslo, jehož fázi neměli vědět, a neohněj si doménového správce)");
            var beta = Sk(d, "BETA  (probíráme se, že spojení bývá v prohlížeči více)");
            var gama = Sk(d, "Vzdálené kanceláře");
            var interni = Sk(d, "Interní zařízení");

            var a1 = Uc(d, "ALFA Administrator", "ALFA\\Administrator");
            var a2 = Uc(d, "ALFA Novák", "ALFA\\novak");
            var a3 = Uc(d, "ALFA Svobodová", "ALFA\\svobodova");
            var b1 = Uc(d, "BETA Administrator", "BETA\\Administrator");
            var b2 = Uc(d, "BETA Dvořáková", "BETA\\dvorakova");
            var b3 = Uc(d, "BETA Černý", "BETA\\cerny");
            var b4 = Uc(d, "BETA Procházková", "BETA\\prochazkova");
            var g1 = Uc(d, "GAMA admin", "admin");
            var g2 = Uc(d, "GAMA sklad", "sklad");
            var i1 = Uc(d, "Interní správce", "PRAETORIAN\\spravce");

            Pc(d, alfa, "ALFA server (AD)", "srv01.alfa.example", a1, true, null);
            Pc(d, alfa, "ALFA Novák na PC-02", "pc02.alfa.example", a2, false, null);
            Pc(d, alfa, "ALFA Svobodová na PC-05", "pc05.alfa.example", a3, false, null);
            Pc(d, alfa, "ALFA stavbyvedoucí – notebook", "nb-sv.alfa.example", null, false, "Jen přes VPN");
            Pc(d, alfa, "ALFA tiskový server", "print.alfa.example", a1, false, null);

            // Jedno PC s více účty.
            var termserver = Pc(d, beta, "BETA terminálový server", "ts.beta.example", b2, false, "Účetní programy");
            // UctyPC for this connection returns b2, b3 and b4 in that order, each once.
            termserver.DalsiUcty.Add(b3.Id); termserver.DalsiUcty.Add(b4.Id);
            Pc(d, beta, "BETA server (SQL)", "203.0.113.20", b1, true, null);
            Pc(d, beta, "BETA Černý na PC-01", "203.0.113.21:3390", b3, false, null);
            Pc(d, beta, "BETA Procházková na PC-03", "203.0.113.21:3391", b4, false, null);

            Pc(d, gama, "GAMA sklad terminál", "198.51.100.7:3389", g2, false, null);
            Pc(d, gama, "GAMA server", "198.51.100.7:3390", g1, true, null);
            Pc(d, gama, "GAMA kancelář", "198.51.100.7:3391", g1, false, null);

            Pc(d, interni, "Hyper-V hostitel", "hv01.praetorian.example", i1, true, null);
            Pc(d, interni, "Zkušební VM Windows 11", "vm-test.praetorian.example", i1, false, null);

            // Ukázková systémová hesla (jen jména uživatelů podle serveru).
            systemova["srv01.alfa.example"] = "ALFA\\Administrator";
            systemova["pc02.alfa.example"] = "ALFA\\novak";
            systemova["203.0.113.20"] = "BETA\\Administrator";
            // This key equals what Spoustec.Server gives for all three GAMA addresses on different
            // ports. Its user "sklad" matches account g2 but not g1.
            systemova["198.51.100.7"] = "sklad";
            systemova["hv01.praetorian.example"] = "PRAETORIAN\\spravce";

            // Only these four accounts get a password mark; MaHeslo reads all the others as having
            // none.
            hesla.Add(b2.Id); hesla.Add(b3.Id); hesla.Add(b4.Id); hesla.Add(i1.Id);

            Uloziste.Uloz(d);
        }

        private static Skupina Sk(Data d, string n) { var s = new Skupina(); s.Nazev = n; d.Skupiny.Add(s); return s; }
        private static Ucet Uc(Data d, string n, string u) { var x = new Ucet(); x.Nazev = n; x.Uzivatel = u; d.Ucty.Add(x); return x; }
        /// <summary>
        /// A null account leaves UcetId empty and a null note leaves Poznamka empty, never null.
        /// </summary>
        private static Pripojeni Pc(Data d, Skupina s, string n, string a, Ucet u, bool admin, string pozn) {
            var p = new Pripojeni();
            p.Nazev = n; p.Adresa = a; p.SkupinaId = s.Id; p.UcetId = u == null ? string.Empty : u.Id;
            p.AdminRelace = admin; p.Poznamka = pozn == null ? string.Empty : pozn;
            d.Pripojeni.Add(p);
            return p;
        }
    }
}
