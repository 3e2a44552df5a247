/*
 * Drives modal windows for the tests without user input. Answers are queued in advance with
 * Odpovez, Zprava or Soubor. A WinForms timer, started once by Vycisti, hands each newly appeared
 * top modal form the next answer while a blocked click runs its modal loop. Hotovo then checks
 * that every answer was used and no answer failed. Control lookups walk the control tree and match
 * exact texts. TestOkna gives each test its own data and vault paths through environment
 * variables. Because this state is static and process-wide, the assembly attribute turns off
 * parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RdpSpravce.Testy
{
    /// <summary>
    /// Pomocník testů: odpovídá na modální okna v pořadí, v jakém se objevují (jako uživatel),
    /// a hledá ovládací prvky podle jejich textů.
    /// </summary>
    public static class Okna
    {
        /// <summary>
        /// Queued answers, consumed first in, first out, one per newly seen modal window.
        /// </summary>
        private static readonly Queue<Action<Form>> fronta = new Queue<Action<Form>>();
        private static readonly List<string> zpravy = new List<string>();
        private static Timer casovac;
        /// <summary>
        /// The form most recently given an answer; Tik skips it on later ticks so one window is not
        /// answered twice, and Hotovo clears it.
        /// </summary>
        private static Form posledni;
        /// <summary>
        /// First exception thrown by an answer, held until Hotovo rethrows it.
        /// </summary>
        private static Exception chyba;

        /// <summary>Texty zpráv (MessageBox), které test dosud zavřel.</summary>
        public static List<string> Zpravy { get { return zpravy; } }

        public static void Odpovez<T>(Action<T> akce) where T : Form
        {
            // The wrapper asserts the window's type, so a window of the wrong kind fails the
            // assertion and the failure becomes the stored error.
            fronta.Enqueue(f => akce(Assert.IsAssignableFrom<T>(f)));
        }

        private static void Tik(object s, EventArgs e)
        {
            // The last visible modal form in OpenForms is taken as the topmost, so a nested dialog
            // is answered before its owner.
            Form f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal && x.Visible);
            if (f == null || f == posledni) return;
            posledni = f;
            // With the queue empty, an unexpected window gets an answer that throws, so the test
            // fails through chyba instead of hanging in the modal loop.
            Action<Form> a = fronta.Count > 0 ? fronta.Dequeue() : x => { throw new InvalidOperationException("Nečekané okno: " + x.Text); };
            // BeginInvoke runs the answer on the form's own message loop after Tick returns.
            f.BeginInvoke((MethodInvoker)delegate
            {
                try { a(f); }
                catch (Exception ex)
                {
                    // Only the first error is kept. The remaining answers are dropped and every
                    // modal form is cancelled, so the blocked PerformClick returns and Hotovo can
                    // report.
                    chyba = chyba ?? ex;
                    fronta.Clear();
                    foreach (Form m in Application.OpenForms.Cast<Form>().Where(x => x.Modal).ToList()) m.DialogResult = DialogResult.Cancel;
                }
            });
        }

        /// <summary>Odpoví na MessageBox tlačítkem "odpoved" a zapamatuje si jeho text.</summary>
        public static void Zprava(DialogResult odpoved)
        {
            Odpovez<Form>(f =>
            {
                // The message text is read by reflection from the box form's private "msgbox_text"
                // field; if the field is absent, the call throws and the exception is stored as
                // the error.
                zpravy.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
                f.DialogResult = odpoved;
            });
        }

        /// <summary>Zadá cestu do dialogu souboru nebo složky a potvrdí ho.</summary>
        public static void Soubor(string cesta)
        {
            Odpovez<Form>(f =>
            {
                // The dialog form keeps its common dialog object in a private "owner" field.
                // Folder dialogs take the path directly, file dialogs get it typed into their file
                // name box, and then the matching confirm button is clicked.
                object dialog = Pole(f, "owner");
                if (dialog is FolderBrowserDialog) ((FolderBrowserDialog)dialog).SelectedPath = cesta;
                else ((ComboBox)Pole(dialog, "fileNameComboBox")).Text = cesta;
                ((Button)Pole(dialog, dialog is FolderBrowserDialog ? "okButton" : "openSaveButton")).PerformClick();
            });
        }

        private static object Pole(object o, string nazev)
        {
            // Walks up the base types because a NonPublic GetField does not return private fields
            // declared in a base class; if none has the field, MissingFieldException names it.
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(nazev, BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) return f.GetValue(o);
            }
            throw new MissingFieldException(nazev);
        }

        /// <summary>Ověří, že se spotřebovaly všechny odpovědi, a vrátí se do výchozího stavu.</summary>
        public static void Hotovo()
        {
            Exception ch = chyba;
            chyba = null;
            // The error is rethrown, wrapped, before the queue check so the original cause is
            // reported rather than a non-empty queue.
            if (ch != null) throw new Exception("Odpověď na okno selhala", ch);
            Assert.Empty(fronta);
            // Clearing posledni lets the same form instance be answered again in a later step.
            posledni = null;
        }

        public static void Vycisti()
        {
            fronta.Clear();
            zpravy.Clear();
            chyba = null;
            posledni = null;
            // The timer is created once per process and never stopped. A WinForms timer ticks only
            // while a message loop runs, such as a modal dialog's loop or DoEvents, which is
            // exactly when Tik has windows to find.
            if (casovac != null) return;
            casovac = new Timer();
            casovac.Interval = 30;
            casovac.Tick += Tik;
            casovac.Start();
        }

        public static IEnumerable<Control> Vse(Control c)
        {
            // Depth-first, each control before its children, so Prvek, Klikni and Vse(...).First
            // return the first match in that order.
            foreach (Control d in c.Controls)
            {
                yield return d;
                foreach (Control e in Vse(d)) yield return e;
            }
        }

        public static T Prvek<T>(Control c) where T : Control { return Vse(c).OfType<T>().First(); }

        /// <summary>Prvek na řádku s popiskem (DialogZaklad.Radek ho přidává hned za popisek).</summary>
        public static T Radek<T>(Form f, string popisek) where T : Control
        {
            // Only the form's direct controls are searched, and the control right after the label
            // in that collection is returned.
            Label l = f.Controls.OfType<Label>().First(x => x.Text == popisek);
            return (T)f.Controls[f.Controls.IndexOf(l) + 1];
        }

        public static void Klikni(Control c, string text)
        {
            Vse(c).OfType<Button>().First(b => b.Text == text).PerformClick();
        }

        public static ToolStripMenuItem Polozka(Form okno, params string[] cesta)
        {
            ToolStripItemCollection polozky = Prvek<MenuStrip>(okno).Items;
            ToolStripMenuItem p = null;
            // Each step matches an exact text one menu level down; an empty path returns null.
            foreach (string t in cesta)
            {
                p = polozky.OfType<ToolStripMenuItem>().First(x => x.Text == t);
                polozky = p.DropDownItems;
            }
            return p;
        }
    }

    /// <summary>Každý test má vlastní složku dat a vlastní soubor pověření.</summary>
    public abstract class TestOkna : IDisposable
    {
        /// <summary>
        /// Built anew for each test, since xUnit creates a class instance per test.
        /// </summary>
        protected readonly string Slozka = Path.Combine(Path.GetTempPath(), "rdpspravce-test-" + Guid.NewGuid().ToString("N"));

        protected TestOkna()
        {
            Directory.CreateDirectory(Slozka);
            // Data and vault paths are taken from these process-wide variables, one more reason
            // parallel runs are off.
            Environment.SetEnvironmentVariable("RDPSPRAVCE_DATA", Path.Combine(Slozka, "data"));
            Environment.SetEnvironmentVariable("RDPSPRAVCE_TREZOR", Path.Combine(Slozka, "trezor"));
            Program.Demo = false;
            Okna.Vycisti();
        }

        /// <summary>Hlavní okno na ukázkových datech (/demo), případně upravených před otevřením.</summary>
        protected HlavniOkno Ukazka(Action<Data> uprava = null)
        {
            // Demo data is prepared anew each time; the edits are saved before the window is
            // created, so the window reads them.
            Program.Demo = true;
            RdpSpravce.Ukazka.Priprav();
            if (uprava != null)
            {
                Data d = Uloziste.Nacti();
                uprava(d);
                Uloziste.Uloz(d);
            }
            return Otevri();
        }

        protected HlavniOkno Otevri()
        {
            HlavniOkno o = new HlavniOkno();
            o.Show();
            // Processes the pending messages so the window is loaded, laid out and filled before
            // the test reads it.
            Application.DoEvents();
            return o;
        }

        protected static List<Karta> Karty(HlavniOkno o) { return Okna.Prvek<MrizkaDlazdic>(o).Karty; }

        protected static Karta Karta(HlavniOkno o, string nazev) { return Karty(o).First(k => k.Nazev == nazev); }

        protected static void Vyber(HlavniOkno o, string nazev)
        {
            MrizkaDlazdic m = Okna.Prvek<MrizkaDlazdic>(o);
            // Selects by index in the tile grid, and this selection also drives the menu when the
            // tree is shown.
            m.Vyber(m.Karty.IndexOf(Karta(o, nazev)));
        }

        public void Dispose()
        {
            // ToList takes a copy because disposing a form removes it from OpenForms.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
            Program.Demo = false;
            try { Directory.Delete(Slozka, true); } catch { }
            // Hotovo runs after cleanup so leftover answers or a stored error still fail the test.
            Okna.Hotovo();
        }
    }
}
