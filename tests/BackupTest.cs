/*
 * Checks that a backup written by BackupEsportazione brings back an account, its password and a
 * per-account setting override, and that a protected copy refuses a wrong password while an
 * unprotected one restores without any. Each test saves state, removes it, restores from the file
 * and compares.
 */
namespace PrileRix.Tests;

public class BackupTest : Ambiente
{
    [Fact]
    public async Task La_copia_protetta_si_ripristina_con_la_password_giusta_e_non_con_un_altra()
    {
        var archivio = ArchivioAccesso.Archiviofnz();
        // The password goes in already encrypted, so its plain text must not appear anywhere in
        // the backup file, as the check after saving confirms.
        long id = archivio.Salvacontofnz(new Account { Nome = "Anna", Indirizzo = "anna@posta.test", Imaphost = "imap.posta.test", Smtphost = "smtp.posta.test", Utente = "anna@posta.test", Passwordcifrata = CifraturaAggancio.Glocifrafnz("segreto-anna") });
        Impostazioni.Salvaoverrideintfnz("righeanteprima", 3, id);
        string file = Path.Combine(Cartella, "copia.json");

        Assert.True((await BackupEsportazione.Salvacopiafnz(file, "parola")).Riuscito);
        Assert.DoesNotContain("segreto-anna", File.ReadAllText(file));
        Assert.True(BackupEsportazione.Copiaprotettafnz(file));

        // Deleting the account and its override before restoring makes the later checks prove the
        // data came from the file and not from what was left in the archive.
        archivio.Eliminacontofnz(id);
        Impostazioni.Toglioverridefnz("righeanteprima", id);
        EsitoCopia errata = BackupEsportazione.Ripristinacopiafnz(file, "sbagliata");
        Assert.False(errata.Riuscito);
        Assert.Equal("Password errata o file danneggiato.", errata.Messaggio);
        // The refused restore leaves the archive as it was: still no accounts.
        Assert.Empty(archivio.Elencacontifnz());

        Assert.True(BackupEsportazione.Ripristinacopiafnz(file, "parola").Riuscito);
        Account conto = Assert.Single(archivio.Elencacontifnz());
        Assert.Equal("anna@posta.test", conto.Indirizzo);
        Assert.Equal("segreto-anna", await Credenziali.Passwordcontofnz(conto));
        // Reading with default 2 and getting 3 shows the override came back tied to the restored
        // account.
        Assert.Equal(3, Impostazioni.Leggiintdoppiofnz("righeanteprima", 2, conto.Id));
    }

    [Fact]
    public async Task Una_copia_senza_password_si_ripristina_senza_chiederla()
    {
        string file = Path.Combine(Cartella, "copia.json");
        Impostazioni.Glourlcrealink = "https://crealink.posta.test";
        Impostazioni.Salvaimpostazionifnz();
        await BackupEsportazione.Salvacopiafnz(file, "");
        Assert.False(BackupEsportazione.Copiaprotettafnz(file));
        // Clearing the value after the copy is saved lets the check after the restore see it come
        // back from the file.
        Impostazioni.Glourlcrealink = "";
        Assert.True(BackupEsportazione.Ripristinacopiafnz(file, "").Riuscito);
        Assert.Equal("https://crealink.posta.test", Impostazioni.Glourlcrealink);
        File.WriteAllText(file, "{}");
        // For a JSON file with no copy data in it, Copiaprotettafnz answers null instead of true
        // or false.
        Assert.Null(BackupEsportazione.Copiaprotettafnz(file));
    }
}
