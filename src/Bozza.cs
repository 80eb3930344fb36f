/*
 * Plain mutable holders: AllegatoBozza groups Uri, Nome, Mime and a long Dimensione, while Bozza
 * holds ids, strings, flags and a list of AllegatoBozza, with every string and list starting
 * non-null.
 */
namespace PrileRix;

internal class AllegatoBozza
{
    public string Uri;
    public string Nome;
    public string Mime;
    public long Dimensione;

    /// <summary>
    /// All parameters are optional, so new AllegatoBozza() gives empty strings and Dimensione 0.
    /// </summary>
    internal AllegatoBozza(string uri = "", string nome = "", string mime = "", long dimensione = 0)
    {
        Uri = uri;
        Nome = nome;
        Mime = mime;
        Dimensione = dimensione;
    }
}

internal class Bozza
{
    public long Id;
    public long Contoid;

    public string A = "";
    public string Cc = "";
    public string Ccn = "";
    public string Oggetto = "";
    public string Testo = "";
    public long Allegatidaoriginale;
    public bool Cursorinizio;
    public bool Focoa;

    public string Inrispostaa = "";
    public string Riferimenti = "";

    public bool Firmapgp;
    public bool Cifrapgp;

    public List<AllegatoBozza> Allegati = new List<AllegatoBozza>();
    public List<string> Inattesalink = new List<string>();
}
