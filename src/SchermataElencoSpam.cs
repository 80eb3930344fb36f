/*
 * Builds the spam-senders screen: a fixed header with a back action above a panel that holds a
 * scrolling column. The column has an explanatory row, an input row for adding a sender, and one
 * row per stored sender with a remove button. Every add or remove goes through MotoreRegole and
 * then rebuilds the column, so the list always reflects the engine's current data.
 */
namespace PrileRix;

internal static class SchermataElencoSpam {

    internal static Control Costruiscifnz(FormPrincipale host) {
        // The placeholder is replaced before the first rebuild call. The local function reads the
        // variable only when it runs.
        Panel corpocontenitore = null!;
        var nuovoindirizzo = "";

        // Each rebuild reads the sender list from MotoreRegole again. The container's old content
        // is then replaced.
        void ricostruisci() {
            var righe = new List<Control> {
                Componenti.Crearigaelencofnz("Le mail da questi mittenti vengono spostate automaticamente in Spam, su tutti gli account.", null, false, Tema.Glocoloretestoattenuato),
            };
            var aggiunta = new FlowLayoutPanel { Dock=DockStyle.Top, AutoSize = true, BackColor = Tema.Glocoloresfondo, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(16, 8, 16, 8) };
            aggiunta.Controls.Add(Componenti.Creacampotestofnz("Nuovo mittente", nuovoindirizzo, v => nuovoindirizzo = v));
            // The text is passed exactly as typed, with no trimming or check here. The field is
            // then cleared and the rebuild shows the updated list.
            aggiunta.Controls.Add(Componenti.Creapulsantetestofnz("Aggiungi", Tema.Glocoloreaccento, () => { MotoreRegole.Aggiungimittentespamfnz(nuovoindirizzo); nuovoindirizzo = ""; ricostruisci(); }));
            righe.Add(aggiunta);
            foreach (var mittente in MotoreRegole.Elencomittentispamfnz()) {
                var azioni = new FlowLayoutPanel { AutoSize = true, BackColor = Color.Transparent, FlowDirection = FlowDirection.LeftToRight };
                // Removal happens only from the confirm dialog's callback. Each lambda captures
                // its own mittente, because C# gives foreach a fresh variable on every iteration.
                azioni.Controls.Add(Componenti.Creapulsantetestofnz("Rimuovi", Tema.Glocoloreerrore, () => Componenti.Mostradialogoconfermafnz(host, "Rimuovi mittente", $"\"{mittente}\" non sara' piu' spostato automaticamente in Spam.", "Rimuovi", () => { MotoreRegole.Rimuovimittentespamfnz(mittente); ricostruisci(); })));
                righe.Add(Componenti.Crearigaelencofnz(mittente, null, false, Tema.Glocoloretesto, azioni));
            }
            Componenti.Svuotafnz(corpocontenitore);
            corpocontenitore.Controls.Add(Componenti.Creacolonnascorrevolefnz(righe));
        }

        var costruzione = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Tema.Glocoloresfondo };
        // Row 0 keeps the header at a fixed 68 pixels, and the list panel fills all remaining
        // height.
        costruzione.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
        costruzione.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // Going back first updates Navigazione and then asks the host to show whatever screen is
        // now current.
        costruzione.Controls.Add(Componenti.Creaintestazioneschermofnz("Mittenti Spam", () => { Navigazione.Indietrofnz(); host.Applicaschermatacorrentefnz(); }), 0, 0);
        corpocontenitore = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Glocoloresfondo };
        costruzione.Controls.Add(corpocontenitore, 0, 1);
        ricostruisci();
        return costruzione;
    }
}
