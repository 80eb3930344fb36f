namespace PrileRix;

/// <summary>Stato di avanzamento dello scaricamento dei messaggi di una cartella.</summary>
internal class AvanzamentoScarico
{
    public bool Incorso;
    public long Contoid;
    public string Cartella = "";
    public int Scaricati;
    /// <summary>
    /// Dascaricare is the total planned for the folder, and Scaricati counts how many have already
    /// arrived.
    /// </summary>
    public int Dascaricare;
    public string Fase = "";
}

/// <summary>Esito di una sincronizzazione: messaggi nuovi e se era la prima.</summary>
internal class EsitoSync
{
    public List<Messaggio> Nuovi;
    /// <summary>
    /// This is true when the sync was the first one for the folder, or the first after its UIDVALIDITY changed.
    /// </summary>
    public bool Primasync;

    public EsitoSync(List<Messaggio> nuovi, bool primasync)
    {
        Nuovi = nuovi;
        Primasync = primasync;
    }
}
