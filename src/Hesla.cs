/*
 * Stores, reads and deletes passwords in Windows Credential Manager through the advapi32 Cred*
 * functions. Account passwords are generic credentials whose target is Predpona plus the account
 * Id. Remote Desktop client credentials live under "TERMSRV/<server>". When Program.Demo is set,
 * most public methods go to Ukazka instead and never touch Credential Manager. Every native read
 * is copied into managed values and released with CredFree in a finally block. Writes put the
 * password into a temporary unmanaged buffer, which is zeroed and freed whether or not the write
 * succeeds.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace RdpSpravce
{
    /// Hesla účtu ve Správci pověření Windows pod cílem
    /// "RDP-Spravce:ucet:<id>" - nikdy v souboru. TERMSRV/<server> je systémové
    /// pověření RDP klienta (zapisované při připojení).
    public static class Hesla
    {
        /// <summary>
        /// Prefix of every account target; CilUctu appends the account Id, so each account owns
        /// exactly one generic credential.
        /// </summary>
        public const string Predpona = "RDP-Spravce:ucet:";
        const int CRED_TYPE_GENERIC = 1;
        const int CRED_TYPE_DOMAIN_PASSWORD = 2;
        const int CRED_PERSIST_LOCAL_MACHINE = 2;

        /// Cíl pověření účtu ve Správci pověření.
        static public string CilUctu(Ucet u) { return Predpona + u.Id; }

        /// Má účet uložené heslo? (Ukázkový režim drží hesla v paměti.)
        static public bool MaHeslo(Ucet u)
        {
            if (Program.Demo) return Ukazka.MaHeslo(u);
            return Precti(CilUctu(u)) != null;
        }

        static public string HesloUctu(Ucet u)
        {
            // In demo mode no real password exists, so a fixed placeholder string stands in
            // whenever Ukazka marks the account as having one.
            if (Program.Demo) return Ukazka.MaHeslo(u) ? "ukazka" : null;
            Zaznam z = Precti(CilUctu(u));
            return z == null ? null : z.Heslo;
        }

        static public void UlozHesloUctu(Ucet u, string heslo)
        {
            if (Program.Demo) { Ukazka.NastavHeslo(u, true); return; }
            // Persists the entry on the local machine under the account's user name, with a
            // comment that carries the account name.
            Zapis(CilUctu(u), u.Uzivatel, heslo, CRED_TYPE_GENERIC, CRED_PERSIST_LOCAL_MACHINE, "RDP Správce - " + u.Nazev);
        }

        static public void SmazHesloUctu(Ucet u)
        {
            if (Program.Demo) { Ukazka.NastavHeslo(u, false); return; }
            Smaz(CilUctu(u), CRED_TYPE_GENERIC);
        }

        public class Zaznam
        {
            public string Uzivatel;
            public string Heslo;
        }

        /// <summary>
        /// Returns null when CredRead fails, for example when the target does not exist. The blob
        /// holds UTF-16 text, and its size is given in bytes.
        /// </summary>
        static public Zaznam Precti(string cil)
        {
            IntPtr ptr;
            if (!CredRead(cil, CRED_TYPE_GENERIC, 0, out ptr))
                return null;
            try
            {
                CREDENTIAL c = (CREDENTIAL)Marshal.PtrToStructure(ptr, typeof(CREDENTIAL));
                return new Zaznam
                {
                    Uzivatel = c.UserName ?? "",
                    Heslo = c.CredentialBlobSize > 0 ? Marshal.PtrToStringUni(c.CredentialBlob, c.CredentialBlobSize / 2) : "",
                };
            }
            finally { CredFree(ptr); }
        }

        /// Pověření RDP klienta uložená v systému: server → uživatel.
        static public Dictionary<string, string> SystemovaTermsrv()
        {
            Dictionary<string, string> vse = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // In demo mode the case-insensitive dictionary built above is not used; Ukazka's own
            // dictionary is returned.
            if (Program.Demo) return Ukazka.SystemovaHesla();
            int pocet;
            IntPtr seznam;
            // A failed enumeration, including the case where no TERMSRV entries exist, yields an
            // empty dictionary rather than an error.
            if (!CredEnumerate("TERMSRV/*", 0, out pocet, out seznam))
                return vse;
            try
            {
                for (int i = 0; i < pocet; i++)
                {
                    // CredEnumerate returns an array of pointers to CREDENTIAL structures. Entry i
                    // sits at byte offset i * IntPtr.Size, which is 8 per entry in a 64-bit
                    // process.
                    IntPtr cp = Marshal.ReadIntPtr(seznam, i * IntPtr.Size);
                    CREDENTIAL c = (CREDENTIAL)Marshal.PtrToStructure(cp, typeof(CREDENTIAL));
                    if (string.IsNullOrEmpty(c.TargetName) || !c.TargetName.StartsWith("TERMSRV/", StringComparison.OrdinalIgnoreCase))
                        continue;
                    string server = c.TargetName.Substring("TERMSRV/".Length);
                    // A bare "TERMSRV/" target with no server name is skipped. A server listed
                    // twice, differing only in letter case, keeps the user of the last entry.
                    if (server.Length > 0)
                        vse[server] = c.UserName ?? "";
                }
            }
            finally { CredFree(seznam); }
            return vse;
        }

        /// Je v systému pro server uložené pověření TERMSRV (doménové nebo obecné)?
        static public bool ExistujeTermsrv(string server)
        {
            if (Program.Demo) return Ukazka.SystemovaHesla().ContainsKey(server);
            IntPtr p;
            // The domain-password type is checked first and the generic type only if it is
            // missing, so either kind counts as present.
            bool ok = CredRead("TERMSRV/" + server, CRED_TYPE_DOMAIN_PASSWORD, 0, out p);
            if (ok) CredFree(p);
            if (!ok) { ok = CredRead("TERMSRV/" + server, CRED_TYPE_GENERIC, 0, out p); if (ok) CredFree(p); }
            return ok;
        }

        /// Uživatel doménového pověření TERMSRV uloženého pro server, jinak null.
        static public string UzivatelTermsrv(string server)
        {
            if (Program.Demo) { string u; return Ukazka.SystemovaHesla().TryGetValue(server, out u) ? u : null; }
            IntPtr p;
            if (!CredRead("TERMSRV/" + server, CRED_TYPE_DOMAIN_PASSWORD, 0, out p))
                return null;
            try
            {
                CREDENTIAL c = (CREDENTIAL)Marshal.PtrToStructure(p, typeof(CREDENTIAL));
                // Only the domain-password type is consulted here; a generic TERMSRV entry for the
                // same server gives null.
                return c.UserName;
            }
            finally { CredFree(p); }
        }

        /// Zapíše pověření TERMSRV pro server, které RDP klient použije při připojení.
        static public void ZapisTermsrv(string server, string uzivatel, string heslo)
        {
            Zapis("TERMSRV/" + server, uzivatel, heslo, CRED_TYPE_DOMAIN_PASSWORD,
                  CRED_PERSIST_LOCAL_MACHINE, "RDP Správce - dočasně při připojení");
        }

        static public void SmazTermsrv(string server)
        {
            if (Program.Demo) { Ukazka.SystemovaHesla().Remove(server); return; }
            // Deletes the domain-password entry; only if that fails does it try the generic type,
            // so at most one entry is removed per call.
            if (!Smaz("TERMSRV/" + server, CRED_TYPE_DOMAIN_PASSWORD)) Smaz("TERMSRV/" + server, CRED_TYPE_GENERIC);
        }

        static void Zapis(string cil, string uzivatel, string heslo, int typ, int persist, string komentar)
        {
            // A null password is written as an empty blob.
            byte[] blob = Encoding.Unicode.GetBytes(heslo ?? "");
            CREDENTIAL c = new CREDENTIAL
            {
                Type = typ,
                TargetName = cil,
                UserName = uzivatel ?? "",
                Comment = komentar,
                Persist = persist,
                CredentialBlobSize = blob.Length,
                CredentialBlob = Marshal.AllocHGlobal(Math.Max(blob.Length, 1)),
            };
            try
            {
                Marshal.Copy(blob, 0, c.CredentialBlob, blob.Length);
                // On failure, the Win32 error is read immediately after the call. The two codes
                // the message singles out get an explanatory suffix; any other code just ends with
                // a period.
                if (!CredWrite(ref c, 0))
                {
                    int err = Marshal.GetLastWin32Error();
                    throw new InvalidOperationException("Správce pověření odmítl zápis (" + cil + "), chyba Windows " + err +
                        (err == 1312 ? " - tento profil nemá trvalé úložiště pověření (dočasný nebo síťový profil)." :
                         err == 1783 ? " - překročen limit počtu pověření (MaxPerAppCredentialNumber)." : "."));
                }
            }
            finally
            {
                // The unmanaged copy is overwritten with zeros before it is freed, and the managed
                // array is cleared afterwards, so no password bytes are left in either buffer.
                for (int i = 0; i < blob.Length; i++)
                    Marshal.WriteByte(c.CredentialBlob, i, 0);
                Marshal.FreeHGlobal(c.CredentialBlob);
                Array.Clear(blob, 0, blob.Length);
            }
        }

        static bool Smaz(string cil, int typ)
        {
            return CredDelete(cil, typ, 0);
        }

        /// <summary>
        /// The field order and types follow the native CREDENTIALW layout. Strings marshal as
        /// UTF-16 pointers, and the blob stays a raw pointer, so its length must be set explicitly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct CREDENTIAL
        {
            public int Flags;
            public int Type;
            public string TargetName;
            public string Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public int CredentialBlobSize;
            public IntPtr CredentialBlob;
            public int Persist;
            public int AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CredWrite(ref CREDENTIAL c, int flags);

        [DllImport("advapi32.dll", EntryPoint = "CredReadW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CredRead(string target, int type, int flags, out IntPtr c);

        [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CredDelete(string target, int type, int flags);

        [DllImport("advapi32.dll", EntryPoint = "CredEnumerateW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CredEnumerate(string filter, int flags, out int count, out IntPtr credentials);

        /// <summary>
        /// This frees buffers returned by CredRead and CredEnumerate; every successful read in this
        /// class releases its buffer through it.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CredFree")]
        static extern void CredFree(IntPtr p);

    }
}
