namespace PrileRix;

/// Rubrica locale: indirizzi normalizzati raccolti dai messaggi e salvati nell'archivio.
internal static class Rubrica
{
    /// <summary>
    /// The domain must contain a dot and end in at least two letters; display names and angle
    /// brackets do not match, so the address must be extracted first.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Glomodelloindirizzo = new("^[A-Za-z0-9._%+'-]+@[A-Za-z0-9.-]+\\.[A-Za-z]{2,}$", System.Text.RegularExpressions.RegexOptions.Compiled);

    internal static bool Indirizzovalidofnz(string indirizzo) => Glomodelloindirizzo.IsMatch(indirizzo.Trim());

    /// Estrae da un contatto nella forma "Nome <indirizzo>" il solo indirizzo, altrimenti lo restituisce intero.
    internal static string Soloindirizzofnz(string testo)
    {
        var inizio = testo.LastIndexOf('<');
        var fine = testo.LastIndexOf('>');
        if (inizio >= 0 && fine > inizio)
            return testo.Substring(inizio + 1, fine - inizio - 1).Trim();
        return testo.Trim();
    }

    /// Estrae il nome visualizzato da "Nome <indirizzo>", senza le virgolette, oppure stringa vuota.
    internal static string Nomedaindirizzofnz(string testo)
    {
        var inizio = testo.LastIndexOf('<');
        if (inizio > 0)
            return testo.Substring(0, inizio).Trim().Trim('"');
        return "";
    }

    /// Separa una lista di destinatari nei singoli contatti, dividendo su virgole, punto e virgola e a capo.
    internal static List<string> Separaindirizzifnz(string testo)
    {
        var risultato = new List<string>();
        foreach (var parte in testo.Split([',', ';', '\n']))
        {
            var pulito = parte.Trim();
            if (pulito.Length > 0)
                risultato.Add(pulito);
        }
        return risultato;
    }

    /// Raccoglie i contatti da mittente, destinatari e copia presenti nel messaggio, escluso l'indirizzo dell'account.
    internal static void Estraicontattidamessaggiofnz(Messaggio m, Account a)
    {
        try
        {
            var archivio = ArchivioAccesso.Archiviofnz();
            // Both sides are lowercased and trimmed so that the account's own address is skipped
            // regardless of case.
            var proprio = a.Indirizzo.ToLowerInvariant().Trim();
            foreach (var sorgente in new[] { m.Mittente, m.Destinatari, m.Cc })
            {
                if (string.IsNullOrEmpty(sorgente)) continue;
                foreach (var contatto in Separaindirizzifnz(sorgente))
                {
                    var indirizzo = Soloindirizzofnz(contatto).ToLowerInvariant().Trim();
                    if (indirizzo.Length == 0 || !Indirizzovalidofnz(indirizzo) || indirizzo == proprio) continue;
                    // Names are taken from the original piece, while the address is the lowercased
                    // one.
                    archivio.Salvaorecuperacontattofnz(indirizzo, Nomedaindirizzofnz(contatto), "locale", a.Id);
                }
            }
        }
        catch (Exception em) { Credenziali.Registralogfnz("Estraicontattidamessaggiofnz", "raccolta contatti da messaggio", "warn", em.GetType().Name); }
    }
}
