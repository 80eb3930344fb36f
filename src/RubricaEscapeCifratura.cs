using System.Security.Cryptography;
using System.Text;

namespace PrileRix;

/// Cifratura DPAPI delle credenziali, riconoscibile dal marcatore "DPAPI:"; i valori senza marcatore
/// vengono restituiti invariati in decifratura.
internal static class CifraturaCredenziali
{
    internal const string Glomarcatoredpapi = "DPAPI:";

    /// <summary>
    /// The CurrentUser scope with no extra entropy means only the same Windows user can decrypt the
    /// value.
    /// </summary>
    private static string Dpapicifrafnz(string testo) => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(testo), null, DataProtectionScope.CurrentUser));

    private static string Dpapidecifrafnz(string testo)
    {
        var chiaro = ProtectedData.Unprotect(Convert.FromBase64String(testo), null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(chiaro);
    }

    /// Cifra una credenziale con DPAPI aggiungendo il marcatore; se già cifrata, vuota o in caso di errore la restituisce invariata.
    internal static string Cifracredenzialefnz(string testo)
    {
        // Empty and already marked values come back unchanged, so calling it twice never wraps a
        // value in two layers.
        if (string.IsNullOrEmpty(testo) || testo.StartsWith(Glomarcatoredpapi, StringComparison.Ordinal))
            return testo;
        try
        {
            return Glomarcatoredpapi + Dpapicifrafnz(testo);
        }
        catch (Exception ec)
        {
            Credenziali.Registralogfnz("Cifracredenzialefnz", "cifratura DPAPI credenziale", "warn", ec.GetType().Name);
            // If encryption fails the plain text is returned, so callers may still store an
            // unmarked value.
            return testo;
        }
    }

    /// Decifra una credenziale con marcatore DPAPI; senza marcatore la restituisce invariata, in caso di errore vuota.
    internal static string Decifracredenzialefnz(string testo)
    {
        if (string.IsNullOrEmpty(testo))
            return testo;
        // Values without the marker are treated as legacy plain text and returned unchanged.
        if (!testo.StartsWith(Glomarcatoredpapi, StringComparison.Ordinal))
            return testo;
        try
        {
            return Dpapidecifrafnz(testo.Substring(Glomarcatoredpapi.Length));
        }
        catch (Exception ed)
        {
            Credenziali.Registralogfnz("Decifracredenzialefnz", "decifratura DPAPI credenziale", "errore", ed.GetType().Name);
            // Bad Base64 or a value protected by another user makes an empty string, not an
            // exception.
            return "";
        }
    }

    /// Migra i segreti degli account già presenti in archivio cifrandoli con DPAPI, senza toccare quelli già cifrati.
    internal static void Migrasegretiaccountfnz()
    {
        var archivio = ArchivioAccesso.Archiviofnz();
        foreach (var account in archivio.Elencacontifnz())
        {
            var modificato = false;
            // The flag is set only for fields that are not empty and not yet marked, so accounts
            // that need no change are not saved again.
            string Migracampofnz(string valore)
            {
                if (string.IsNullOrEmpty(valore) || valore.StartsWith(Glomarcatoredpapi, StringComparison.Ordinal)) return valore;
                modificato = true;
                return Cifracredenzialefnz(valore);
            }
            account.Passwordcifrata = Migracampofnz(account.Passwordcifrata);
            account.Tokenaccessocifrato = Migracampofnz(account.Tokenaccessocifrato);
            account.Tokenrefreshcifrato = Migracampofnz(account.Tokenrefreshcifrato);
            account.Tokenaccessografocifrato = Migracampofnz(account.Tokenaccessografocifrato);
            account.Tokenrefreshgrafocifrato = Migracampofnz(account.Tokenrefreshgrafocifrato);
            if (modificato) archivio.Salvacontofnz(account);
        }
    }

    /// Installa le delegate di cifratura nel contratto di archiviazione e migra le credenziali esistenti.
    internal static void Inizializzacifraturacredenzialifnz()
    {
        // The hooks are set before the migration so that later storage calls already encrypt and
        // decrypt.
        CifraturaAggancio.Glocifrafnz = Cifracredenzialefnz;
        CifraturaAggancio.Glodecifrafnz = Decifracredenzialefnz;
        Migrasegretiaccountfnz();
    }
}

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
