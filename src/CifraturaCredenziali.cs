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
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(testo), null, DataProtectionScope.CurrentUser));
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
