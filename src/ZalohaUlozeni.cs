/*
 * Keeps the connection data in an XML file and also writes it into single-file backups that can
 * carry account passwords. Uloziste serializes Data with XmlSerializer. Before it overwrites the
 * file, it copies the previous version into a timestamped copies folder and prunes that folder.
 * Zaloha wraps the same serialized XML in a backup root element and can add a Hesla element. That
 * element holds account passwords encrypted with AES-CBC under a key derived from the backup
 * password, plus an HMAC over the IV and ciphertext. Loading a backup reads the passwords only as
 * Base64 strings, and RozsifrujHesla decrypts them separately once the MAC has been checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace RdpSpravce
{
    /// <summary>
    /// Ukládání připojení na disk do vlastního souboru ve složce aplikačních dat
    /// uživatele. Při každém přepsání se nejdřív zkopíruje předchozí soubor do
    /// složky kopie a ponechá se jen PocetKopii nejnovějších.
    /// </summary>
    public static class Uloziste
    {
        /// <summary>Kolik nejnovějších kopií si nechat.</summary>
        public const int PocetKopii = 30;

        /// <summary>Složka s daty: ukázková v režimu demo, jinak z proměnné prostředí,
        /// jinak ve složce aplikačních dat uživatele.</summary>
        public static string Slozka {
            // The folder is recomputed on every access, so Soubor and SlozkaKopii follow any
            // change to demo mode or the environment variable.
            get {
                if (Program.Demo) return Ukazka.Slozka;
                string zPromenne = Environment.GetEnvironmentVariable("RDPSPRAVCE_DATA");
                if (!String.IsNullOrEmpty(zPromenne)) return zPromenne;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PRIROTO", "RDP-Spravce");
            }
        }

        /// <summary>Soubor s připojeními.</summary>
        public static string Soubor { get { return Path.Combine(Slozka, "pripojeni.xml"); } }

        /// <summary>Složka, kam se kopie dávají.</summary>
        public static string SlozkaKopii { get { return Path.Combine(Slozka, "kopie"); } }

        /// <summary>Načte připojení ze souboru. Není-li soubor, je vrácen prázdný obsah.</summary>
        public static Data Nacti() {
            if (!File.Exists(Soubor)) return new Data();
            return NactiZeSouboru(Soubor);
        }

        /// <summary>Načte připojení ze zadaného souboru.</summary>
        public static Data NactiZeSouboru(string cesta) {
            XmlSerializer serializer = new XmlSerializer(typeof(Data));
            using (FileStream proud = File.OpenRead(cesta)) {
                return (Data)serializer.Deserialize(proud);
            }
        }

        /// <summary>Převede připojení na text XML.</summary>
        public static string NaText(Data d) {
            // Writes the program version into the passed object as a side effect, so the caller's
            // Data changes too.
            d.Verze = Program.Verze;
            XmlSerializer serializer = new XmlSerializer(typeof(Data));
            XmlWriterSettings nast = new XmlWriterSettings();
            nast.Indent = true;
            // UTF8Encoding(false) writes no byte-order mark, so the returned string starts
            // directly with the XML declaration.
            nast.Encoding = new UTF8Encoding(false);
            using (MemoryStream ms = new MemoryStream()) {
                using (XmlWriter zapis = XmlWriter.Create(ms, nast)) {
                    serializer.Serialize(zapis, d);
                }
                // The writer is disposed before ToArray, so all of its buffered output has been
                // flushed into the stream.
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>Z textu souboru.</summary>
        public static Data ZTextu(string xml) {
            XmlSerializer serializer = new XmlSerializer(typeof(Data));
            using (StringReader reader = new StringReader(xml)) {
                return (Data)serializer.Deserialize(reader);
            }
        }

        /// <summary>Zapíše připojení do souboru. Není-li nato důvod, soubor se
        /// nepřepisuje a kopie se nedělají.</summary>
        public static void Uloz(Data d) {
            Directory.CreateDirectory(Slozka);
            string text = NaText(d);

            // The new content goes to a sibling .tmp file first, and the real file is replaced
            // only after the write has succeeded.
            string docasny = Soubor + ".tmp";
            File.WriteAllText(docasny, text, new UTF8Encoding(false));

            if (File.Exists(Soubor)) {
                // Obsah se nezměnil – porovnává se text.
                if (File.ReadAllText(Soubor, Encoding.UTF8) == text) {
                    File.Delete(docasny);
                    return;
                }

                // Než se přepíše, zkopíruje se to, co v něm je.
                OdlozKopii();
                File.Delete(Soubor);
            }
            File.Move(docasny, Soubor);
        }

        /// <summary>Zkopíruje současný soubor do složky kopií, ponechá jen
        /// PocetKopii nejnovějších a vrátí cestu ke kopii (null, není-li soubor).</summary>
        public static string OdlozKopii() {
            if (!File.Exists(Soubor)) return null;

            Directory.CreateDirectory(SlozkaKopii);

            // Names have one-second resolution: two copies in the same second share a name, and
            // the second overwrites the first.
            string nazev = "pripojeni-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".xml";
            string cil = Path.Combine(SlozkaKopii, nazev);
            File.Copy(Soubor, cil, true);

            // Nejstarší jdou pryč.
            string[] kopie = Directory.GetFiles(SlozkaKopii, "pripojeni-*.xml");
            // The yyyyMMdd-HHmmss stamp sorts chronologically as plain text, so the oldest copies
            // come first. With 32 files and PocetKopii 30, the loop deletes indexes 0 and 1.
            Array.Sort(kopie, StringComparer.Ordinal);
            for (int i = 0; i < kopie.Length - PocetKopii; i++) {
                // A copy that fails to delete is left in place and does not stop pruning.
                try { File.Delete(kopie[i]); } catch { }
            }

            return cil;
        }
    }

    /// <summary>
    /// Záloha připojení do jednoho souboru, například pro přechod na jiný počítač.
    /// Uložená hesla se do ní dávají zašifrovaná heslem zálohy.
    /// </summary>
    public static class Zaloha
    {
        /// <summary>
        /// File extension for backup files.
        /// </summary>
        public const string Pripona = ".rdpzaloha";

        // Počet iterací odvození klíče z hesla zálohy.
        private const int Iteraci = 200000;

        /// <summary>Vytvoří zálohu; je-li zadáno heslo zálohy, přidá zašifrovaná hesla
        /// účtů. Vrátí počet uložených hesel.</summary>
        public static int Uloz(Data d, string cesta, string hesloZalohy) {
            XmlDocument dok = new XmlDocument();
            XmlElement koren = dok.CreateElement("RdpSpravceZaloha");
            dok.AppendChild(koren);
            koren.SetAttribute("verze", "1");
            koren.SetAttribute("program", Program.Nazev + " v" + Program.Verze);
            // The "s" format gives local time without an offset, and Nacti parses it back with
            // TryParse.
            koren.SetAttribute("vytvoreno", DateTime.Now.ToString("s"));
            koren.SetAttribute("pocitac", Environment.MachineName);
            koren.AppendChild(dok.CreateComment(" PRIROTO s.r.o. - www.priroto.example · Vytvořeno: " + Program.Nazev + " v" + Program.Verze + ", " + DateTime.Now.ToString("d. M. yyyy H:mm") + " "));

            XmlDocument obsah = new XmlDocument();
            obsah.LoadXml(Uloziste.NaText(d));
            // The serialized Data root element is imported as a child, and Nacti later finds it by
            // the name RdpSpravce.
            koren.AppendChild(dok.ImportNode(obsah.DocumentElement, true));

            int pocetHesel = 0;
            // With a null backup password no Hesla element is written and 0 is returned. With no
            // stored passwords the element is still written with pocet 0 and an encrypted empty
            // text.
            if (hesloZalohy != null) {
                StringBuilder hesla = new StringBuilder();
                foreach (Ucet u in d.Ucty) {
                    string heslo = Hesla.HesloUctu(u);
                    if (heslo == null) continue;
                    // Each line is "id TAB Base64(UTF-8 password) LF". The Base64 keeps tabs or
                    // newlines inside a password from breaking the line format.
                    hesla.Append(u.Id).Append('\t').Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(heslo))).Append('\n');
                    pocetHesel++;
                }

                // A fresh salt and IV are drawn for every backup, so the same password gives
                // different keys and ciphertext each time.
                byte[] sul = Nahodne(16), iv = Nahodne(16), klic, macKlic;
                Klice(hesloZalohy, sul, out klic, out macKlic);

                byte[] prostyText = Encoding.UTF8.GetBytes(hesla.ToString());
                byte[] sifra;
                using (Aes aes = Aes.Create()) {
                    aes.Key = klic;
                    aes.IV = iv;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    using (ICryptoTransform transformace = aes.CreateEncryptor()) {
                        sifra = transformace.TransformFinalBlock(prostyText, 0, prostyText.Length);
                    }
                }
                // Clears the plaintext password bytes once they have been encrypted. The
                // StringBuilder and its strings still hold them.
                Array.Clear(prostyText, 0, prostyText.Length);

                XmlElement el = dok.CreateElement("Hesla");
                el.SetAttribute("kdf", "PBKDF2-SHA1-" + Iteraci);
                el.SetAttribute("sifra", "AES-256-CBC+HMAC-SHA256");
                el.SetAttribute("pocet", pocetHesel.ToString());
                el.SetAttribute("sul", Convert.ToBase64String(sul));
                el.SetAttribute("iv", Convert.ToBase64String(iv));
                // The MAC covers the IV and the ciphertext. RozsifrujHesla checks it before
                // decrypting.
                el.SetAttribute("mac", Convert.ToBase64String(Mac(macKlic, iv, sifra)));
                el.InnerText = Convert.ToBase64String(sifra);
                koren.AppendChild(el);
            }

            XmlWriterSettings nast = new XmlWriterSettings();
            nast.Indent = true;
            nast.Encoding = new UTF8Encoding(false);
            string docasny = cesta + ".tmp";
            using (XmlWriter zapis = XmlWriter.Create(docasny, nast)) {
                dok.Save(zapis);
            }
            // The target is deleted before the move because File.Move fails if the destination
            // exists.
            if (File.Exists(cesta)) File.Delete(cesta);
            File.Move(docasny, cesta);
            return pocetHesel;
        }

        /// <summary>Načte zálohu: data, údaje o vzniku a případná zašifrovaná hesla.</summary>
        public static Obsah Nacti(string cesta) {
            XmlDocument dok = new XmlDocument();
            // A null resolver stops the document from fetching external DTDs or entities while it
            // loads.
            dok.XmlResolver = null;
            dok.Load(cesta);
            XmlElement koren = dok.DocumentElement;
            if (koren == null || koren.Name != "RdpSpravceZaloha")
                throw new InvalidDataException("Soubor není záloha RDP Správce.");

            Obsah o = new Obsah();
            XmlNode data = koren.SelectSingleNode("RdpSpravce");
            if (data == null) throw new InvalidDataException("V záloze chybí data.");
            // The data element is re-serialized to text and deserialized with the same
            // XmlSerializer path used for the main file.
            o.Data = Uloziste.ZTextu(data.OuterXml);
            // If the attribute is missing or unparsable, Vytvoreno stays at DateTime.MinValue.
            DateTime.TryParse(koren.GetAttribute("vytvoreno"), out o.Vytvoreno);
            o.Pocitac = koren.GetAttribute("pocitac");
            o.VerzeProgramu = koren.GetAttribute("program");

            XmlElement el = koren.SelectSingleNode("Hesla") as XmlElement;
            if (el != null) {
                o.MaHesla = true;
                o.Sul = el.GetAttribute("sul");
                o.Iv = el.GetAttribute("iv");
                o.Mac = el.GetAttribute("mac");
                // Only the Base64 strings are kept here. Decryption happens later in
                // RozsifrujHesla, so a backup can be loaded without its password.
                o.Sifra = el.InnerText.Trim();
            }
            return o;
        }

        /// <summary>Pro každý účet v záloze, který má uložené heslo, vrátí
        /// jeho heslo v textové podobě. Před dešifrováním se ověří MAC.</summary>
        public static Dictionary<string, string> RozsifrujHesla(Obsah o, string hesloZalohy) {
            // Expects an Obsah with MaHesla true. Otherwise these fields are null and
            // FromBase64String throws.
            byte[] sul = Convert.FromBase64String(o.Sul);
            byte[] iv = Convert.FromBase64String(o.Iv);
            byte[] sifra = Convert.FromBase64String(o.Sifra);

            byte[] klic, macKlic;
            Klice(hesloZalohy, sul, out klic, out macKlic);
            // A wrong backup password and an altered file both fail here the same way, before any
            // decryption is attempted.
            if (!Stejne(Mac(macKlic, iv, sifra), Convert.FromBase64String(o.Mac))) throw new CryptographicException("Heslo zálohy nesouhlasí (nebo je soubor poškozený).");

            byte[] prostyText;
            using (Aes aes = Aes.Create()) {
                aes.Key = klic;
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform transformace = aes.CreateDecryptor()) {
                    prostyText = transformace.TransformFinalBlock(sifra, 0, sifra.Length);
                }
            }

            Dictionary<string, string> vysledek = new Dictionary<string, string>();
            foreach (string radek in Encoding.UTF8.GetString(prostyText).Split('\n')) {
                int t = radek.IndexOf('\t');
                // Skips the empty string left after the final LF, and any line without a tab or
                // with an empty id. If an id repeats, the later line wins.
                if (t <= 0) continue;
                vysledek[radek.Substring(0, t)] = Encoding.UTF8.GetString(Convert.FromBase64String(radek.Substring(t + 1)));
            }
            Array.Clear(prostyText, 0, prostyText.Length);
            return vysledek;
        }

        private static void Klice(string heslo, byte[] sul, out byte[] sifrovaci, out byte[] mac) {
            using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(heslo), sul, Iteraci)) {
                // Both keys come from one PBKDF2 stream: the first 32 bytes are the AES-256 key
                // and the next 32 the HMAC key. Swapping the calls would make existing backups
                // fail the MAC check.
                sifrovaci = kdf.GetBytes(32);
                mac = kdf.GetBytes(32);
            }
        }

        private static byte[] Mac(byte[] klic, byte[] iv, byte[] sifra) {
            using (HMACSHA256 hmac = new HMACSHA256(klic)) {
                // Concatenates IV then ciphertext into one buffer, and HMAC-SHA256 over it yields
                // 32 bytes.
                byte[] pole = new byte[iv.Length + sifra.Length];
                Buffer.BlockCopy(iv, 0, pole, 0, iv.Length);
                Buffer.BlockCopy(sifra, 0, pole, iv.Length, sifra.Length);
                return hmac.ComputeHash(pole);
            }
        }

        private static bool Stejne(byte[] a, byte[] b) {
            // Returns false when the lengths differ.
            if (a.Length != b.Length) return false;
            int rozdil = 0;
            // Every byte pair is compared and differences are ORed together, with no early exit,
            // so the loop runs for the full length whether the values match or not.
            for (int i = 0; i < a.Length; i++) rozdil |= a[i] ^ b[i];
            return rozdil == 0;
        }

        private static byte[] Nahodne(int n) {
            byte[] bajty = new byte[n];
            // Uses the cryptographic random generator for salt and IV bytes.
            using (RandomNumberGenerator zdroj = RandomNumberGenerator.Create()) {
                zdroj.GetBytes(bajty);
            }
            return bajty;
        }

        /// <summary>Obsah načtené zálohy.</summary>
        public class Obsah
        {
            public Data Data;
            public bool MaHesla;
            public DateTime Vytvoreno;
            /// <summary>
            /// Sul, Iv, Sifra and Mac hold the raw Base64 attribute and text values from the Hesla
            /// element. They are internal so only RozsifrujHesla consumes them.
            /// </summary>
            internal string Sul;
            internal string Iv;
            internal string Sifra;
            internal string Mac;
            /// <summary>
            /// Defaults to empty, so a backup without the pocitac or program attribute still gives
            /// non-null strings.
            /// </summary>
            public string Pocitac = string.Empty;
            public string VerzeProgramu = string.Empty;
        }
    }
}
