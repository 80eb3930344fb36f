/*
 * Holds two replaceable string hooks that by default return their input unchanged.
 */
namespace PrileRix;

internal static class CifraturaAggancio {
    internal static Func<string, string> Glocifrafnz = testo => testo;
    internal static Func<string, string> Glodecifrafnz = testo => testo;
}
