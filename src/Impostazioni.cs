using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PrileRix;

/// <summary>
/// Impostazioni dell'app: una mappa chiave→testo salvata in un solo file JSON piatto nella cartella dei dati,
/// copiata nei campi Glo all'avvio. Le personalizzazioni per account stanno nella stessa mappa sotto
/// chiave + "_conto" + id.
/// </summary>
internal static class Impostazioni
{
    internal static string Glourlcrealink = "";
    internal static string Glofirmagenerale = "";
    internal static string Glosuoneriagenerale = "";
    internal static string Glomodalitapulsanti = "iconaetesto";
    internal static string Glordineazionilettura = "";
    internal static string Glordineazionilista = "";
    internal static string Glopulsantidirettilettura = "rispondi,rispondiatutti,inoltra,elimina";
    internal static string Glopulsantidirettilista = "elimina,stampa,spam,contrassegna,letto";
    internal static string Glomittentifidati = "";
    internal static bool Glorichiedeconfermaelimina = true;
    internal static bool Glonotifichepushattive = true;
    internal static bool Glopulsantechiusuraminimizza = false;
    internal static bool Glotemachiaro = false;
    internal static bool Gloinviodifferitoattivo = true;
    internal static bool Gloanalisilinkattiva = true;
    internal static bool Gloanalisiallegatiattiva = true;
    internal static bool Gloregoleattive = true;
    internal static bool Gloarchivioillimitatoattivo = false;
    internal static bool Glocifraturaattiva = true;
    internal static bool Glocorpoautomatico = true;
    internal static bool Glomostraimmagini = false;
    internal static bool Gloverificamittenteattiva = true;
    internal static bool Gloverificamodobautomatica = false;
    internal static int Glodurataavvisoannullaeliminazionesec = 5;
    internal static int Glonumerosuggerimentiindirizzi = 3;
    internal static int Gloinviodifferitosogliaritardomin = 60;
    internal static int Gloinviodifferitotentativi = 3;
    internal static int Gloinviodifferitointervallotentativimin = 5;
    internal static int Gloperiodoconservazionecestitogiorni = 30;
    internal static int Glocifraturapasswordmemoriasec = 300;
    internal static int Glocifraturapreavvisoscadenzagiorni = 14;
    internal static int Glocifraturafiduciapredefinita = 0;
    internal static int Glosogliagmail = 25;
    internal static int Glosoglieoutlook = 20;
    internal static int Glosoglielibero = 25;
    internal static int Glosoglialtri = 10;
    internal static int Glogiornicopialocale = 90;
    internal static int Glombmassimilocali = 500;
    internal static int Glomassimomessaggipercartella = 200;
    internal static int Glorigheanteprima = 2;
    internal static int Gloverificasogliamb = 10;
    internal static long Glointervallobattitominuti = 5;
    internal static long Glointervallosorveglianzaminuti = 15;
    internal static long Glosogliabattitofermominuti = 20;

    // Le voci a doppio livello si salvano sotto le chiavi di ImpostazioniDoppioLivello, gli ordini delle azioni
    // per intero; le altre sotto il nome del campo senza "Glo".
    private static readonly Dictionary<string, string> Glochiavidoppie = new()
    {
        ["Glosoglieoutlook"] = "sogliaoutlook", ["Glosoglielibero"] = "sogliolibero", ["Glosoglialtri"] = "sogliaaltri",
        ["Glogiornicopialocale"] = "giornicopia", ["Glombmassimilocali"] = "mbmassimi", ["Glomassimomessaggipercartella"] = "massimomessaggi",
        ["Glocorpoautomatico"] = "corpoauto", ["Gloverificamittenteattiva"] = "verificaattiva", ["Gloverificamodobautomatica"] = "verificamodobauto",
        ["Glordineazionilettura"] = "ordineazionilettura", ["Glordineazionilista"] = "ordineazionilista",
    };

    private static Dictionary<string, string>? Gloproprieta;
    private static readonly object Glolucchetto = new();

    private static string Percorsofilefnz() => Path.Combine(Archivio.Cartelladatifnz(), "impostazioni.json");

    /// <summary>Ogni campo salvato con la sua chiave, compresi i due tentativi tenuti in Sincronizzazione.</summary>
    private static IEnumerable<(string chiave, FieldInfo campo)> Campifnz()
    {
        foreach (FieldInfo campo in typeof(Impostazioni).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
            if (campo.Name.StartsWith("Glo") && !campo.IsInitOnly && campo.FieldType != typeof(Dictionary<string, string>))
                yield return (Glochiavidoppie.TryGetValue(campo.Name, out string chiave) ? chiave : campo.Name.Substring(3).ToLowerInvariant(), campo);
        yield return ("tentativiblocco", typeof(Sincronizzazione).GetField(nameof(Sincronizzazione.Glotentativiblocco), BindingFlags.Static | BindingFlags.NonPublic)!);
        yield return ("girisyncfallitimassimi", typeof(Sincronizzazione).GetField(nameof(Sincronizzazione.Glogirisyncfallitimassimi), BindingFlags.Static | BindingFlags.NonPublic)!);
    }

    /// <summary>La mappa viva delle proprieta', letta dal file al primo uso; i chiamanti la cambiano sul posto.</summary>
    internal static Dictionary<string, string> Proprietafnz()
    {
        lock (Glolucchetto)
        {
            if (Gloproprieta != null) return Gloproprieta;
            Gloproprieta = new Dictionary<string, string>();
            try
            {
                if (File.Exists(Percorsofilefnz()))
                    Gloproprieta = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Percorsofilefnz(), Encoding.UTF8)) ?? Gloproprieta;
            }
            catch (Exception e)
            {
                Credenziali.Registralogfnz("Proprietafnz", "lettura impostazioni", "errore", e.GetType().Name);
            }
            return Gloproprieta;
        }
    }

    /// <summary>Scrive tutta la mappa su un file di appoggio e lo sposta sul vecchio, come il log.</summary>
    internal static void Salvaproprietafnz()
    {
        lock (Glolucchetto)
        {
            string filetemp = Percorsofilefnz() + ".tmp";
            File.WriteAllText(filetemp, JsonSerializer.Serialize(Proprietafnz(), new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
            File.Move(filetemp, Percorsofilefnz(), true);
        }
    }

    /// <summary>Copia la mappa nei campi; una chiave assente o illeggibile lascia il valore che c'era.</summary>
    internal static void Caricaimpostazionifnz()
    {
        var mappa = Proprietafnz();
        foreach (var (chiave, campo) in Campifnz())
        {
            if (!mappa.TryGetValue(chiave, out string testo)) continue;
            try { campo.SetValue(null, Convert.ChangeType(testo, campo.FieldType, CultureInfo.InvariantCulture)); }
            catch (Exception) { }
        }
    }

    /// <summary>Chi applica subito le impostazioni salvate (la finestra: gli intervalli del lavoro di fondo).</summary>
    internal static event Action? Alsalvataggio;

    internal static void Salvaimpostazionifnz()
    {
        var mappa = Proprietafnz();
        foreach (var (chiave, campo) in Campifnz())
            mappa[chiave] = Convert.ToString(campo.GetValue(null), CultureInfo.InvariantCulture) ?? "";
        Salvaproprietafnz();
        Alsalvataggio?.Invoke();
    }

    private static string Chiavecontofnz(string chiave, long contoid) => chiave + BackupEsportazione.Glosuffissoconto + contoid;

    internal static int Leggiintdoppiofnz(string chiave, int generale, long contoid) =>
        Proprietafnz().TryGetValue(Chiavecontofnz(chiave, contoid), out string testo) && int.TryParse(testo, out int valore) ? valore : generale;

    internal static bool Leggibooldoppiofnz(string chiave, bool generale, long contoid) =>
        Proprietafnz().TryGetValue(Chiavecontofnz(chiave, contoid), out string testo) && bool.TryParse(testo, out bool valore) ? valore : generale;

    internal static bool Personalizzatafnz(string chiave, long contoid) => Proprietafnz().ContainsKey(Chiavecontofnz(chiave, contoid));

    internal static void Salvaoverrideintfnz(string chiave, int valore, long contoid)
    {
        Proprietafnz()[Chiavecontofnz(chiave, contoid)] = valore.ToString(CultureInfo.InvariantCulture);
        Salvaproprietafnz();
    }

    internal static void Salvaoverrideboolfnz(string chiave, bool valore, long contoid)
    {
        Proprietafnz()[Chiavecontofnz(chiave, contoid)] = valore.ToString(CultureInfo.InvariantCulture);
        Salvaproprietafnz();
    }

    internal static void Toglioverridefnz(string chiave, long contoid)
    {
        if (Proprietafnz().Remove(Chiavecontofnz(chiave, contoid))) Salvaproprietafnz();
    }

    /// <summary>Azioni della barra di lettura, nell'ordine predefinito.</summary>
    internal static List<string> Chiaviazioniletturafnz() => new() { "rispondi", "rispondiatutti", "inoltra", "elimina", "sposta", "contrassegna", "letto", "spam", "stampa", "sorgente", "esportaeml" };

    /// <summary>Azioni della barra di selezione multipla della lista.</summary>
    internal static List<string> Chiaviazionilistafnz() => new() { "elimina", "stampa", "spam", "contrassegna", "letto" };

    /// <summary>
    /// Ordine salvato: solo chiavi valide e senza doppioni, poi le valide mancanti nell'ordine predefinito, cosi'
    /// un'impostazione vuota da' l'ordine predefinito.
    /// </summary>
    internal static List<string> Analizzaordinefnz(string csv, List<string> chiavivalide)
    {
        var ordine = new List<string>();
        foreach (string chiave in (csv ?? "").Split(',').Select(x => x.Trim()))
            if (chiavivalide.Contains(chiave) && !ordine.Contains(chiave)) ordine.Add(chiave);
        ordine.AddRange(chiavivalide.Where(c => !ordine.Contains(c)));
        return ordine;
    }

    /// <summary>Ripulisce l'URL di CreaLink (spazi, schema mancante); dice anche se lo ha cambiato.</summary>
    internal static (string, bool) Correggiurlfnz(string url)
    {
        string corretto = (url ?? "").Trim();
        if (corretto.Length > 0 && !Regex.IsMatch(corretto, "^[a-zA-Z][a-zA-Z0-9+.-]*://")) corretto = "https://" + corretto;
        return (corretto, corretto != (url ?? ""));
    }

    /// <summary>Vero se il testo contiene un link del servizio CreaLink (stesso host di Glourlcrealink).</summary>
    internal static bool Eunlinkcrealinkfnz(string testo) => Linkcrealinkfnz(testo).Count > 0;

    internal static List<string> Linkcrealinkfnz(string testo)
    {
        var link = new List<string>();
        if (!Uri.TryCreate(Glourlcrealink, UriKind.Absolute, out Uri? servizio)) return link;
        foreach (Match trovato in Regex.Matches(testo ?? "", @"https?://[^\s<>""']+"))
            if (Uri.TryCreate(trovato.Value, UriKind.Absolute, out Uri? indirizzo) && string.Equals(indirizzo.Host, servizio.Host, StringComparison.OrdinalIgnoreCase))
                link.Add(trovato.Value);
        return link;
    }
}
