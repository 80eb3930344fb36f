/*
 * Builds the settings column that opens the rules screen, runs the unlimited archive and applies
 * rules to all mail. It keeps the button texts and progress labels in step with the engines'
 * shared static progress state. The two long-running buttons act as toggles: a click starts the
 * run, or, while that engine reports Attivo, only sets its stop-request flag. A 200 ms timer
 * refreshes the texts and disposes itself once the column has no parent or is disposed. After
 * three idle ticks, if the sync counter has changed, it asks the caller to redraw.
 */
namespace PrileRix
{
    internal static class GruppoRegoleArchivio
    {
        internal static Control Costruiscibottonifnz(FormPrincipale host, Action ridisegnacorpofnz)
        {
            PulsanteArrotondato pulsanteregole = Componenti.Creapulsantepienofnz("Gestisci regole", Tema.Glocolorebottoneprimario, () =>
            {
                Navigazione.Vaifnz(new Schermata.Regole());
                host.Applicaschermatacorrentefnz();
            });

            // The button gets an empty action here and its click handler below: a click starts the
            // run or, while one runs, only asks it to stop.
            PulsanteArrotondato pulsantearchivio = Componenti.Creapulsantepienofnz("Avvia archivio illimitato", Tema.Glocolorebottoneprimario, () => { });
            Label etichettaarchivio = Componenti.Creaetichettafnz("", colore: Tema.Glocoloretestoattenuato, dock: DockStyle.Top, margine: new Padding(0, 4, 0, 8));
            pulsantearchivio.Click += (_, _) =>
            {
                if (MotoreArchivio.Gloavanzamentoarchivio.Attivo)
                {
                    MotoreArchivio.Gloarchiviofermarichiesta = true;
                    return;
                }

                MotoreArchivio.Avviaarchivioillimitatofnz();
            };

            // Same toggle pattern as the archive button, but a start first goes through a preview
            // and a confirmation dialog.
            PulsanteArrotondato pulsanteapplica = Componenti.Creapulsantepienofnz("Applica regole a tutta la posta", Tema.Glocolorebottoneprimario, () => { });
            Label etichettaregole = Componenti.Creaetichettafnz("", colore: Tema.Glocoloretestoattenuato, dock: DockStyle.Top, margine: new Padding(0, 4, 0, 0));
            pulsanteapplica.Click += (_, _) =>
            {
                if (MotoreRegole.Gloavanzamentoregole.Attivo)
                {
                    MotoreRegole.Gloregolefermarichiesta = true;
                    return;
                }

                Eseguiapplicaregoleconconfermafnz(host);
            };

            // Shared by the first render and every timer tick. It reads the engines' static state,
            // so a run started elsewhere shows here too. For example, Fatte 3, Totali 10 and
            // Tocchi 2 give "In corso: 3/10 messaggi, 2 toccati".
            void Aggiornainterfaccia()
            {
                AvanzamentoArchivio avanzamentoarchivio = MotoreArchivio.Gloavanzamentoarchivio;
                pulsantearchivio.Text = avanzamentoarchivio.Attivo ? "Interrompi archivio illimitato" : "Avvia archivio illimitato";
                etichettaarchivio.Text = avanzamentoarchivio.Attivo ? $"In corso: {avanzamentoarchivio.Fatte}/{avanzamentoarchivio.Totali} cartelle" : "";

                AvanzamentoRegole avanzamentoregole = MotoreRegole.Gloavanzamentoregole;
                pulsanteapplica.Text = avanzamentoregole.Attivo ? "Interrompi applicazione" : "Applica regole a tutta la posta";
                etichettaregole.Text = avanzamentoregole.Attivo ? $"In corso: {avanzamentoregole.Fatte}/{avanzamentoregole.Totali} messaggi, {avanzamentoregole.Tocchi} toccati" : "";
            }

            Aggiornainterfaccia();
            Panel colonna = Componenti.Creacolonnafnz(new List<Control> { pulsanteregole, pulsantearchivio, etichettaarchivio, pulsanteapplica, etichettaregole });
            // Snapshot of the sync counter taken at build time; the timer compares later values
            // against it.
            int ultimoaggiornamentovisto = Sincronizzazione.Gloaggiornamento;
            int cicliinattivoconsecutivi = 0;
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (_, _) =>
            {
                // A column with no parent has left the screen; the timer then stops and disposes
                // itself, so it does not keep ticking for a removed control.
                if (colonna.Parent == null || colonna.IsDisposed)
                {
                    timer.Stop();
                    timer.Dispose();
                    return;
                }

                Aggiornainterfaccia();
                // Any active run resets the idle count, so a redraw can happen only after both
                // runs have stopped.
                if (MotoreArchivio.Gloavanzamentoarchivio.Attivo || MotoreRegole.Gloavanzamentoregole.Attivo)
                {
                    cicliinattivoconsecutivi = 0;
                    return;
                }

                cicliinattivoconsecutivi++;
                // For example, once both runs end, three quiet ticks (about 600 ms) pass. If a
                // sync has moved Gloaggiornamento since build, the timer is disposed and the body
                // is redrawn; if not, the timer keeps ticking.
                if (cicliinattivoconsecutivi >= 3 && Sincronizzazione.Gloaggiornamento != ultimoaggiornamentovisto)
                {
                    timer.Stop();
                    timer.Dispose();
                    ridisegnacorpofnz();
                }
            };
            timer.Start();

            return colonna;
        }

        /// <summary>
        /// The preview counts first, so the dialog can show numbers such as 500 messages examined
        /// and about 40 touched. The full run starts only from the dialog's confirm action, through
        /// Lanciasicurofnz.
        /// </summary>
        private static async void Eseguiapplicaregoleconconfermafnz(FormPrincipale host)
        {
            (int esaminati, int daspostare) = await MotoreRegole.Anteprimaregolesullamailfnz();
            Componenti.Mostradialogoconfermafnz(host, "Applica regole a tutta la posta", $"Verranno esaminati {esaminati} messaggi; circa {daspostare} verranno toccati da almeno una regola attiva. Procedere?", "Applica", () =>
            {
                AzioniMessaggio.Lanciasicurofnz(nameof(MotoreRegole.Applicaregoleatuttalamailfnz), MotoreRegole.Applicaregoleatuttalamailfnz);
            });
        }
    }
}
