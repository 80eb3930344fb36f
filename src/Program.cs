namespace PrileRix;

internal static class Program
{
    /// <summary>
    /// Avvio: prima gli agganci di cifratura delle credenziali (nessun conto va letto o salvato prima), poi le
    /// impostazioni e il tema (i controlli copiano i colori quando nascono), la regola fissa dello spam e il
    /// recupero degli invii programmati rimasti a meta'; infine la finestra col suo lavoro di fondo. All'uscita si chiude l'archivio.
    /// </summary>
    [STAThread]
    internal static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        CifraturaCredenziali.Inizializzacifraturacredenzialifnz();
        Impostazioni.Caricaimpostazionifnz();
        Tema.Applicapalettefnz(Impostazioni.Glotemachiaro);
        MotoreRegole.Assicuraregolaspamfnz();
        InvioProgrammato.Recuperainvioprogrammatoaavviofnz();
        var finestra = new FormPrincipale();
        finestra.Avviafondofnz();
        Application.Run(finestra);
        ArchivioAccesso.Archiviofnz().Chiudifnz();
    }
}
