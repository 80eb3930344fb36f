namespace PrileRix;

// AVANZAMENTO DELLO SCARICAMENTO COMPLETO dello storico di tutte le cartelle.
internal class AvanzamentoArchivio
{
    public bool Attivo;
    public int Fatte;
    public int Totali;
}

internal static class MotoreArchivio
{
    // STATO DELLO SCARICAMENTO, letto dall'interfaccia.
    internal static AvanzamentoArchivio Gloavanzamentoarchivio = new AvanzamentoArchivio();
    internal static bool Gloarchiviofermarichiesta = false;

    // Avvia in background lo scaricamento completo di tutta la posta, se non è già in corso.
    internal static void Avviaarchivioillimitatofnz()
    {
        // Attivo only becomes true inside the loop, so two calls made in quick succession can both
        // start it.
        if (Gloavanzamentoarchivio.Attivo) return;
        AzioniMessaggio.Lanciasicurofnz("Avviaarchivioillimitatofnz", Cicloarchivioillimitatofnz);
    }

    internal static async Task Cicloarchivioillimitatofnz()
    {
        // Clearing the flag here means that a stop requested before the start is ignored.
        Gloarchiviofermarichiesta = false;
        ArchivioDb archivio = ArchivioAccesso.Archiviofnz();

        // RACCOGLI TUTTE LE CARTELLE DI TUTTI GLI ACCOUNT, con l'account a cui appartengono.
        var cartelle = new List<(long AccountId, long CartellaId)>();
        foreach (var a in archivio.Elencacontifnz())
            foreach (var c in archivio.Elencacartellefnz(a.Id))
                cartelle.Add((a.Id, c.Id));

        int totale = cartelle.Count, fatte = 0;
        Gloavanzamentoarchivio = new AvanzamentoArchivio { Attivo = true, Fatte = 0, Totali = totale };
        Sincronizzazione.Gloaggiornamento++;

        foreach (var (accid, cartid) in cartelle)
        {
            if (Gloarchiviofermarichiesta) break;  // richiesta di interruzione dall'interfaccia.

            // A failure on one folder is logged and still counts as done, so the progress reaches
            // the total.
            try { await Sincronizzazione.Scaricacartellacompletafnz(accid, cartid); }
            catch (Exception ex)
            {
                Credenziali.Registralogfnz("Cicloarchivioillimitatofnz", "cartella " + cartid, "errore", ex.GetType().Name);
            }

            fatte++;
            // A new object is published on every update so that the UI reads a consistent
            // snapshot.
            Gloavanzamentoarchivio = new AvanzamentoArchivio { Attivo = true, Fatte = fatte, Totali = totale };
            Sincronizzazione.Gloaggiornamento++;
        }

        Gloavanzamentoarchivio = new AvanzamentoArchivio { Attivo = false, Fatte = fatte, Totali = totale };
        Sincronizzazione.Gloaggiornamento++;
    }
}
