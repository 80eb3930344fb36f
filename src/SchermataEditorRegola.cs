/*
 * Builds the rule editor screen, which is a header with Salva and back above a scrolling body
 * drawn from local variables. Those variables hold the name, the combination index, the stop flag
 * and working copies of the condition and action lists. Every edit updates those variables, and
 * all edits except typing the name then call the redraw closure, which throws away the whole body
 * and builds it again. Nothing reaches the archive until Salva builds a Regola from the variables,
 * saves it, steps navigation back and asks the host to apply the resulting screen.
 */
namespace PrileRix;

// Schermata Editor regola: compone o modifica una regola con condizioni e azioni libere.
internal static class SchermataEditorRegola
{
	// regolaid 0 per una regola nuova
	internal static Control Costruiscifnz(FormPrincipale host, long regolaid)
	{
        var archivio = ArchivioAccesso.Archiviofnz();
        // An id that is not found leaves regolaesistente null, so the screen works as for a new
        // rule and saves with Id 0.
        var regolaesistente = regolaid != 0L
            ? archivio.Elencoregolefnz().FirstOrDefault(r => r.Id == regolaid)
            : null;

		// campi mutabili
        string nome = regolaesistente?.Nome ?? "";
        // Only the stored value "ALMENO_UNA" selects index 1; any other value, or a new rule,
        // gives 0, which Salva writes back as "TUTTE".
        int combinazioneindice = regolaesistente?.Combinazione == "ALMENO_UNA" ? 1 : 0;
        bool fermazione = regolaesistente?.Fermazione ?? false;
        // The lists are copied, so adding or removing entries here leaves the stored rule's lists
        // unchanged until Salva replaces them.
        var condizioni = new List<CondizioneRegola>(regolaesistente?.Condizioni ?? new List<CondizioneRegola>());
        var azioni = new List<AzioneRegola>(regolaesistente?.Azioni ?? new List<AzioneRegola>());

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Tema.Glocoloresfondo };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
		var corpocontenitore = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Glocoloresfondo };

        // Declared first with an empty body so the lambda assigned next can refer to itself; by
        // the time any button it creates runs, the variable holds the real body.
        Action ridisegnacorpofnz = () => { };
        ridisegnacorpofnz = () =>
        {
            var contenuto = new List<Control>();
            // The name callback only stores the text and does not redraw, so the text box is not
            // rebuilt while typing.
            contenuto.Add(Componenti.Creacampotestofnz("Nome regola", nome, v => nome = v));
            contenuto.Add(Componenti.Creasceltacoloratafnz(
                "Applica se",
                new List<string> { "Tutte le condizioni sono vere", "Almeno una condizione e' vera" },
                new List<Color> { Tema.Glocoloretesto, Tema.Glocoloretesto },
                combinazioneindice,
                v => { combinazioneindice = v; ridisegnacorpofnz(); }));
            // Flips the flag and redraws, because the check box is built from the current value of
            // fermazione.
            contenuto.Add(Componenti.Creaopzioneaspuntafnz(fermazione,
                "Ferma le regole successive se questa scatta", () => { fermazione = !fermazione; ridisegnacorpofnz(); }));

            contenuto.Add(Componenti.Creaetichettafnz("Condizioni", colore: Tema.Glocoloreaccento,
                dock: DockStyle.Top, margine: new Padding(0, 12, 0, 4)));
            for (int i = 0; i < condizioni.Count; i++)
            {
                // The for variable is shared across iterations, so capturing i directly would give
                // every button the final value, condizioni.Count.
                int catturato = i;
                var pulsanti = new FlowLayoutPanel
                {
                    FlowDirection = FlowDirection.LeftToRight,
                    AutoSize = true,
                    BackColor = Color.Transparent
                };
                pulsanti.Controls.Add(
                    Componenti.Creapulsantetestofnz("Modifica", Tema.Glocoloreaccento,
                        () => EtichetteRegole.Mostradialogocondizionefnz(host, condizioni[catturato], nuova =>
                        {
                            condizioni[catturato] = nuova;
                            ridisegnacorpofnz();
                        })));
                pulsanti.Controls.Add(
                    Componenti.Creapulsantetestofnz("Rimuovi", Tema.Glocoloreerrore,
                        () => { condizioni.RemoveAt(catturato); ridisegnacorpofnz(); }));
                contenuto.Add(Componenti.Crearigaelencofnz(EtichetteRegole.Descrizionecondizionefnz(condizioni[i]),
                    colore: Tema.Glocoloretesto, accessorio: pulsanti));
            }
            contenuto.Add(Componenti.Creapulsantetestofnz("+ Condizione", Tema.Glocoloreaccento,
                () => EtichetteRegole.Mostradialogocondizionefnz(host, new CondizioneRegola(), nuova =>
                {
                    condizioni.Add(nuova);
                    ridisegnacorpofnz();
                })));

            contenuto.Add(Componenti.Creaetichettafnz("Azioni", colore: Tema.Glocoloreaccento,
                dock: DockStyle.Top, margine: new Padding(0, 12, 0, 4)));
            for (int i = 0; i < azioni.Count; i++)
            {
                int catturato = i;
                var pulsanti = new FlowLayoutPanel
                {
                    FlowDirection = FlowDirection.LeftToRight,
                    AutoSize = true,
                    BackColor = Color.Transparent
                };
                pulsanti.Controls.Add(
                    Componenti.Creapulsantetestofnz("Modifica", Tema.Glocoloreaccento,
                        () => EtichetteRegole.Mostradialogoazionefnz(host, azioni[catturato], nuova =>
                        {
                            azioni[catturato] = nuova;
                            ridisegnacorpofnz();
                        })));
                pulsanti.Controls.Add(
                    Componenti.Creapulsantetestofnz("Rimuovi", Tema.Glocoloreerrore,
                        () => { azioni.RemoveAt(catturato); ridisegnacorpofnz(); }));
                contenuto.Add(Componenti.Crearigaelencofnz(EtichetteRegole.Descrizioneazionefnz(azioni[i]),
                    colore: Tema.Glocoloretesto, accessorio: pulsanti));
            }
            contenuto.Add(Componenti.Creapulsantetestofnz("+ Azione", Tema.Glocoloreaccento,
                () => EtichetteRegole.Mostradialogoazionefnz(host, new AzioneRegola(), nuova =>
                {
                    azioni.Add(nuova);
                    ridisegnacorpofnz();
                })));

            // Each redraw empties the container and adds a fresh scrolling column holding all
            // rows.
            Componenti.Svuotafnz(corpocontenitore);
            corpocontenitore.Controls.Add(Componenti.Creacolonnascorrevolefnz(contenuto));
        };

        // Example for a new rule: stored orders 0, 1 and 4 give max(1, 2, 5) = 5; with no rules,
        // DefaultIfEmpty gives 0.
        Button pulsantesalva = Componenti.Creapulsantetestofnz("Salva", Tema.Glocoloreaccento, () =>
        {
            // Active state, order and fixed flag carry over from the stored rule; a new rule
            // starts active, last in the order (so Su/Giu can move it) and not fixed.
            var regola = new Regola
            {
                Id = regolaesistente?.Id ?? 0L,
                Nome = nome,
                Attiva = regolaesistente?.Attiva ?? true,
                Combinazione = combinazioneindice == 1 ? "ALMENO_UNA" : "TUTTE",
                Fermazione = fermazione,
                Ordine = regolaesistente?.Ordine ?? archivio.Elencoregolefnz().Select(r => r.Ordine + 1).DefaultIfEmpty(0).Max(),
                Fissa = regolaesistente?.Fissa ?? false,
                Condizioni = condizioni,
                Azioni = azioni
            };
            archivio.Salvaregolafnz(regola);
            // Stepping back before applying makes the host show the screen that opened the editor,
            // not the editor again.
            Navigazione.Indietrofnz();
            host.Applicaschermatacorrentefnz();
        });
        var intestazione = Componenti.Creaintestazioneschermofnz(
            regolaesistente == null ? "Nuova regola" : "Modifica regola",
            azionidestra: new List<Control> { pulsantesalva }, indietrofnz: () =>
            {
                // Back discards every unsaved change, since edits live only in the local
                // variables.
                Navigazione.Indietrofnz();
                host.Applicaschermatacorrentefnz();
            });
        // Builds the body once before it is placed in the layout; later redraws come only from the
        // edit callbacks.
        ridisegnacorpofnz();

        root.Controls.Add(intestazione, 0, 0);
        root.Controls.Add(corpocontenitore, 0, 1);
        return root;
    }
}
