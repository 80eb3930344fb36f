namespace PrileRix;

// Costanti e percorsi dell'archivio locale.
internal static class Archivio
{
    // Cartella dei dati dell'app: %APPDATA%\PrileRix (il profilo utente se APPDATA manca),
    // creata se non esiste ancora.
    internal static string Cartelladatifnz()
    {
        // APPDATA is read first; the user profile is used only if the variable is not set.
        string appdata = Environment.GetEnvironmentVariable("APPDATA") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string cartella = Path.Combine(appdata, "PrileRix");
        // Called on every lookup, so the folder is created again if it has been deleted.
        if (!Directory.Exists(cartella))
        {
            Directory.CreateDirectory(cartella);
        }
        return cartella;
    }
}
