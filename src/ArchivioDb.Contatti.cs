/*
 * Keeps contacts keyed by address in the contatti table and their links to accounts in
 * contatticonti. Salvaorecuperacontattofnz looks a contact up by address, then inserts or updates
 * it and, when an account id is given, adds the link through Associacontattocontofnz. The other
 * methods read the links back for one contact or for all contacts, replace a contact's links, or
 * list and search contacts through a shared cursor mapper.
 */
using Microsoft.Data.Sqlite;

namespace PrileRix;

partial class ArchivioDb
{
    /// <summary>
    /// Matches on the address exactly as stored. One lookup decides between insert and update, and
    /// the contact's row id is returned either way.
    /// </summary>
    internal long Salvaorecuperacontattofnz(string indirizzo, string nome, string provenienza, long contoid = 0)
    {
        long id = 0;
        string nomeesistente = "";
        using (SqliteCommand c = Connessione.CreateCommand())
        {
            c.CommandText = "SELECT id, nome FROM contatti WHERE indirizzo=@indirizzo";
            c.Parameters.AddWithValue("@indirizzo", indirizzo);
            using SqliteDataReader r = c.ExecuteReader();
            // When no row is found, or the stored name is NULL, nomeesistente stays "" and id
            // stays 0, which selects the insert branch.
            if (r.Read()) { id = r.GetInt64(0); nomeesistente = r.IsDBNull(1) ? "" : r.GetString(1); }
        }
        // An empty incoming name keeps the stored one. For example, stored "Anna" with nome ""
        // saves "Anna", while nome "Anna B." replaces it.
        string nomefinale = nome.Length > 0 ? nome : nomeesistente;
        if (id == 0)
        {
            using (SqliteCommand c = Connessione.CreateCommand())
            {
                c.CommandText = "INSERT INTO contatti(indirizzo, nome, provenienza, ultimouso) VALUES(@indirizzo,@nome,@provenienza,@ultimouso)";
                c.Parameters.AddWithValue("@indirizzo", indirizzo); c.Parameters.AddWithValue("@nome", nomefinale);
                c.Parameters.AddWithValue("@provenienza", provenienza); c.Parameters.AddWithValue("@ultimouso", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                c.ExecuteNonQuery();
            }
            // Read right after the insert, with no other command in between, so it is the new
            // contact's id.
            id = Ultimoidinseritofnz();
        }
        else
        {
            using SqliteCommand c = Connessione.CreateCommand();
            // An existing contact always gets provenienza overwritten and ultimouso refreshed.
            // Cercacontattifnz orders its results by ultimouso.
            c.CommandText = "UPDATE contatti SET nome=@nome, provenienza=@provenienza, ultimouso=@ultimouso WHERE id=@id";
            c.Parameters.AddWithValue("@nome", nomefinale); c.Parameters.AddWithValue("@provenienza", provenienza);
            c.Parameters.AddWithValue("@ultimouso", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()); c.Parameters.AddWithValue("@id", id);
            c.ExecuteNonQuery();
        }
        // contoid 0 means no account link. Duplicate links are ignored by OR IGNORE on the
        // composite key.
        if (contoid != 0) Associacontattocontofnz(id, contoid);
        return id;
    }

    internal void Associacontattocontofnz(long contattoid, long contoid)
    {
        using SqliteCommand c = Connessione.CreateCommand();
        c.CommandText = "INSERT OR IGNORE INTO contatticonti(contattoid, contoid) VALUES(@contattoid,@contoid)";
        c.Parameters.AddWithValue("@contattoid", contattoid); c.Parameters.AddWithValue("@contoid", contoid);
        c.ExecuteNonQuery();
    }

    internal List<long> Conticontattofnz(long contattoid)
    {
        List<long> lista = new List<long>();
        using SqliteCommand c = Connessione.CreateCommand();
        c.CommandText = "SELECT contoid FROM contatticonti WHERE contattoid=@contattoid"; c.Parameters.AddWithValue("@contattoid", contattoid);
        using SqliteDataReader r = c.ExecuteReader();
        while (r.Read()) lista.Add(r.GetInt64(0));
        // Empty when the contact has no account links.
        return lista;
    }

    /// <summary>
    /// Delete first, then insert, so the stored links become exactly contiid; duplicates in the
    /// list are ignored.
    /// </summary>
    internal void Sostituisciassociazionicontattofnz(long contattoid, List<long> contiid)
    {
        using (SqliteCommand c = Connessione.CreateCommand())
        {
            c.CommandText = "DELETE FROM contatticonti WHERE contattoid=@contattoid"; c.Parameters.AddWithValue("@contattoid", contattoid); c.ExecuteNonQuery();
        }
        // An empty contiid leaves the contact with no links at all.
        foreach (long contoid in contiid) Associacontattocontofnz(contattoid, contoid);
    }

    internal Dictionary<long, List<long>> Tutteassociazionicontattifnz()
    {
        Dictionary<long, List<long>> risultato = new Dictionary<long, List<long>>();
        using SqliteCommand c = Connessione.CreateCommand();
        c.CommandText = "SELECT contattoid, contoid FROM contatticonti";
        using SqliteDataReader r = c.ExecuteReader();
        while (r.Read())
        {
            long contattoid = r.GetInt64(0);
            // Rows are grouped into one list per contact, and contacts without links get no key.
            // For example, rows (5,1), (5,2), (7,1) give {5:[1,2], 7:[1]}.
            if (!risultato.TryGetValue(contattoid, out List<long> contiid))
            {
                contiid = new List<long>();
                risultato[contattoid] = contiid;
            }
            contiid.Add(r.GetInt64(1));
        }
        return risultato;
    }

    internal List<Contatto> Elencacontattifnz()
    {
        List<Contatto> lista = new List<Contatto>();
        using SqliteCommand c = Connessione.CreateCommand();
        // Contacts with an empty name sort by address, case-insensitive. A NULL name goes to the
        // ELSE branch and sorts as NULL, first.
        c.CommandText = "SELECT id, indirizzo, nome, provenienza, ultimouso, numeroinvii FROM contatti ORDER BY CASE WHEN nome='' THEN indirizzo ELSE nome END COLLATE NOCASE";
        using SqliteDataReader r = c.ExecuteReader();
        while (r.Read()) lista.Add(ArchivioAccessoCampi.Contattodacursorefnz(r));
        return lista;
    }

    internal List<Contatto> Cercacontattifnz(string filtro)
    {
        List<Contatto> lista = new List<Contatto>();
        // % and _ in the filter act as LIKE wildcards. An empty filter gives "%%", which matches
        // every contact with a non-null name or address.
        string valore = "%" + filtro.Trim() + "%";
        using SqliteCommand c = Connessione.CreateCommand();
        // The same pattern is tested against both the name and the address. The most recently used
        // contacts come first.
        c.CommandText = "SELECT id, indirizzo, nome, provenienza, ultimouso, numeroinvii FROM contatti WHERE nome LIKE @simbolo OR indirizzo LIKE @simbolo ORDER BY ultimouso DESC";
        c.Parameters.AddWithValue("@simbolo", valore);
        using SqliteDataReader r = c.ExecuteReader();
        while (r.Read()) lista.Add(ArchivioAccessoCampi.Contattodacursorefnz(r));
        return lista;
    }
}
