/*
 * Holds a level, a mode defaulting to "A", and a list of reasons.
 */
namespace PrileRix;

internal class Verdetto
{
    internal int Livello;
    internal string Modalita = "A";
    internal List<string> Motivi = new();
}
