/*
 * Holds an outcome as a success flag and a message; the constructor defaults to failure.
 */
namespace PrileRix;

internal class EsitoCopia
{
    public bool Riuscito;
    public string Messaggio;
    public EsitoCopia(bool riuscito = false, string messaggio = "")
    {
        Riuscito = riuscito;
        Messaggio = messaggio;
    }
}
