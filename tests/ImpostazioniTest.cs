/*
 * Tests settings persistence: global values written by Salvaimpostazionifnz, and per-account
 * overrides keyed by account id, must survive a simulated restart. An unreadable stored value must
 * leave the default in place. The file also checks two parsers: the one for the order of the
 * reader's action buttons, and the one for the crealink URL with its link detection.
 */
using System.Reflection;

namespace PrileRix.Tests;

public class ImpostazioniTest : Ambiente
{
    /// <summary>Come un nuovo avvio: la mappa si rilegge dal file e i campi ripartono dai valori predefiniti.</summary>
    private static void Riavvia()
    {
        // Setting the private static Gloproprieta to null forces the next read to reload the map
        // from the file. The fields are then reset to their defaults, so a later match proves the
        // value came from disk.
        typeof(Impostazioni).GetField("Gloproprieta", BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, null);
        Impostazioni.Glorigheanteprima = 2;
        Impostazioni.Glourlcrealink = "";
        Impostazioni.Glotemachiaro = false;
        Impostazioni.Glointervallobattitominuti = 5;
        Sincronizzazione.Glotentativiblocco = 3;
    }

    [Fact]
    public void Le_impostazioni_salvate_tornano_al_riavvio_e_valgono_per_account()
    {
        Impostazioni.Glorigheanteprima = 3;
        Impostazioni.Glourlcrealink = "https://crealink.posta.test/carica";
        Impostazioni.Glotemachiaro = true;
        Impostazioni.Glointervallobattitominuti = 12;
        Sincronizzazione.Glotentativiblocco = 9;
        Impostazioni.Salvaimpostazionifnz();
        // The override applies to account 7 only, so account 8 keeps reading the global value 3.
        Impostazioni.Salvaoverrideintfnz("righeanteprima", 4, 7);
        Impostazioni.Salvaoverrideboolfnz("mostraimmagini", true, 7);
        Riavvia();
        Impostazioni.Caricaimpostazionifnz();

        Assert.Equal(3, Impostazioni.Glorigheanteprima);
        Assert.Equal("https://crealink.posta.test/carica", Impostazioni.Glourlcrealink);
        Assert.True(Impostazioni.Glotemachiaro);
        Assert.Equal(12L, Impostazioni.Glointervallobattitominuti);
        Assert.Equal(9, Sincronizzazione.Glotentativiblocco);
        Assert.Equal(4, Impostazioni.Leggiintdoppiofnz("righeanteprima", Impostazioni.Glorigheanteprima, 7));
        Assert.Equal(3, Impostazioni.Leggiintdoppiofnz("righeanteprima", Impostazioni.Glorigheanteprima, 8));
        Assert.True(Impostazioni.Leggibooldoppiofnz("mostraimmagini", false, 7));
        Assert.True(Impostazioni.Personalizzatafnz("righeanteprima", 7));

        // Once the override is removed and the app restarts, account 7 is no longer customized and
        // gets back the default passed in, 2.
        Impostazioni.Toglioverridefnz("righeanteprima", 7);
        Riavvia();
        Assert.False(Impostazioni.Personalizzatafnz("righeanteprima", 7));
        Assert.Equal(2, Impostazioni.Leggiintdoppiofnz("righeanteprima", 2, 7));
    }

    [Fact]
    public void Un_valore_illeggibile_lascia_il_predefinito()
    {
        // Unparsable strings are written straight into the map, and loading must keep the default
        // 2 both for the global key and for the account-5 override key righeanteprima_conto5.
        Impostazioni.Proprietafnz()["righeanteprima"] = "tre";
        Impostazioni.Proprietafnz()["righeanteprima_conto5"] = "molte";
        Impostazioni.Caricaimpostazionifnz();
        Assert.Equal(2, Impostazioni.Glorigheanteprima);
        Assert.Equal(2, Impostazioni.Leggiintdoppiofnz("righeanteprima", 2, 5));
    }

    [Fact]
    public void L_ordine_delle_azioni_tiene_le_valide_una_volta_e_completa_le_mancanti()
    {
        var valide = Impostazioni.Chiaviazionilistafnz();
        // An empty string returns the full valid list unchanged.
        Assert.Equal(valide, Impostazioni.Analizzaordinefnz("", valide));
        // Trace: names are trimmed; "sconosciuta" is dropped; the second "spam" is skipped; this
        // gives spam, elimina. The missing valid keys are then appended in their default order:
        // stampa, contrassegna, letto.
        Assert.Equal(new[] { "spam", "elimina", "stampa", "contrassegna", "letto" },
            Impostazioni.Analizzaordinefnz(" spam, sconosciuta,elimina,spam", valide));
    }

    [Fact]
    public void L_url_di_crealink_si_corregge_e_riconosce_i_suoi_link()
    {
        Assert.Equal(("https://crealink.posta.test", true), Impostazioni.Correggiurlfnz(" crealink.posta.test "));
        Assert.Equal(("https://crealink.posta.test", false), Impostazioni.Correggiurlfnz("https://crealink.posta.test"));
        Impostazioni.Glourlcrealink = "https://crealink.posta.test";
        string testo = "ecco https://crealink.posta.test/f/1 e https://altro.test/x e https://CREALINK.posta.test/f/2\n";
        // Links on the configured host match case-insensitively, and links to other hosts are left
        // out.
        Assert.Equal(new[] { "https://crealink.posta.test/f/1", "https://CREALINK.posta.test/f/2" }, Impostazioni.Linkcrealinkfnz(testo));
        Assert.False(Impostazioni.Eunlinkcrealinkfnz("https://altro.test/x"));
    }
}
