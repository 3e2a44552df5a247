/*
 * Reads the Remote Desktop app's data, either from a JSON export (ZRdb) or from its folder of XML
 * .model files (ZeSlozky), and merges it into an existing Data. Both readers collect fresh
 * Skupina, Ucet and Pripojeni objects in a Zdroj and pass it to Sluc. Sluc matches them to
 * existing items by Id, adds or updates them, and counts each outcome in a VysledekImportu. Groups
 * and accounts are merged before connections, so a connection may refer to a group or account
 * brought in by the same import.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;

namespace RdpSpravce
{
    // RDP Správce - import dat aplikace Remote Desktop (balíček RemoteDesktop_8wekyb3d8bbwe)
    // do tohoto programu. Dvě cesty: exportovaný soubor RDB (JSON)
    // nebo skutečná složka RemoteDesktopData (bez hesel - ta tam nejsou).

    public class VysledekImportu {
        public int SkupinNovych, SkupinAktual, UctuNovych, UctuAktual, PripojeniNovych, PripojeniAktual;
        /// <summary>
        /// UctuSHeslem counts imported accounts marked as having had a saved password, whether they
        /// were new or updated. PripojeniSloucenych counts connections skipped because their Id is
        /// listed in Data.Sloucene.
        /// </summary>
        public int UctuSHeslem, PripojeniSloucenych;
        public List<string> Varovani = new List<string>();

        /// <summary>
        /// Builds one summary line each for groups, accounts and connections, plus one line per
        /// warning. The skipped-connections part appears only when at least one connection was
        /// skipped.
        /// </summary>
        public override string ToString() {
            var t = new StringBuilder();
            t.AppendLine("Skupiny: " + SkupinNovych + " nových, " + SkupinAktual + " aktualizováno");
            t.AppendLine("Účty: " + UctuNovych + " nových, " + UctuAktual + " aktualizováno (z toho "
                         + UctuSHeslem + " mělo v původní aplikaci uložené heslo)");
            t.AppendLine("Připojení: " + PripojeniNovych + " nových, " + PripojeniAktual + " aktualizováno"
                         + (PripojeniSloucenych > 0 ? ", " + PripojeniSloucenych + " přeskočeno (už sloučené do jiného PC)" : string.Empty));
            foreach (string w in Varovani) t.AppendLine("Pozor: " + w);
            return t.ToString();
        }
    }

    public static class Import {
        /// <summary>
        /// Složka s daty aplikace Remote Desktop v místních datech uživatele.
        /// </summary>
        public static string SlozkaAplikace {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                      @"Packages\Microsoft.RemoteDesktop_8wekyb3d8bbwe\LocalState\RemoteDesktopData"); }
        }

        /// <summary>Exportovaný soubor RDB.</summary>
        public static VysledekImportu ZRdb(Data d, string cesta) {
            var ser = new JavaScriptSerializer();
            ser.MaxJsonLength = int.MaxValue;
            var koren = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(cesta, Encoding.UTF8));
            // A file without a top-level Connections key is rejected before anything is merged, so
            // Data stays untouched.
            if (koren == null || !koren.ContainsKey("Connections")) throw new InvalidDataException("Soubor nevypadá jako export z aplikace Remote Desktop (chybí Connections).");

            var z = new Zdroj();
            bool celaObrazovka = true;
            var gen = Obj(koren, "GeneralSettings");
            // One full-screen setting from GeneralSettings applies to every imported connection;
            // without it, they all default to full screen.
            if (gen != null && gen.ContainsKey("ConnectFullscreen")) celaObrazovka = Bool(gen["ConnectFullscreen"]);

            foreach (var s in Pole(koren, "Groups")) {
                var sk = new Skupina();
                sk.Id = Txt(s, "PersistentModelId"); sk.Nazev = Txt(s, "Name");
                z.Skupiny.Add(sk);
            }
            foreach (var u in Pole(koren, "Credentials")) {
                var uc = new Ucet();
                uc.Id = Txt(u, "PersistentModelId"); uc.Nazev = Txt(u, "FriendlyName");
                uc.Uzivatel = Txt(u, "Username"); uc.PuvodniTrezorId = Txt(u, "PasswordVaultResourceID");
                // An explicit ImportHadSavedPassword value wins; otherwise a non-empty vault
                // reference counts as a saved password.
                uc.PuvodneSHeslem = u.ContainsKey("ImportHadSavedPassword") ? Bool(u["ImportHadSavedPassword"])
                                  : !string.IsNullOrEmpty(uc.PuvodniTrezorId);
                z.Ucty.Add(uc);
            }
            foreach (var c in Pole(koren, "Connections")) {
                var p = new Pripojeni();
                p.Id = Txt(c, "PersistentModelId"); p.Nazev = Txt(c, "FriendlyName");
                p.Adresa = Txt(c, "HostName"); p.SkupinaId = Txt(c, "GroupId"); p.UcetId = Txt(c, "CredentialsId");
                p.AdminRelace = c.ContainsKey("AdminSession") && Bool(c["AdminSession"]);
                p.CelaObrazovka = celaObrazovka;
                var lok = Obj(c, "LocalResourcesSettings");
                if (lok != null) {
                    if (lok.ContainsKey("AudioMode")) p.Zvuk = Zvuk(Convert.ToString(lok["AudioMode"]));
                    if (lok.ContainsKey("RedirectClipboard")) p.Schranka = Bool(lok["RedirectClipboard"]);
                }
                // Gateways are not carried over, so the connection only gets a note. Sluc keeps an
                // existing note rather than overwriting it.
                if (!string.IsNullOrEmpty(Txt(c, "GatewayId"))) p.Poznamka = "Původně přes bránu RD (Gateway) - brána se zatím nepřebírá.";
                z.Pripojeni.Add(p);
            }
            string vG = Pole(koren, "Gateways").Count > 0 ? "Export obsahuje brány RD (Gateways) - ty RDP Správce v0.1 nepřebírá." : null;
            return Sluc(d, z, vG);
        }

        /// <summary>Skutečná složka RemoteDesktopData (hesla tam nejsou).</summary>
        public static VysledekImportu ZeSlozky(Data d, string slozka) {
            // A folder without a LocalWorkspace subfolder is rejected before anything is read or
            // merged.
            if (!Directory.Exists(Path.Combine(slozka, "LocalWorkspace"))) throw new DirectoryNotFoundException("Ve složce " + slozka + " nejsou data aplikace Remote Desktop (chybí LocalWorkspace).");
            var z = new Zdroj();
            bool celaObrazovka = true;
            string gs = Path.Combine(slozka, "GeneralSettings.model");
            // Only the exact text "true" turns full screen on here, unlike the case-insensitive
            // Bool used for JSON. A missing file or element keeps the default true.
            if (File.Exists(gs)) { var x0 = NactiXml(gs); string f = Prvek(x0, "ConnectFullscreen"); if (f != null) celaObrazovka = f == "true"; }

            foreach (var f in Soubory(Path.Combine(slozka, "groups"))) {
                var x = NactiXml(f);
                var sk = new Skupina();
                // In this layout the Id is the file name without .model, not a value inside the
                // XML.
                sk.Id = Path.GetFileNameWithoutExtension(f); sk.Nazev = Prvek(x, "Name") ?? string.Empty;
                // Only the literal "false" collapses the group, so a missing element leaves it
                // expanded.
                sk.Rozbalena = Prvek(x, "IsExpanded") != "false";
                z.Skupiny.Add(sk);
            }
            foreach (var f in Soubory(Path.Combine(slozka, "credentials"))) {
                var x = NactiXml(f);
                var uc = new Ucet();
                uc.Id = Path.GetFileNameWithoutExtension(f); uc.Nazev = Prvek(x, "FriendlyName") ?? string.Empty;
                uc.Uzivatel = Prvek(x, "Username") ?? string.Empty; uc.PuvodniTrezorId = Prvek(x, "PasswordVaultResourceID") ?? string.Empty;
                string h = Prvek(x, "ImportHadSavedPassword");
                uc.PuvodneSHeslem = h != null ? h == "true" : !string.IsNullOrEmpty(uc.PuvodniTrezorId);
                z.Ucty.Add(uc);
            }
            foreach (var f in Soubory(Path.Combine(slozka, "LocalWorkspace", "connections"))) {
                var x = NactiXml(f);
                var p = new Pripojeni();
                p.Id = Path.GetFileNameWithoutExtension(f); p.Nazev = Prvek(x, "FriendlyName") ?? string.Empty;
                p.Adresa = Prvek(x, "HostName") ?? string.Empty; p.SkupinaId = Prvek(x, "GroupId") ?? string.Empty;
                p.UcetId = Prvek(x, "CredentialsId") ?? string.Empty;
                p.AdminRelace = Prvek(x, "AdminSession") == "true";
                p.CelaObrazovka = celaObrazovka;
                string zv = Prvek(x, "AudioMode"); if (zv != null) p.Zvuk = Zvuk(zv);
                string sch = Prvek(x, "RedirectClipboard"); if (sch != null) p.Schranka = sch == "true";
                if (!string.IsNullOrEmpty(Prvek(x, "GatewayId"))) p.Poznamka = "Původně přes bránu RD (Gateway) - brána se zatím nepřebírá.";
                z.Pripojeni.Add(p);
            }
            return Sluc(d, z, null);
        }

        private static List<string> Soubory(string slozka) {
            var r = new List<string>();
            // A missing folder yields an empty list, so a layout without groups or credentials
            // simply imports none. Sorting makes the import order, and so the warning order,
            // independent of how the file system lists files.
            if (Directory.Exists(slozka)) r.AddRange(Directory.GetFiles(slozka, "*.model"));
            r.Sort(StringComparer.Ordinal);
            return r;
        }

        private static XmlDocument NactiXml(string f) {
            // Clearing XmlResolver keeps Load from fetching external resources referenced by the
            // file.
            var x = new XmlDocument(); x.XmlResolver = null; x.Load(f); return x;
        }

        private static string Prvek(XmlDocument x, string jmeno) {
            // local-name() matches the element whatever its namespace, and the first match
            // anywhere in the document is taken. An absent element gives null, which callers use
            // to keep their defaults.
            XmlNode n = x.SelectSingleNode("//*[local-name()='" + jmeno + "']");
            return n == null ? null : n.InnerText.Trim();
        }

        /// <summary>
        /// Maps an audio setting to the 0 to 2 range of Pripojeni.Zvuk. Numbers are clamped, so "5"
        /// gives 2 and "-1" gives 0. "NoSound" gives 2, text starting with "Remote" gives 1, and
        /// anything else, including empty, gives 0.
        /// </summary>
        public static int Zvuk(string v) {
            v = (v ?? string.Empty).Trim();
            int n;
            if (int.TryParse(v, out n)) return Math.Max(0, Math.Min(2, n));
            if (v.Equals("NoSound", StringComparison.OrdinalIgnoreCase)) return 2;
            if (v.StartsWith("Remote", StringComparison.OrdinalIgnoreCase)) return 1;
            return 0;
        }

        /// <summary>
        /// Holds one import's parsed items before merging; the new ones are added to Data as these
        /// same objects.
        /// </summary>
        private class Zdroj { public List<Skupina> Skupiny = new List<Skupina>(); public List<Ucet> Ucty = new List<Ucet>(); public List<Pripojeni> Pripojeni = new List<Pripojeni>(); }

        private static VysledekImportu Sluc(Data d, Zdroj z, string varovani) {
            var v = new VysledekImportu();
            if (varovani != null) v.Varovani.Add(varovani);
            foreach (var s in z.Skupiny) {
                // An item without an Id gets a new GUID, so it can only be added, never matched.
                if (string.IsNullOrEmpty(s.Id)) s.Id = Guid.NewGuid().ToString();
                Skupina e = d.NajdiSkupinu(s.Id);
                // An existing group only takes the new name; its expanded state is kept.
                if (e == null) { d.Skupiny.Add(s); v.SkupinNovych++; } else { e.Nazev = s.Nazev; v.SkupinAktual++; }
            }
            foreach (var u in z.Ucty) {
                if (string.IsNullOrEmpty(u.Id)) u.Id = Guid.NewGuid().ToString();
                if (u.PuvodneSHeslem) v.UctuSHeslem++;
                Ucet e = d.NajdiUcet(u.Id);
                // Existing accounts are updated in place and keep their Id, so connections
                // referring to them stay valid.
                if (e == null) { d.Ucty.Add(u); v.UctuNovych++; }
                else { e.Nazev = u.Nazev; e.Uzivatel = u.Uzivatel; e.PuvodniTrezorId = u.PuvodniTrezorId; e.PuvodneSHeslem = u.PuvodneSHeslem; v.UctuAktual++; }
            }
            foreach (var p in z.Pripojeni) {
                if (string.IsNullOrEmpty(p.Id)) p.Id = Guid.NewGuid().ToString();
                // Connections once merged into another PC are skipped entirely, neither added nor
                // updated.
                if (d.Sloucene.Contains(p.Id)) { v.PripojeniSloucenych++; continue; }
                // Group and account checks run against Data after those have been merged, so a
                // reference to something this import just added passes. A dangling reference is
                // cleared with a warning instead of failing the import.
                if (!string.IsNullOrEmpty(p.SkupinaId) && d.NajdiSkupinu(p.SkupinaId) == null) {
                    v.Varovani.Add("Připojení „" + p.ZobrazovanyNazev + "“ odkazuje na neexistující skupinu - zařazeno mezi Bez skupiny."); p.SkupinaId = string.Empty;
                }
                if (!string.IsNullOrEmpty(p.UcetId) && d.NajdiUcet(p.UcetId) == null) {
                    v.Varovani.Add("Připojení „" + p.ZobrazovanyNazev + "“ odkazuje na neexistující účet - účet vynechán."); p.UcetId = string.Empty;
                }
                Pripojeni e = d.NajdiPripojeni(p.Id);
                if (e == null) { d.Pripojeni.Add(p); v.PripojeniNovych++; }
                else { e.Nazev = p.Nazev; e.Adresa = p.Adresa; e.SkupinaId = p.SkupinaId; e.UcetId = p.UcetId;
                       e.Zvuk = p.Zvuk; e.Schranka = p.Schranka; e.AdminRelace = p.AdminRelace;
                       if (!string.IsNullOrEmpty(p.Poznamka) && string.IsNullOrEmpty(e.Poznamka)) e.Poznamka = p.Poznamka;
                       v.PripojeniAktual++; }
            }
            return v;
        }

        /// <summary>
        /// Returns null when the key is missing or its value is not a JSON object.
        /// </summary>
        private static Dictionary<string, object> Obj(Dictionary<string, object> o, string k) { object v; return o.TryGetValue(k, out v) ? v as Dictionary<string, object> : null; }
        private static List<Dictionary<string, object>> Pole(Dictionary<string, object> o, string k) {
            var r = new List<Dictionary<string, object>>(); object v;
            // A string is enumerable too, so it is excluded. A missing key or a non-array value
            // gives an empty list, and elements that are not objects are dropped.
            if (o.TryGetValue(k, out v) && v is System.Collections.IEnumerable && !(v is string))
                foreach (object x in (System.Collections.IEnumerable)v) { var d = x as Dictionary<string, object>; if (d != null) r.Add(d); }
            return r;
        }
        /// <summary>
        /// Missing keys and null values become empty strings; other values are converted to text
        /// and trimmed.
        /// </summary>
        private static string Txt(Dictionary<string, object> o, string k) { object v; return o.TryGetValue(k, out v) && v != null ? Convert.ToString(v).Trim() : string.Empty; }
        /// <summary>
        /// Accepts a real boolean or the text "true" in any case; anything else, including 1, reads
        /// as false.
        /// </summary>
        private static bool Bool(object v) { return v is bool ? (bool)v : string.Equals(Convert.ToString(v), "true", StringComparison.OrdinalIgnoreCase); }
    }
}
