using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace RdpSpravce
{
    // RDP Správce - data: skupiny připojení, uložené účty, samotná připojení.

    /// <summary>Skupina v seznamu připojení.</summary>
    public class Skupina {
        public string Id = Guid.NewGuid().ToString();
        public string Nazev = string.Empty;
        public bool Rozbalena = true;
    }

    /// <summary>Uložený účet - jméno a heslo pro jedno nebo více připojení.</summary>
    public class Ucet {
        public string Id = Guid.NewGuid().ToString();
        public string Nazev = string.Empty;      // zobrazovací název (může být prázdný)
        public string Uzivatel = string.Empty;   // jméno uživatele, třeba ALFA\Administrator
        // Při importu z aplikace Remote Desktop: odkaz na heslo v Trezoru Windows.
        public string PuvodniTrezorId = string.Empty;
        public bool PuvodneSHeslem;              // při importu: mělo uložené heslo v původní aplikaci

        public override string ToString() {
            return string.IsNullOrEmpty(Nazev) || Nazev == Uzivatel ? Uzivatel : Nazev + "  (" + Uzivatel + ")";
        }
    }

    /// <summary>Jedno připojení (vzdálená plocha na jednu adresu, případně s portem).</summary>
    public class Pripojeni {
        public string Id = Guid.NewGuid().ToString();
        public string Nazev = string.Empty;       // co se ukáže v seznamu - třeba "ALFA server (AD)"
        public string Adresa = string.Empty;      // IP nebo název počítače, případně s :portem
        public string SkupinaId = string.Empty;   // "" = bez skupiny
        public string UcetId = string.Empty;      // "" = účet se zadá u každého spuštění
        public List<string> DalsiUcty = new List<string>();   // více účtů na jednom PC
        public int Zvuk = 0;                      // 0 tady, 1 vzdálený počítač, 2 zakázáno
        public bool Schranka = true;
        public bool CelaObrazovka = true;
        public bool AdminRelace = false;          // relace správce (/admin)
        public string Poznamka = string.Empty;

        public List<Ucet> UctyPC(Data d) {
            var r = new List<Ucet>();
            var idcka = new List<string> { UcetId };
            idcka.AddRange(DalsiUcty);
            foreach (string id in idcka) {
                Ucet u = d.NajdiUcet(id);
                if (u != null && !r.Contains(u)) r.Add(u);
            }
            return r;
        }

        public string ZobrazovanyNazev {
            get { return string.IsNullOrEmpty(Nazev) ? Adresa : Nazev; }
        }
    }

    [XmlRoot("RdpSpravce")]
    public class Data {
        public bool Dlazdice;
        [XmlAttribute] public string Verze = Program.Verze;
        public List<Skupina> Skupiny = new List<Skupina>();
        public List<Ucet> Ucty = new List<Ucet>();
        public List<Pripojeni> Pripojeni = new List<Pripojeni>();
        public List<string> Sloucene = new List<string>();   // Id připojení sloučených do jiného PC (import je přeskočí)

        public Skupina NajdiSkupinu(string id) { return Skupiny.Find(s => s.Id == id); }
        public Ucet NajdiUcet(string id) { return Ucty.Find(u => u.Id == id); }
        public Pripojeni NajdiPripojeni(string id) { return Pripojeni.Find(p => p.Id == id); }

        public Skupina SkupinaPodleNazvu(string nazev, bool zalozit) {
            nazev = (nazev ?? string.Empty).Trim();
            if (nazev.Length == 0) return null;
            var s = Skupiny.Find(x => string.Equals(x.Nazev, nazev, StringComparison.CurrentCultureIgnoreCase));
            if (s == null && zalozit) { s = new Skupina { Nazev = nazev }; Skupiny.Add(s); }
            return s;
        }

        public int PocetPouziti(Ucet u) {
            int n = 0;
            foreach (var p in Pripojeni)
                if (p.UcetId == u.Id || p.DalsiUcty.Contains(u.Id)) n++;
            return n;
        }
    }
}
