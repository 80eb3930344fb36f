/*
 * A set of screen records derived from Schermata, each nested record carrying the ids it needs;
 * records compare by value, so two instances with equal fields are equal.
 */
namespace PrileRix;

internal abstract record Schermata {

 internal sealed record Principale(): Schermata;

 internal sealed record Account(): Schermata;

 internal sealed record Lista(long Contoid, long Cartellaid): Schermata;

 /// <summary>
 /// Contestoids defaults to null, and record equality compares this list by reference, so two
 /// Lettura with equal list contents differ.
 /// </summary>
 internal sealed record Lettura(long Messaggioid, List<long> Contestoids = null): Schermata;

 internal sealed record Editor(long? Bozzaid, long Contoid, bool Cursorinizio = false, bool Focoa = false): Schermata;

 internal sealed record Ricerca: Schermata;

 internal sealed record Statistiche(long Contoid): Schermata;

 internal sealed record ModificaAccount(long? Contoid): Schermata;

 internal sealed record Rubrica: Schermata;

 internal sealed record Impostazioni: Schermata;

 internal sealed record Guida: Schermata;

 internal sealed record Regole: Schermata;

 internal sealed record EditorRegola(long Id): Schermata;

 internal sealed record ElencoSpam: Schermata;

 internal sealed record Chiavi: Schermata;

 internal sealed record ConfigurazioneGuidata: Schermata;
}
