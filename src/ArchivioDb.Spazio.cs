/*
 * Counts messages per account, measures the disk space taken by the database file and the
 * attachment directory, and prunes the archive by age and by size. Pulisciarchiviofnz first
 * removes messages older than the day limit. It then removes the oldest messages in rounds while
 * the space used, minus the free pages inside the database file, exceeds the limit. Every removal
 * goes through Eliminamessaggiolocalefnz.
 */
using Microsoft.Data.Sqlite;

namespace PrileRix;

partial class ArchivioDb
{
    internal int Contamessaggicontofnz(long contoid)
    {
        using SqliteCommand c = Connessione.CreateCommand();
        c.CommandText = "SELECT COUNT(*) FROM messaggi WHERE contoid=@contoid";
        c.Parameters.AddWithValue("@contoid", contoid);
        object r = c.ExecuteScalar();
        return r != null ? Convert.ToInt32(r) : 0;
    }

    internal long Spaziooccupatofnz()
    {
        // Adds the size of the database file to that of every file under the allegati directory,
        // searched recursively.
        long totale = new FileInfo(Path.Combine(Archivio.Cartelladatifnz(), "dorlafenmail.db")).Length;
        DirectoryInfo dir = new DirectoryInfo(Path.Combine(Archivio.Cartelladatifnz(), "allegati"));
        if (dir.Exists) totale += dir.GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        return totale;
    }

    /// <summary>Bytes of the free pages inside the database file, left by deletes until a VACUUM.</summary>
    private long Spazioliberodbfnz()
    {
        using SqliteCommand c = Connessione.CreateCommand();
        // Free page count times page size: 100 free pages of 4096 bytes give 409,600 bytes.
        c.CommandText = "SELECT freelist_count * page_size FROM pragma_freelist_count(), pragma_page_size()";
        return Convert.ToInt64(c.ExecuteScalar());
    }

    internal void Pulisciarchiviofnz(int giorni, int mbmassimi)
    {
        List<long> rimossi = new List<long>();
        try
        {
            if (giorni > 0)
            {
                // Converts days to milliseconds: giorni 30 puts the cutoff 2,592,000,000 ms before
                // now. BOZZE folders are spared, and giorni 0 or less skips this pass.
                long limite = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - giorni * 24L * 60 * 60 * 1000;
                using (SqliteCommand c = Connessione.CreateCommand())
                {
                    c.CommandText = "SELECT id FROM messaggi WHERE dataora<@limite AND cartellaid NOT IN (SELECT id FROM cartelle WHERE tipo='BOZZE')";
                    c.Parameters.AddWithValue("@limite", limite);
                    using SqliteDataReader r = c.ExecuteReader();
                    while (r.Read()) rimossi.Add(r.GetInt64(0));
                }
                foreach (long id in rimossi) Eliminamessaggiolocalefnz(id);
            }
            // Removes the 50 oldest messages per round while the space is above the limit, with at
            // most 200 rounds (10,000 messages). The database file does not shrink on delete
            // without VACUUM, so the pages a delete leaves free are not counted as used.
            for (int giro = 0; mbmassimi > 0 && Spaziooccupatofnz() - Spazioliberodbfnz() > mbmassimi * 1024L * 1024L && giro < 200; giro++)
            {
                List<long> piuvecchi = new List<long>();
                using (SqliteCommand c = Connessione.CreateCommand())
                {
                    c.CommandText = "SELECT id FROM messaggi ORDER BY dataora ASC LIMIT 50";
                    using SqliteDataReader r = c.ExecuteReader();
                    while (r.Read()) piuvecchi.Add(r.GetInt64(0));
                }
                if (piuvecchi.Count == 0) break;
                foreach (long id in piuvecchi) Eliminamessaggiolocalefnz(id);
            }
            // The logged count covers the age pass only.
            Credenziali.Registralogfnz("Pulisciarchiviofnz", "pulizia", "ok", "rimossi " + rimossi.Count + " vecchi");
        }
        catch (Exception ex)
        {
            // Any failure stops the pruning and is logged with its exception type name; removals
            // already made stay.
            Credenziali.Registralogfnz("Pulisciarchiviofnz", "pulizia", "errore", ex.GetType().Name);
        }
    }
}
