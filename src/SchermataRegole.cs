/*
 * Builds the rule list screen, which is a header with "+ Nuova" and back above a body filled by
 * the local function Ricarica. Ricarica reads the rules from the archive and builds one row for
 * each rule. It is also handed to each row as its redraw callback, so toggling, moving or deleting
 * a rule writes to the archive first and then rebuilds the whole list from fresh data. Opening the
 * editor or the sender list goes through Navigazione, after which the host applies the new current
 * screen.
 */
namespace PrileRix;

// Schermata Regole: l'elenco delle regole di filtro; "Modifica" apre l'editor della
// regola, "Nuova" ne crea una.
internal static class SchermataRegole
{
    // --- Elenco regole ---

    internal static Control Costruiscifnz(FormPrincipale host)
    {
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Tema.Glocoloresfondo };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var corpocontenitore = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Glocoloresfondo };

        void Ricarica()
        {
            var regole = ArchivioAccesso.Archiviofnz().Elencoregolefnz();
            var righe = new List<Control>();
            // An empty archive shows a single dimmed hint row instead of rule rows.
            if (regole.Count == 0)
                righe.Add(Componenti.Crearigaelencofnz("Nessuna regola. Usa \"+ Nuova\" per crearne una.",
                    colore: Tema.Glocoloretestoattenuato));
            foreach (var r in regole)
                righe.Add(Crearigaregolafnz(host, r, regole, Ricarica));
            Componenti.Svuotafnz(corpocontenitore);
            corpocontenitore.Controls.Add(Componenti.Creacolonnascorrevolefnz(righe));
        }

        var intestazione = Componenti.Creaintestazioneschermofnz("Regole",
            azionidestra: new List<Control>
            {
                Componenti.Creapulsantetestofnz("+ Nuova", Tema.Glocoloreaccento,
                    () =>
                    {
                        // Id 0 opens the editor in new-rule mode.
                        Navigazione.Vaifnz(new Schermata.EditorRegola(0L));
                        host.Applicaschermatacorrentefnz();
                    })
            },
            indietrofnz: () =>
            {
                Navigazione.Indietrofnz();
                host.Applicaschermatacorrentefnz();
            });
        Ricarica();

        root.Controls.Add(intestazione, 0, 0);
        root.Controls.Add(corpocontenitore, 0, 1);
        return root;
    }

    // Riga di una regola: nome + descrizione, interruttore di attivazione, fila di pulsanti.
    private static Control Crearigaregolafnz(FormPrincipale host, Regola r,
        List<Regola> tutte, Action ridisegnafnz)
    {
        var archivio = ArchivioAccesso.Archiviofnz();
        var titolo = (r.Nome.Length > 0 ? r.Nome : "(senza nome)") + (r.Fissa ? " (fissa)" : "");
        var descrizione = $"{r.Condizioni.Count} condiz., {r.Azioni.Count} azioni"
                             + (r.Fermazione ? ", blocca catena" : "");

        var rigatitolo = Componenti.Crearigaelencofnz(titolo, descrizione, colore: Tema.Glocoloretesto);

        var rigaattiva = Componenti.Creaopzioneaspuntafnz(r.Attiva, "Regola attiva", () =>
        {
            // Flips the flag on the Regola object from this list and saves the whole rule, then
            // reloads so the check box shows the stored value.
            r.Attiva = !r.Attiva;
            archivio.Salvaregolafnz(r);
            ridisegnafnz();
        });

        var pulsanti = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            BackColor = Color.Transparent
        };
        pulsanti.Controls.Add(
            Componenti.Creapulsantetestofnz(r.Fissa ? "Mittenti" : "Modifica", Tema.Glocoloreaccento,
                () =>
                {
                    // A fixed rule does not open the rule editor; its button is labelled
                    // "Mittenti" and opens the spam sender list instead.
                    Navigazione.Vaifnz(r.Fissa ? new Schermata.ElencoSpam() : new Schermata.EditorRegola(r.Id));
                    host.Applicaschermatacorrentefnz();
                }));
        var pulsantesu = Componenti.Creapulsantetestofnz("Su", Tema.Glocoloretesto,
            () => { archivio.Spostaregolafnz(r.Id, su: true); ridisegnafnz(); });
        // Su is disabled on the first row and Giu on the last, compared by Id in the order the
        // archive returned; with a single rule both are disabled.
        pulsantesu.Enabled = tutte.FirstOrDefault()?.Id != r.Id;
        var pulsantegiu = Componenti.Creapulsantetestofnz("Giu", Tema.Glocoloretesto,
            () => { archivio.Spostaregolafnz(r.Id, su: false); ridisegnafnz(); });
        pulsantegiu.Enabled = tutte.LastOrDefault()?.Id != r.Id;
        pulsanti.Controls.Add(pulsantesu);
        pulsanti.Controls.Add(pulsantegiu);
        // Fixed rules get no Elimina button, so here they can be toggled and reordered but not
        // deleted.
        if (!r.Fissa)
        {
            pulsanti.Controls.Add(Componenti.Creapulsantetestofnz("Elimina", Tema.Glocoloreerrore,
                () => Componenti.Mostradialogoconfermafnz(host, "Elimina regola",
                    "La regola sara' eliminata definitivamente.", "Elimina", () =>
                    {
                        archivio.Eliminaregolafnz(r.Id);
                        ridisegnafnz();
                    })));
        }

        return Componenti.Creacolonnafnz(new List<Control> { rigatitolo, rigaattiva, pulsanti });
    }
}
