/*
 * Measures and frees local storage under the folder returned by Archivio.Cartelladatifnz. The size
 * methods read the database file's length and sum every file below the allegati and log folders,
 * counting a missing folder as zero. The orphan cleanup deletes attachment subfolders that match
 * no message id in the database. Eseguivacuumfnz compacts the database through the shared archive
 * connection.
 */
namespace PrileRix
{
    internal static class MotoreSpazio
    {
        internal static long Dimensionedbfnz()
        {
            // Unlike the folder sizes, there is no zero fallback here: FileInfo.Length throws
            // FileNotFoundException when the file is missing.
            return new FileInfo(Path.Combine(Archivio.Cartelladatifnz(), "dorlafenmail.db")).Length;
        }

        internal static long Dimensioneallegatifnz()
        {
            DirectoryInfo cartella = new DirectoryInfo(Path.Combine(Archivio.Cartelladatifnz(), "allegati"));
            return !cartella.Exists ? 0 : cartella.GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }

        internal static long Dimensionelogfnz()
        {
            DirectoryInfo cartella = new DirectoryInfo(Path.Combine(Archivio.Cartelladatifnz(), "log"));
            return !cartella.Exists ? 0 : cartella.GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }

        internal static (int cartellerimosse, long bytesliberati) Puliscifileallegatiorfanifnz()
        {
            ArchivioDb archivio = ArchivioAccesso.Archiviofnz();
            // Every message id is loaded into memory first, so each folder check is a set lookup
            // instead of a query.
            HashSet<long> idesistenti = new HashSet<long>();
            using (Microsoft.Data.Sqlite.SqliteCommand c = archivio.Connessione.CreateCommand())
            {
                c.CommandText = "SELECT id FROM messaggi";
                using Microsoft.Data.Sqlite.SqliteDataReader r = c.ExecuteReader();
                while (r.Read())
                {
                    idesistenti.Add(r.GetInt64(0));
                }
            }
            DirectoryInfo root = new DirectoryInfo(Path.Combine(Archivio.Cartelladatifnz(), "allegati"));
            int cartellerimosse = 0;
            long bytesliberati = 0L;
            if (root.Exists)
            {
                // Only direct subfolders are examined; loose files directly under allegati are
                // neither counted nor removed.
                foreach (DirectoryInfo cartella in root.GetDirectories())
                {
                    // A folder is orphaned when its name is not a 64-bit integer or no message has
                    // that id. For example, with ids {12, 40}, folder "12" is kept while "13" and
                    // "tmp" are deleted.
                    if (!long.TryParse(cartella.Name, out long id) || !idesistenti.Contains(id))
                    {
                        // The size is summed before Delete(true) removes the folder recursively. A
                        // failing delete throws, so the totals for folders already removed are
                        // never returned.
                        bytesliberati += cartella.GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
                        cartella.Delete(true);
                        cartellerimosse++;
                    }
                }
            }
            return (cartellerimosse, bytesliberati);
        }

        internal static void Eseguivacuumfnz()
        {
            ArchivioAccesso.Archiviofnz().Eseguifnz("VACUUM");
        }
    }
}
