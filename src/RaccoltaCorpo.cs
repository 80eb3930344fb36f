/*
 * Holds two text builders, a string map and an Allegato list, each created empty so callers can
 * append without null checks.
 */
namespace PrileRix;

internal class RaccoltaCorpo
{
    internal System.Text.StringBuilder Testo = new();
    internal System.Text.StringBuilder Html = new();
    internal Dictionary<string, string> Immagini = new();
    internal List<Allegato> Allegati = new();
}
