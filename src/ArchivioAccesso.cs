namespace PrileRix;

/// <summary>
/// Accesso unico all'istanza dell'archivio locale.
/// </summary>
internal static class ArchivioAccesso
{
    /// <summary>
    /// Created lazily on first call; every caller then shares the same instance for the life of the
    /// process.
    /// </summary>
    private static ArchivioDb? gloarchivio;

    /// <summary>Restituisce l'unica istanza condivisa dell'archivio.</summary>
    internal static ArchivioDb Archiviofnz() => gloarchivio ??= new ArchivioDb();
}
