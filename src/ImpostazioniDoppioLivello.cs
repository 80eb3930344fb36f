/*
 * Builds a settings page where each setting has a general value and an optional per-account
 * override. An ambitoid of 0 means the general scope; any other value is an account id. The caller
 * owns three dictionaries as working copies: Ricaricadoppiolivellofnz fills them, the controls
 * from Costruiscisezionefnz edit them, and Salvadoppiolivellofnz writes them back. So a reload
 * should come before building the page, and a save after editing. The page groups the settings
 * into collapsible sections and keeps only the sections that match the search text.
 */
namespace PrileRix;

/// <summary>
/// Pagina delle impostazioni a doppio livello: valori generali, validi per ogni account senza
/// personalizzazione, e personalizzazione del singolo account, voce per voce. Lettura e scrittura dei
/// valori passano da Impostazioni; questa classe si occupa solo della pagina, con quattro gruppi a
/// fisarmonica filtrati dalla ricerca.
/// </summary>
internal static class ImpostazioniDoppioLivello
{
    /// <summary>
    /// These two lists decide which keys are reloaded and saved. A key that appears in the label or
    /// general-value switches but not in these lists is shown but never loaded or saved. Each call
    /// returns a new list.
    /// </summary>
    internal static List<string> Chiaviintdoppiofnz() => new() { "sogliagmail", "sogliaoutlook", "sogliolibero", "sogliaaltri", "giornicopia", "mbmassimi", "massimomessaggi", "righeanteprima", "verificasogliamb" };
    internal static List<string> Chiavibooldoppiofnz() => new() { "corpoauto", "mostraimmagini", "verificaattiva", "verificamodobauto" };

    /// <summary>
    /// Any unknown key falls back to the key itself as its label.
    /// </summary>
    internal static string Etichettadoppiofnz(string chiave) => chiave switch
    {
        "sogliagmail" => "Soglia allegati Gmail (MB)",
        "sogliaoutlook" => "Soglia allegati Outlook (MB)",
        "sogliolibero" => "Soglia allegati Libero (MB)",
        "sogliaaltri" => "Soglia allegati altri provider (MB)",
        "giornicopia" => "Giorni di copia locale",
        "mbmassimi" => "MB massimi di copia locale",
        "massimomessaggi" => "Massimo messaggi per cartella",
        "righeanteprima" => "Righe di anteprima nella lista",
        "corpoauto" => "Carica corpo mail automaticamente",
        "mostraimmagini" => "Mostra immagini remote",
        "verificaattiva" => "Verifica SPF/DKIM/DMARC del mittente",
        "verificamodobauto" => "Avvia automaticamente la verifica a fondo",
        "verificasogliamb" => "Soglia per l'avvio automatico a fondo (MB)",
        _ => chiave,
    };

    /// <summary>
    /// Any unknown key yields 0. This value is the fallback both when reading an account value and
    /// when saving a value missing from the working copy.
    /// </summary>
    internal static int Valoregeneralintfnz(string chiave) => chiave switch
    {
        "sogliagmail" => Impostazioni.Glosogliagmail,
        "sogliaoutlook" => Impostazioni.Glosoglieoutlook,
        "sogliolibero" => Impostazioni.Glosoglielibero,
        "sogliaaltri" => Impostazioni.Glosoglialtri,
        "giornicopia" => Impostazioni.Glogiornicopialocale,
        "mbmassimi" => Impostazioni.Glombmassimilocali,
        "massimomessaggi" => Impostazioni.Glomassimomessaggipercartella,
        "righeanteprima" => Impostazioni.Glorigheanteprima,
        "verificasogliamb" => Impostazioni.Gloverificasogliamb,
        _ => 0,
    };

    /// <summary>
    /// Any unknown key yields false, mirroring the integer version.
    /// </summary>
    internal static bool Valoregeneralboolfnz(string chiave) => chiave switch
    {
        "corpoauto" => Impostazioni.Glocorpoautomatico,
        "mostraimmagini" => Impostazioni.Glomostraimmagini,
        "verificaattiva" => Impostazioni.Gloverificamittenteattiva,
        "verificamodobauto" => Impostazioni.Gloverificamodobautomatica,
        _ => false,
    };

    // Ricarica le copie di lavoro: senza ambito dai valori generali, per un account dalla sua
    // personalizzazione (o dai generali se la voce non e' personalizzata).
    internal static void Ricaricadoppiolivellofnz(long ambitoid, Dictionary<string, int> valoriint, Dictionary<string, bool> valoribool, Dictionary<string, bool> personalizza)
    {
        // In general mode personalizza is never written, so entries left from an earlier account
        // reload stay in it.
        foreach (string chiave in Chiaviintdoppiofnz())
        {
            if (ambitoid == 0) valoriint[chiave] = Valoregeneralintfnz(chiave);
            else
            {
                // The customization flag is read before the value. The general value is passed
                // along so a key without an override still gets a usable number.
                personalizza[chiave] = Impostazioni.Personalizzatafnz(chiave, ambitoid);
                valoriint[chiave] = Impostazioni.Leggiintdoppiofnz(chiave, Valoregeneralintfnz(chiave), ambitoid);
            }
        }
        foreach (string chiave in Chiavibooldoppiofnz())
        {
            if (ambitoid == 0) valoribool[chiave] = Valoregeneralboolfnz(chiave);
            else
            {
                personalizza[chiave] = Impostazioni.Personalizzatafnz(chiave, ambitoid);
                valoribool[chiave] = Impostazioni.Leggibooldoppiofnz(chiave, Valoregeneralboolfnz(chiave), ambitoid);
            }
        }
    }

    // Per un account scrive come personalizzazione ogni voce spuntata e toglie la personalizzazione
    // delle voci non spuntate. Senza ambito non c'e' nessun account, quindi non fa niente.
    internal static void Salvadoppiolivellofnz(long ambitoid, Dictionary<string, int> valoriint, Dictionary<string, bool> valoribool, Dictionary<string, bool> personalizza)
    {
        if (ambitoid == 0) return;
        foreach (string chiave in Chiaviintdoppiofnz())
        {
            // GetValueOrDefault makes a key missing from personalizza count as not customized, so
            // its override is removed. A customized key missing from valoriint is saved with the
            // general value.
            if (personalizza.GetValueOrDefault(chiave)) Impostazioni.Salvaoverrideintfnz(chiave, valoriint.GetValueOrDefault(chiave, Valoregeneralintfnz(chiave)), ambitoid);
            else Impostazioni.Toglioverridefnz(chiave, ambitoid);
        }
        foreach (string chiave in Chiavibooldoppiofnz())
        {
            // Same rule as the integer loop: only a true flag keeps an override, anything else
            // removes it.
            if (personalizza.GetValueOrDefault(chiave)) Impostazioni.Salvaoverrideboolfnz(chiave, valoribool.GetValueOrDefault(chiave, Valoregeneralboolfnz(chiave)), ambitoid);
            else Impostazioni.Toglioverridefnz(chiave, ambitoid);
        }
    }

    // Costruisce i quattro gruppi a fisarmonica della pagina, in modalita' generale o account.
    // Restituisce anche quanti gruppi corrispondono alla ricerca, se una ricerca e' attiva.
    internal static (Control contenitore, int trovati) Costruiscisezionefnz(
        FormPrincipale host, long ambitoid, string? gruppoaperto, Action<string> commutagruppofnz,
        Dictionary<string, int> valoriint, Dictionary<string, bool> valoribool, Dictionary<string, bool> personalizza,
        Action ridisegnafnz, string? ricerca)
    {
        // Collects the rows of the page in display order. The mode heading comes first, then each
        // group that passes the search.
        List<Control> righefiltrate = new();
        int trovati = 0;

        righefiltrate.Add(Componenti.Creaetichettafnz(
            ambitoid == 0 ? "Valori generali (validi per tutti gli account senza personalizzazione)" : "Valori per questo account",
            dock: DockStyle.Top, padding: new Padding(0, 10, 0, 6)));

        // Aggiunge un gruppo alla lista soltanto se soddisfa la ricerca. Con una ricerca attiva il gruppo
        // si conta ed e' aperto; altrimenti e' aperto solo il gruppo indicato da gruppoaperto.
        void Aggiungigruppo(string titolo, string parolechiave, string chiave, Func<Control> costruiscicontenuto)
        {
            // The search is matched against the title plus the keyword string. Words that appear
            // only inside the keywords can therefore still find a group.
            if (!Componenti.Corrispondericercafnz(ricerca, titolo + " " + parolechiave)) return;

            if (!string.IsNullOrWhiteSpace(ricerca)) trovati++;
            bool aperto = !string.IsNullOrWhiteSpace(ricerca) ? true : gruppoaperto == chiave;
            // A click only reports the group key through commutagruppofnz. This method keeps no
            // open state of its own; it relies on the caller passing the key back as gruppoaperto
            // on the next build.
            righefiltrate.Add(Componenti.Creagruppofisarmonicafnz(titolo, default, aperto, () => commutagruppofnz(chiave), costruiscicontenuto));
        }

        // An empty box stores 0, and text that does not parse leaves the previous value unchanged.
        // For example, "12" stores 12 and "12a" keeps the old number. Unlike the numeric
        // selectors, this field does not call ridisegnafnz.
        Control Campoint(string chiave) => Componenti.Creacampotestofnz(
            Etichettadoppiofnz(chiave), valoriint.GetValueOrDefault(chiave, 0).ToString(),
            v => { if (v.Length == 0) valoriint[chiave] = 0; else if (int.TryParse(v, out int n)) valoriint[chiave] = n; },
            false, true, null);

        // If the key is missing from the working copy, the selector starts at 90. Each change
        // stores the new value and then redraws the page.
        Control Selettoregiorni() => Componenti.Creaselettorenumericofnz(
            Etichettadoppiofnz("giornicopia"), valoriint.GetValueOrDefault("giornicopia", 90), 7, 3650, 30, "giorni", true,
            v => { valoriint["giornicopia"] = v; ridisegnafnz(); });

        // Same pattern as the days selector, starting at 500 when the key is missing.
        Control Selettoremb() => Componenti.Creaselettorenumericofnz(
            Etichettadoppiofnz("mbmassimi"), valoriint.GetValueOrDefault("mbmassimi", 500), 50, 20000, 50, "MB", true,
            v => { valoriint["mbmassimi"] = v; ridisegnafnz(); });

        // Same pattern again, starting at 200 when the key is missing.
        Control Selettoremessaggi() => Componenti.Creaselettorenumericofnz(
            Etichettadoppiofnz("massimomessaggi"), valoriint.GetValueOrDefault("massimomessaggi", 200), 50, 5000, 50, "mail", true,
            v => { valoriint["massimomessaggi"] = v; ridisegnafnz(); });

        // Clicking flips the stored boolean in place. The page is not redrawn.
        Control Opzioneaspunta(string chiave) => Componenti.Creaopzioneaspuntafnz(
            valoribool.GetValueOrDefault(chiave, false), Etichettadoppiofnz(chiave), () => { valoribool[chiave] = !valoribool[chiave]; }, true);

        // Same pattern as the other selectors, starting at 10 when the key is missing.
        Control Selettoresogliamb() => Componenti.Creaselettorenumericofnz(
            Etichettadoppiofnz("verificasogliamb"), valoriint.GetValueOrDefault("verificasogliamb", 10), 1, 500, 1, "MB", true,
            v => { valoriint["verificasogliamb"] = v; ridisegnafnz(); });

        // In account mode the field is wrapped with a customization switch. Toggling the switch
        // stores the flag in personalizza and redraws the page. In general mode the bare field is
        // returned with no switch.
        Control ControlloDoppioLivello(string chiave, Func<Control> campo)
        {
            return ambitoid != 0
                ? Componenti.Creacontrollodoppiolivellofnz(Etichettadoppiofnz(chiave), personalizza.GetValueOrDefault(chiave, false), nuovoValore =>
                    {
                        personalizza[chiave] = nuovoValore;
                        ridisegnafnz();
                    }, campo)
                : campo();
        }

        // Chiede conferma e scarica per intero ogni cartella sincronizzata dell'account.
        void Scaricapostastoricafnz()
        {
            // If no account matches ambitoid, the method returns before asking for confirmation.
            var archivio = ArchivioAccesso.Archiviofnz();
            var conto = archivio.Contoperidfnz(ambitoid);
            if (conto == null) return;
            Componenti.Mostradialogoconfermafnz(host, "Scarica tutta la posta storica",
                "Scaricare TUTTI i messaggi di ogni cartella sincronizzata di " + conto.Indirizzo + ", oltre il limite impostato? Puo' richiedere tempo e consumare dati.",
                "Scarica", () => AzioniMessaggio.Lanciasicurofnz("ImpostazioniScaricastoricofnz", async () =>
                {
                    List<Cartella> cartelle = archivio.Elencacartellefnz(ambitoid);
                    // Folders of type "TUTTI" are skipped. Every other folder is included when the
                    // account syncs all folders; otherwise only folders marked Attivasync are
                    // included. Each folder is awaited in turn, so downloads run one after
                    // another.
                    foreach (Cartella cartella in cartelle.Where(c => c.Tipo != "TUTTI" && (conto.Sincronizzatuttecartelle || c.Attivasync)))
                        await Sincronizzazione.Scaricacartellacompletafnz(ambitoid, cartella.Id);
                }));
        }

        // Cos'e' allegato troppo grosso, per tipo di provider
        Aggiungigruppo("Limite allegati predefinito", "usato se il server non dichiara il limite soglia gmail outlook libero altri provider",
            "allegati", () =>
            {
                // Starts with a muted note, then two rows with two provider thresholds each.
                List<Control> righe = new();
                righe.Add(Componenti.Creaetichettafnz("Usato se il server non dichiara il limite", dock: DockStyle.Top, colore: Tema.Glocoloretestoattenuato));
                righe.Add(Componenti.Creacoppiacampifnz(() => ControlloDoppioLivello("sogliagmail", () => Campoint("sogliagmail")), () => ControlloDoppioLivello("sogliaoutlook", () => Campoint("sogliaoutlook"))));
                righe.Add(Componenti.Creacoppiacampifnz(() => ControlloDoppioLivello("sogliolibero", () => Campoint("sogliolibero")), () => ControlloDoppioLivello("sogliaaltri", () => Campoint("sogliaaltri"))));
                return Componenti.Creacolonnafnz(righe);
            });

        // Quanto della posta tenere copiata sul disco
        Aggiungigruppo("Copia locale delle mail", "giorni copia mb massimi massimo messaggi per cartella carica corpo automaticamente scarica tutta posta storica", "copia", () =>
        {
            // The days and size selectors share a row, as do the message limit and the automatic
            // body option.
            List<Control> righe = new()
            {
                Componenti.Creacoppiacampifnz(() => ControlloDoppioLivello("giornicopia", Selettoregiorni), () => ControlloDoppioLivello("mbmassimi", Selettoremb)),
                Componenti.Creacoppiacampifnz(() => ControlloDoppioLivello("massimomessaggi", Selettoremessaggi), () => ControlloDoppioLivello("corpoauto", () => Opzioneaspunta("corpoauto"))),
            };
            // The button appears only in account mode, because the download works on the account
            // chosen by ambitoid.
            if (ambitoid != 0) righe.Add(Componenti.Creapulsantetestofnz("Scarica tutta la posta storica di questo account", Tema.Glocoloreaccento, Scaricapostastoricafnz));
            return Componenti.Creacolonnafnz(righe);
        });

        // Come si presenta il messaggio
        Aggiungigruppo("Visualizzazione mail", "mostra immagini remote righe anteprima lista", "visualizzazione", () =>
            Componenti.Creacoppiacampifnz(() => ControlloDoppioLivello("mostraimmagini", () => Opzioneaspunta("mostraimmagini")), () => ControlloDoppioLivello("righeanteprima", () => Campoint("righeanteprima"))));

        // Verifica del mittente
        Aggiungigruppo("Sicurezza del mittente", "verifica spf dkim dmarc mittenti fidati aggiuntivi domini", "sicurezzamittente", () =>
        {
            List<Control> righe = new();
            righe.Add(Componenti.Creaetichettafnz("Verifica SPF, DKIM e DMARC di chi invia le mail", dock: DockStyle.Top, colore: Tema.Glocoloretestoattenuato));
            // Both verification options sit in one row; the size threshold follows on its own row.
            righe.Add(Componenti.Creacoppiacampifnz(() => ControlloDoppioLivello("verificaattiva", () => Opzioneaspunta("verificaattiva")), () => ControlloDoppioLivello("verificamodobauto", () => Opzioneaspunta("verificamodobauto"))));
            righe.Add(ControlloDoppioLivello("verificasogliamb", Selettoresogliamb));
            // The trusted senders field exists only in general mode. It writes straight to
            // Impostazioni on every change instead of going through the working dictionaries, so
            // Salvadoppiolivellofnz never touches it.
            if (ambitoid == 0) righe.Add(Componenti.Creacampotestofnz("Mittenti fidati aggiuntivi (domini separati da virgola)", Impostazioni.Glomittentifidati, v => Impostazioni.Glomittentifidati = v, false, false, null));
            return Componenti.Creacolonnafnz(righe);
        });

        // trovati grows only while a search is active, so without a search it is always 0.
        return (Componenti.Creacolonnafnz(righefiltrate), trovati);
    }
}
