/*
 * Builds the Guide screen: a fixed header with a back action above a scrollable column of
 * collapsible sections, one for each entry in the static list. The expanded section is tracked by
 * one captured local that holds its title, or null when every section is closed. Each section's
 * toggle callback updates that local and then calls the redraw delegate. The delegate rebuilds
 * every section from scratch, so the open flag passed to each group always matches the current
 * title.
 */
namespace PrileRix;

/// <summary>
/// Plain data holder pairing a section heading with its body text; the heading also serves as the
/// section's identity when tracking which one is open.
/// </summary>
internal sealed class SezioneGuida
{
    internal string Titolo;
    internal string Testo;

    internal SezioneGuida(string titolo, string testo)
    {
        Titolo = titolo;
        Testo = testo;
    }
}

/// <summary>
/// Schermata Guida: spiegazione a capitoli di come si usa l'app. Le sezioni sono a tendina
/// (vedi Componenti.Creagruppofisarmonicafnz) e si apre una alla volta.
/// </summary>
internal static class SchermataGuida
{
    // Le sezioni, nell'ordine in cui compaiono nella Guida.
    private static readonly List<SezioneGuida> Glosezioniguida = new()
    {
        new SezioneGuida("1. A cosa serve", "DorlaFenMail riunisce piu' caselle di posta in un'unica app. Puoi leggere, scrivere, cercare e ricevere un avviso appena arriva una mail, senza aprire le caselle una per una."),
        new SezioneGuida("2. Aggiungere un account", "Dalla schermata principale tocca Account e poi aggiungi una casella. Scrivi l'indirizzo: l'app riconosce il provider e compila da sola i dati dei server. Serve una password per app, cioe' una password dedicata che si crea nelle impostazioni di sicurezza del provider; durante la procedura trovi le istruzioni per il tuo provider. Prima di salvare, l'app prova la connessione e ti dice cosa correggere se qualcosa non va."),
        new SezioneGuida("3. Cartelle e lettura", "Nella schermata principale vedi le cartelle di ogni account con il numero delle mail da leggere. La voce in alto riunisce la posta in arrivo di tutti gli account. Le immagini che arrivano da internet restano nascoste finche' non tocchi Mostra immagini: cosi' chi scrive non sa se hai aperto la mail."),
        new SezioneGuida("4. Cercare", "Con Cerca trovi una mail per mittente, destinatario, oggetto o testo, in un solo account o in tutti. Puoi cercare solo nella copia salvata sul PC, che e' immediata, solo sul server, che trova anche le mail piu' vecchie, oppure in entrambi."),
        new SezioneGuida("5. Scrivere e inviare", "Tocca Scrivi una nuova mail, scegli da quale account inviare e compila destinatari, oggetto e testo. Cc e Ccn servono per mettere altre persone in copia, in chiaro o nascoste. La bozza si salva da sola mentre scrivi e la ritrovi nella schermata principale. Se invii senza oggetto, o dimentichi un allegato di cui parli nel testo, l'app ti avvisa prima."),
        new SezioneGuida("6. Allegati e CreaLink", "Scegli un file dal PC. Se il file sta nel limite della casella decidi tu: allegarlo alla mail oppure inviarlo come link CreaLink; l'app non sceglie mai al posto tuo. Se il file e' troppo grande passa da CreaLink: si apre la pagina, accedi, carichi il file e copi il link. Tornando nell'app ti viene proposto di inserire il link nella mail."),
        new SezioneGuida("7. Notifiche", "L'app controlla le mail nuove quando la apri e, in background, a intervalli regolari anche se la finestra e' chiusa: resta attiva nell'icona nella barra delle applicazioni (system tray) accanto all'orologio. Se ci sono mail nuove ricevi un avviso di Windows e, toccandolo, si apre direttamente quella mail. Per ogni account puoi scegliere avvisi con suono, silenziosi o disattivati."),
        new SezioneGuida("8. Stampare", "Seleziona una o piu' mail nell'elenco e scegli Stampa: le mail scelte vengono stampate insieme in un unico documento."),
        new SezioneGuida("9. Impostazioni", "Nelle Impostazioni (ingranaggio in alto) scegli i limiti degli allegati, quanto conservare sul PC e l'indirizzo del servizio CreaLink. Nel gruppo Pulsanti azione mail scegli quali azioni (rispondere, inoltrare, eliminare e le altre) compaiono dirette nella barra durante la lettura o la selezione multipla e quali restano nel menu Altro, e con le freccette ne cambi l'ordine: l'ordine che imposti qui e' lo stesso che poi trovi nelle barre quando usi l'app."),
        new SezioneGuida("10. Rubrica", "L'app memorizza da sola gli indirizzi con cui scambi posta, senza bisogno di aggiungerli a mano. Dalla Rubrica cerchi, correggi o aggiungi un contatto, e toccando un nome parti subito con una mail nuova verso di lui. Mentre scrivi un destinatario l'app propone i nomi che corrispondono gia' salvati."),
        new SezioneGuida("11. Quanto fidarsi di una mail", "Aprendo una mail vedi un pallino colorato accanto al mittente: verde significa provenienza verificata o gia' ritenuta sicura, giallo che non e' stato possibile verificarla, rosso che qualcosa non torna, per esempio un indirizzo molto simile a uno noto ma leggermente diverso. Puoi anche indicare mittenti di cui fidarti sempre, cosi' per loro il pallino resta verde senza bisogno di verifiche."),
        new SezioneGuida("12. Firma", "Nella firma, generale o per un singolo account, trovi pulsanti per grassetto, corsivo, link, immagine e a capo: mentre la scrivi vedi subito sotto come apparira' nella mail, senza doverla inviare per controllare."),
        new SezioneGuida("13. Posta indesiderata e regole automatiche", "Si possono creare regole che, appena arriva una mail, la spostano, la segnano come letta o importante o la inoltrano da sole, secondo condizioni scelte da te (per esempio il mittente o l'oggetto). Esiste in piu' una regola fissa per lo spam, che non si puo' cancellare: segnando una mail come spam il suo mittente entra in un elenco e ogni sua mail futura finisce da sola nella cartella Spam; togliendo il mittente dall'elenco la cosa smette. Nel Cestino e nello Spam una piccola icona a fianco della mail ti dice se il mittente e' gia' in quell'elenco."),
        new SezioneGuida("14. Scaricare tutta la posta storica", "Oltre alle mail piu' recenti scaricate normalmente, puoi avviare uno scarico completo che porta sul PC anche quelle piu' vecchie di ogni account, con una barra che mostra a che punto e' arrivato e che puoi fermare in qualsiasi momento."),
    };

    /// <summary>
    /// Returns a new control tree on each call, and the open-section state is local to that call,
    /// so every fresh build starts with all sections collapsed.
    /// </summary>
    internal static Control Costruiscifnz(FormPrincipale host)
    {
        // Title of the expanded section, or null for none; the toggle closures write it and the
        // section rebuild reads it.
        string? aperta = null;

        TableLayoutPanel radice = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = Tema.Glocoloresfondo,
        };
        // The first row is fixed at 68 pixels for the header and the second takes all remaining
        // height.
        radice.RowStyles.Add(new RowStyle(SizeType.Absolute, 68f));
        radice.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        Panel intestazione = Componenti.Creaintestazioneschermofnz("Guida", () =>
        {
            // The host is asked to apply the current screen only after navigation has stepped
            // back.
            Navigazione.Indietrofnz();
            host.Applicaschermatacorrentefnz();
        });

        Panel corpocontenitore = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Tema.Glocoloresfondo,
        };
        // Starts as a no-op so the variable is definitely assigned before the local function
        // below, which captures it for the toggle callbacks, can be called; the real body is
        // assigned on the next line.
        Action ridisegnacorpofnz = () => { };
        ridisegnacorpofnz = () =>
        {
            // Runs on the first build and after every toggle, replacing the column with one
            // rebuilt from the current value of aperta.
            Componenti.Svuotafnz(corpocontenitore);
            corpocontenitore.Controls.Add(Componenti.Creacolonnascorrevolefnz(Costruiscisezioniguidafnz()));
        };
        // First build, with aperta still null, so no section is open.
        ridisegnacorpofnz();

        radice.Controls.Add(intestazione, 0, 0);
        radice.Controls.Add(corpocontenitore, 0, 1);
        return radice;

        // A local function declared after the return, so it can read aperta and call the redraw
        // delegate; it runs once per redraw.
        List<Control> Costruiscisezioniguidafnz()
        {
            List<Control> sezioni = new();
            // Each iteration's sezione is a separate variable, so every closure below refers to
            // its own section and not the last one.
            foreach (SezioneGuida sezione in Glosezioniguida)
            {
                // The open flag is true only for the section whose title equals aperta; since
                // titles are the keys, two sections with the same title would open and close
                // together.
                sezioni.Add(Componenti.Creagruppofisarmonicafnz(
                    sezione.Titolo,
                    null,
                    aperta == sezione.Titolo,
                    () =>
                    {
                        // Toggling the open section sets null and closes it, while toggling any
                        // other section replaces the title and closes the previous one. For
                        // example, with "3. Cartelle e lettura" open, tapping "5. Scrivere e
                        // inviare" leaves only section 5 open.
                        aperta = aperta == sezione.Titolo ? null : sezione.Titolo;
                        // Rebuilds the whole body so every group receives its updated open flag.
                        ridisegnacorpofnz();
                    },
                    () =>
                    {
                        // The body is passed as a factory, so a new label is built from the
                        // section text each time the group calls it.
                        return Componenti.Creaetichettafnz(sezione.Testo, null, false, Tema.Glocolorenota, DockStyle.Top, null, null, null, true);
                    }));
            }
            return sezioni;
        }
    }
}
