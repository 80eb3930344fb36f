/*
 * Builds the settings section that shows the disk space used by the database, the local
 * attachments and the log, with two maintenance buttons. Each button disables itself and runs its
 * MotoreSpazio task on the thread pool through AzioniMessaggio.Lanciasicurofnz. It then goes back
 * to the UI thread with host.BeginInvoke to re-enable itself, refresh the sizes and show a notice.
 * On failure it only re-enables itself and rethrows.
 */
namespace PrileRix
{
    internal static class GruppoSpazioManutenzione
    {
        internal static Control Costruiscifnz(FormPrincipale host)
        {
            Label etichettaspazio = Componenti.Creaetichettafnz("", dock: DockStyle.Top, margine: new Padding(0, 0, 0, 8));
            // Recomputes all three sizes on the calling thread each time it runs: once at build
            // and again after each operation finishes.
            void AggiornaSpazio()
            {
                etichettaspazio.Text = "Database: " + Stampa.Formatadimensionefnz(MotoreSpazio.Dimensionedbfnz()) + "\r\nAllegati locali: " + Stampa.Formatadimensionefnz(MotoreSpazio.Dimensioneallegatifnz()) + "\r\nLog: " + Stampa.Formatadimensionefnz(MotoreSpazio.Dimensionelogfnz());
            }

            AggiornaSpazio();
            PulsanteArrotondato pulsantepulisci = Componenti.Creapulsantepienofnz("Pulisci allegati orfani", Tema.Glocolorebottoneprimario, () => { });
            pulsantepulisci.Click += (_, _) =>
            {
                // Disabled on click, so a second click cannot start a parallel cleanup until this
                // one has ended.
                pulsantepulisci.Enabled = false;
                AzioniMessaggio.Lanciasicurofnz("MotoreSpazio.Puliscifileallegatiorfanifnz", async delegate
                {
                    (int quantecartelle, long bytesliberati) = (0, 0L);
                    // Task.Run keeps the database read, directory walk and deletions off the UI
                    // thread.
                    try { (quantecartelle, bytesliberati) = await Task.Run(MotoreSpazio.Puliscifileallegatiorfanifnz); }
                    // After a failure the button comes back too, so the cleanup can be tried again.
                    catch (Exception) { host.BeginInvoke((Action)delegate { pulsantepulisci.Enabled = true; }); throw; }
                    // Back to the UI thread before touching controls; the button is re-enabled
                    // here on success.
                    host.BeginInvoke((Action)delegate
                    {
                        pulsantepulisci.Enabled = true;
                        AggiornaSpazio();
                        // A count of zero removed folders shows the "nothing found" text instead
                        // of the freed size.
                        Componenti.Mostraavvisofnz(host, "Pulisci allegati orfani", quantecartelle > 0 ? $"Rimosse {quantecartelle} cartelle orfane, liberati {Stampa.Formatadimensionefnz(bytesliberati)}." : "Nessun file orfano trovato.");
                    });
                });
            };
            PulsanteArrotondato pulsantevacuum = Componenti.Creapulsantepienofnz("Manutenzione database (VACUUM)", Tema.Glocolorebottoneprimario, () => { });
            pulsantevacuum.Click += (_, _) =>
            {
                // Same pattern as the cleanup button: disabled until the VACUUM finishes or fails.
                pulsantevacuum.Enabled = false;
                AzioniMessaggio.Lanciasicurofnz("MotoreSpazio.Eseguivacuumfnz", async delegate
                {
                    try
                    {
                        await Task.Run(delegate
                        {
                            // VACUUM rewrites the database file, so it too runs off the UI thread;
                            // the refreshed label then shows the new size.
                            MotoreSpazio.Eseguivacuumfnz();
                        });
                    }
                    catch (Exception) { host.BeginInvoke((Action)delegate { pulsantevacuum.Enabled = true; }); throw; }
                    host.BeginInvoke((Action)delegate
                    {
                        pulsantevacuum.Enabled = true;
                        AggiornaSpazio();
                        Componenti.Mostraavvisofnz(host, "Manutenzione database", "Operazione completata.");
                    });
                });
            };
            TableLayoutPanel coppia = Componenti.Creacoppiacampifnz(() => pulsantepulisci, () => pulsantevacuum);
            return Componenti.Creacolonnafnz(new List<Control> { etichettaspazio, coppia });
        }
    }
}
