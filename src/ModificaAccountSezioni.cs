/*
 * Builds three parts of the account-edit dialog: a modal list of the account's folders with a sync
 * switch each, the encryption and signing controls, and a row of colour swatches. Each builder
 * receives the current values plus callbacks, and choices flow back out through those callbacks.
 * The one exception is the folder list, whose switches write to the archive directly. The
 * encryption section returns a different set of controls depending on the standard passed in.
 */
namespace PrileRix;

// Sezioni del dialogo di modifica account: cartelle sincronizzate, cifratura/firma, colore dell'account.
// Separate da ModificaAccount per tenerne la struttura leggibile.
internal static class ModificaAccountSezioni
{
    // Mostra, in una finestra modale, le cartelle del conto con un interruttore ciascuna
    // che attiva o disattiva la sincronizzazione (scaricamento dei messaggi, indice cercabile).
    internal static void Mostrasceltacartellefnz(FormPrincipale host, ArchivioDb archivio, long contoid)
    {
        // The single Close button and the other callback do nothing, so no change is saved on
        // closing; each switch has already saved itself.
        Componenti.Mostrafinestraruolifnz(host, "Cartelle sincronizzate", "",
            new List<PulsanteDialogo> { new PulsanteDialogo("Chiudi", "conferma", () => { }) }, () => { },
            lista: true, creatore: () =>
            {
                FlowLayoutPanel elenco = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, BackColor = Color.Transparent };

                foreach (Cartella cartella in archivio.Elencacartellefnz(contoid))
                {
                    FlowLayoutPanel riga = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, BackColor = Color.Transparent, Margin = new Padding(0, 2, 0, 2) };
                    CheckBox interruttore = new CheckBox { Checked = cartella.Attivasync, AutoSize = true };
                    // Every toggle writes to the archive at once, keyed by the folder Id captured
                    // for that row.
                    interruttore.CheckedChanged += (_, _) => archivio.Impostasincronizzacartellafnz(cartella.Id, interruttore.Checked);
                    riga.Controls.Add(interruttore);
                    riga.Controls.Add(Componenti.Creaetichettafnz(cartella.Nomevisibile, null, false, null, null, new Padding(4, 2, 0, 0)));
                    elenco.Controls.Add(riga);
                }

                return elenco;
            });
    }

    // Sezione "Cifratura e firma": motore standard, firma/cifratura automatica, chiave privata da usare.
    internal static List<Control> Costruiscisezionecifraturafnz(FormPrincipale host, ArchivioDb archivio, string cifraturastandard, Action<string> impostastandardfnz, bool cifraturafirmaauto, Action commutafirmaautofnz, bool cifraturacifraauto, Action commutacifraautofnz, string cifraturachiaveid, Action<string> impostachiavefnz)
    {
        List<Control> controlli = new List<Control>();
        controlli.Add(Componenti.Creaetichettafnz("Cifratura e firma", null, false, Tema.Glocoloreaccento, DockStyle.Top, new Padding(0, 12, 0, 4)));

        List<string> opzioni = new List<string> { "Nessuna", "PGP", "S/MIME" };
        List<string> codicistandard = new List<string> { MotoreCifratura.Glostandardnessuno, MotoreCifratura.Glostandardpgp, MotoreCifratura.Glostandardsmime };
        // The shown index comes from the stored code's position in codicistandard, and the chosen
        // index maps back through the same list, so the two lists must stay in the same order. An
        // unknown code gives IndexOf -1, which Math.Max turns into 0, "Nessuna".
        controlli.Add(Componenti.Creasceltacoloratafnz("Standard", opzioni, new List<Color> { Tema.Glocoloretesto, Tema.Glocoloretesto, Tema.Glocoloretesto }, Math.Max(0, codicistandard.IndexOf(cifraturastandard)), v => impostastandardfnz(codicistandard[v])));

        // With no standard selected, only the heading and the standard picker are returned.
        if (cifraturastandard != MotoreCifratura.Glostandardnessuno)
        {
            controlli.Add(Componenti.Creaopzioneaspuntafnz(cifraturafirmaauto, "Firma automaticamente i messaggi in uscita", commutafirmaautofnz));
            controlli.Add(Componenti.Creaopzioneaspuntafnz(cifraturacifraauto, "Cifra automaticamente quando possibile", commutacifraautofnz));

            // Le chiavi PRIVATE del motore scelto: solo quelle hanno senso per firmare e decifrare.
            List<ChiaveCritto> propriechiavi = archivio.Elencachiavifnz().Where(k => k.Privata == 1 && k.Tipo == cifraturastandard).ToList();
            // scelte and codichiave run in parallel: position 0 is "(nessuna)" with code "", and
            // key i sits at position i+1 with its Id as text.
            List<string> scelte = new List<string> { "(nessuna)" };
            // A key with an empty name is listed by its address instead.
            scelte.AddRange(propriechiavi.Select(k => k.Nome.Length > 0 ? k.Nome : k.Indirizzo));
            List<string> codichiave = new List<string> { "" };
            codichiave.AddRange(propriechiavi.Select(k => k.Id.ToString()));
            // A stored key id that is no longer among the private keys of this standard gives -1,
            // so the picker falls back to "(nessuna)".
            controlli.Add(Componenti.Creasceltacoloratafnz("Chiave privata da usare", scelte, scelte.Select(_ => Tema.Glocoloretesto).ToList(), Math.Max(0, codichiave.IndexOf(cifraturachiaveid)), v => impostachiavefnz(codichiave[v])));

            controlli.Add(Componenti.Creapulsantetestofnz("Gestisci chiavi...", Tema.Glocoloreaccento, () =>
            {
                // After navigating to the keys screen, the host must reapply the current screen
                // for it to appear.
                Navigazione.Vaifnz(new Schermata.Chiavi());
                host.Applicaschermatacorrentefnz();
            }));
        }

        return controlli;
    }

    // Palette di colori scelta tra quelli predefiniti del catalogo.
    internal static Control Costruiscirigacolorefnz(int colore, Action<int> impostacolorefnz)
    {
        FlowLayoutPanel riga = new FlowLayoutPanel { Dock = DockStyle.Top, FlowDirection = FlowDirection.LeftToRight, AutoSize = true, BackColor = Color.Transparent, Margin = new Padding(0, 4, 0, 0) };
        foreach (int valore in Tema.Glopalettecoloriaccount)
        {
            Panel riquadro = new Panel { Width = 32, Height = 32, Margin = new Padding(0, 0, 8, 0), Cursor = Cursors.Hand, BackColor = Color.Transparent };
            riquadro.Paint += (_, e) =>
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using SolidBrush pennello = new SolidBrush(Tema.Coloreaccountfnz(valore));
                // The width and height are reduced by one pixel so the circle's edge stays inside
                // the panel.
                e.Graphics.FillEllipse(pennello, 0, 0, riquadro.Width - 1, riquadro.Height - 1);
                // The ring compares against the colore captured when the row was built, so after a
                // click it stays on the old swatch until the row is built again.
                if (valore == colore)
                {
                    using Pen anello = new Pen(Tema.Glocoloretesto, 2);
                    e.Graphics.DrawEllipse(anello, 1, 1, riquadro.Width - 3, riquadro.Height - 3);
                }
            };
            // A click only reports the palette value; saving it is up to the callback.
            riquadro.Click += (_, _) => impostacolorefnz(valore);
            riga.Controls.Add(riquadro);
        }
        return riga;
    }
}
