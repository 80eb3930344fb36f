/*
 * Turns the current row of a Microsoft.Data.Sqlite reader into Account, Cartella, Messaggio,
 * IdFlagLocale, AzionePendente, ChiaveCritto and Contatto objects. Most builders look up columns
 * by name through the private helpers, which replace NULL with "", 0, false or an empty array. The
 * caller's query must therefore select every named column, and the reader must already sit on a
 * row. The two message body columns are optional, and Contatto is read by position, so its column
 * order is fixed.
 */
namespace PrileRix;

/// <summary>
/// Lettori per-colonna dei record letti dall'archivio: convertono il valore
/// NULL nel valore vuoto appropriato (stringa vuota, 0 o array vuoto).
/// </summary>
internal static class ArchivioAccessoCampi
{
    // Lettore per-colonna: stringa vuota al posto di NULL.
    private static string Testocolfnz(Microsoft.Data.Sqlite.SqliteDataReader c, string nome)
    {
        // GetOrdinal resolves the name each call, so a column missing from the result makes this
        // fail rather than return "".
        var i = c.GetOrdinal(nome);
        return c.IsDBNull(i) ? "" : c.GetString(i);
    }

    /// <summary>
    /// An integer column with NULL reads as 0, so an absent count, port or timestamp looks like
    /// zero to callers.
    /// </summary>
    private static long Numerocolfnz(Microsoft.Data.Sqlite.SqliteDataReader c, string nome)
    {
        var i = c.GetOrdinal(nome);
        return c.IsDBNull(i) ? 0 : c.GetInt64(i);
    }

    /// <summary>
    /// Only a stored value of exactly 1 is true; 0, NULL and any other number such as 2 or -1 all
    /// map to false.
    /// </summary>
    private static bool Boolcolfnz(Microsoft.Data.Sqlite.SqliteDataReader c, string nome) =>
        Numerocolfnz(c, nome) == 1;

    // Restituisce il testo solo se la colonna esiste nel risultato;
    // altrimenti stringa vuota.
    private static string Testocolseesistefnz(Microsoft.Data.Sqlite.SqliteDataReader c, string nome)
    {
        // The scan compares names without regard to case and stops at the first match, so a query
        // that leaves the body columns out still maps to a Messaggio with empty bodies.
        for (int i = 0; i < c.FieldCount; i++)
            if (string.Equals(c.GetName(i), nome, StringComparison.OrdinalIgnoreCase))
                return Testocolfnz(c, nome);
        return "";
    }

    /// <summary>
    /// When tipoaccesso is NULL or empty it becomes "password", and an empty cifraturastandard
    /// becomes MotoreCifratura.Glostandardnessuno. The int fields are narrowed from the stored
    /// 64-bit value.
    /// </summary>
    internal static Account Accountdacursorefnz(Microsoft.Data.Sqlite.SqliteDataReader c) => new()
    {
        Id = Numerocolfnz(c, "id"),
        Nome = Testocolfnz(c, "nome"),
        Indirizzo = Testocolfnz(c, "indirizzo"),
        Imaphost = Testocolfnz(c, "imaphost"),
        Imapporta = (int)Numerocolfnz(c, "imapporta"),
        Imapsicurezza = Testocolfnz(c, "imapsicurezza"),
        Smtphost = Testocolfnz(c, "smtphost"),
        Smtpporta = (int)Numerocolfnz(c, "smtpporta"),
        Smtpsicurezza = Testocolfnz(c, "smtpsicurezza"),
        Utente = Testocolfnz(c, "utente"),
        Passwordcifrata = Testocolfnz(c, "passwordcifrata"),
        Firma = Testocolfnz(c, "firma"),
        Notifiche = (int)Numerocolfnz(c, "notifiche"),
        Limiteallegati = Numerocolfnz(c, "limiteallegati"),
        Salvainviata = Boolcolfnz(c, "salvainviata"),
        Suoneriauri = Testocolfnz(c, "suoneriauri"),
        Colore = (int)Numerocolfnz(c, "colore"),
        Sincronizzatuttecartelle = Boolcolfnz(c, "sincronizzatuttecartelle"),
        Tipoaccesso = string.IsNullOrEmpty(Testocolfnz(c, "tipoaccesso")) ? "password" : Testocolfnz(c, "tipoaccesso"),
        Tokenaccessocifrato = Testocolfnz(c, "tokenaccessocifrato"),
        Tokenrefreshcifrato = Testocolfnz(c, "tokenrefreshcifrato"),
        Tokenscadenza = Numerocolfnz(c, "tokenscadenza"),
        Ordine = (int)Numerocolfnz(c, "ordine"),
        Tokenaccessografocifrato = Testocolfnz(c, "tokenaccessografocifrato"),
        Tokenrefreshgrafocifrato = Testocolfnz(c, "tokenrefreshgrafocifrato"),
        Tokenscadenzagrafo = Numerocolfnz(c, "tokenscadenzagrafo"),
        Cifraturastandard = string.IsNullOrEmpty(Testocolfnz(c, "cifraturastandard")) ? MotoreCifratura.Glostandardnessuno : Testocolfnz(c, "cifraturastandard"),
        Cifraturafirmaauto = (int)Numerocolfnz(c, "cifraturafirmaauto"),
        Cifraturacifraauto = (int)Numerocolfnz(c, "cifraturacifraauto"),
        Cifraturachiaveid = Testocolfnz(c, "cifraturachiaveid"),
    };

    /// <summary>
    /// Every Cartella column is required here; none goes through the tolerant lookup.
    /// </summary>
    internal static Cartella Cartelladacursorefnz(Microsoft.Data.Sqlite.SqliteDataReader c) => new()
    {
        Id = Numerocolfnz(c, "id"),
        Contoid = Numerocolfnz(c, "contoid"),
        Nome = Testocolfnz(c, "nome"),
        Nomevisibile = Testocolfnz(c, "nomevisibile"),
        Tipo = Testocolfnz(c, "tipo"),
        Uidvalidity = Numerocolfnz(c, "uidvalidity"),
        Ultimouid = Numerocolfnz(c, "ultimouid"),
        Attivasync = Boolcolfnz(c, "attivasync"),
        Totaleserver = Numerocolfnz(c, "totaleserver"),
    };

    /// <summary>
    /// Corpotesto and Corpohtml are the only fields read with the existence check; all other
    /// columns must be present in the query.
    /// </summary>
    internal static Messaggio Messaggiodacursorefnz(Microsoft.Data.Sqlite.SqliteDataReader c) => new()
    {
        Id = Numerocolfnz(c, "id"),
        Contoid = Numerocolfnz(c, "contoid"),
        Cartellaid = Numerocolfnz(c, "cartellaid"),
        Uid = Numerocolfnz(c, "uid"),
        Messageid = Testocolfnz(c, "messageid"),
        Mittente = Testocolfnz(c, "mittente"),
        Destinatari = Testocolfnz(c, "destinatari"),
        Cc = Testocolfnz(c, "cc"),
        Oggetto = Testocolfnz(c, "oggetto"),
        Dataora = Numerocolfnz(c, "dataora"),
        Letto = Boolcolfnz(c, "letto"),
        Contrassegnato = Boolcolfnz(c, "contrassegnato"),
        Conallegati = Boolcolfnz(c, "conallegati"),
        Anteprima = Testocolfnz(c, "anteprima"),
        Corpotesto = Testocolseesistefnz(c, "corpotesto"),
        Corpohtml = Testocolseesistefnz(c, "corpohtml"),
        Scaricato = Boolcolfnz(c, "scaricato"),
        Dimensione = Numerocolfnz(c, "dimensione"),
    };

    /// <summary>
    /// Only id, uid and the two flags are read, so a query selecting just these four columns is
    /// enough.
    /// </summary>
    internal static IdFlagLocale Idflaglocaledacursorefnz(Microsoft.Data.Sqlite.SqliteDataReader c) => new()
    {
        Id = Numerocolfnz(c, "id"),
        Uid = Numerocolfnz(c, "uid"),
        Letto = Boolcolfnz(c, "letto"),
        Contrassegnato = Boolcolfnz(c, "contrassegnato"),
    };

    /// <summary>
    /// Valore uses the 1-means-true rule, so any other stored number reads as false.
    /// </summary>
    internal static AzionePendente Azionependentedacursorefnz(Microsoft.Data.Sqlite.SqliteDataReader c) => new()
    {
        Id = Numerocolfnz(c, "id"),
        Contoid = Numerocolfnz(c, "contoid"),
        Cartellaid = Numerocolfnz(c, "cartellaid"),
        Uid = Numerocolfnz(c, "uid"),
        Tipo = Testocolfnz(c, "tipo"),
        Destinazionenome = Testocolfnz(c, "destinazionenome"),
        Valore = Boolcolfnz(c, "valore"),
        Creazione = Numerocolfnz(c, "creazione"),
        Messaggioid = Numerocolfnz(c, "messaggioid"),
    };

    internal static ChiaveCritto Chiavedacursorefnz(Microsoft.Data.Sqlite.SqliteDataReader c)
    {
        var i = c.GetOrdinal("materialecifrato");
        // The blob is fetched with GetValue and cast to byte[]; a NULL gives an empty array, so
        // Materialecifrato is never null.
        byte[] materiale = c.IsDBNull(i) ? Array.Empty<byte>() : (byte[])c.GetValue(i);
        return new()
        {
            Id = Numerocolfnz(c, "id"),
            Tipo = Testocolfnz(c, "tipo"),
            Impronta = Testocolfnz(c, "impronta"),
            Nome = Testocolfnz(c, "nome"),
            Indirizzo = Testocolfnz(c, "indirizzo"),
            Datascadenza = Numerocolfnz(c, "datascadenza"),
            Livellofiducia = (int)Numerocolfnz(c, "livellofiducia"),
            Privata = (int)Numerocolfnz(c, "privata"),
            Materialecifrato = materiale,
        };
    }

    /// <summary>
    /// Columns are read by position and must come in the order id, indirizzo, nome, provenienza,
    /// ultimouso, numeroinvii. A NULL provenienza becomes "locale", and NULL address, name or count
    /// become "" or 0.
    /// </summary>
    internal static Contatto Contattodacursorefnz(Microsoft.Data.Sqlite.SqliteDataReader c) => new()
    {
        Id = c.GetInt64(0),
        Indirizzo = c.IsDBNull(1) ? "" : c.GetString(1),
        Nome = c.IsDBNull(2) ? "" : c.GetString(2),
        Provenienza = c.IsDBNull(3) ? "locale" : c.GetString(3),
        Ultimouso = c.GetInt64(4),
        Numeroinvii = c.IsDBNull(5) ? 0 : c.GetInt32(5),
    };
}
