/*
 * Drives the installer end to end: each test gets its own temporary root, which Dispose deletes,
 * and Installer starts the built Installateur.dll under dotnet with that root's folders passed
 * through environment variables and the schtasks stub first on PATH. Installer writes every answer
 * to standard input at once and returns the exit code with all of standard output. Answers are
 * lines, so "\n\n" is two empty answers, and an empty first answer goes ahead where "n" refuses.
 * Appeler calls private static methods of Installateur.Program by reflection for cases that stdin
 * cannot set up, such as a hostile zip. The asserts read the output text, the temporary folders,
 * the settings file and the task list file.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace Installateur.Tests;

/// <summary>
/// Runs the built installer as its users do, with its answers on standard input, against a
/// temporary desktop, start menu, home folder and task list (the schtasks stand-in).
/// </summary>
public sealed class InstallateurTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test has its own root; the folders below
    /// it exist only once a test or the installer makes them.
    /// </summary>
    private readonly string racine = Directory.CreateTempSubdirectory("installateur-").FullName;
    private string Bureau => Path.Combine(racine, "bureau");
    private string Menu => Path.Combine(racine, "menu");
    private string Taches => Path.Combine(racine, "taches");
    private string Reglages => Path.Combine(racine, "home", ".config", "RawInputMacro", "settings.json");

    public void Dispose() => Directory.Delete(racine, recursive: true);

    /// <summary>
    /// CallerFilePath fills source with this file's path at compile time, so the stub folder is
    /// found two levels up from the test sources, not from the build output.
    /// </summary>
    private static string Stubs([CallerFilePath] string source = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source)!, "..", "..", "stubs", "schtasks"));

    private (int Code, string Sortie) Installer(string reponses, string? cible = null)
    {
        var demarrage = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false,
        };
        demarrage.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Installateur.dll"));
        // The payload is extracted under this folder; ErreurInattendue_ExpliqueEtNeSupprimeRien
        // points it at a plain file to make the install fail.
        demarrage.Environment["INSTALLATEUR_CIBLE"] = cible ?? Bureau;
        demarrage.Environment["INSTALLATEUR_MENU"] = Menu;
        // A user's home has its .config: without it the settings path would not resolve.
        Directory.CreateDirectory(Path.Combine(racine, "home", ".config"));
        demarrage.Environment["HOME"] = Path.Combine(racine, "home");
        // Removed so the child inherits no value from the test runner, and the settings land under
        // the HOME set above, where Reglages looks.
        demarrage.Environment.Remove("XDG_CONFIG_HOME");
        demarrage.Environment["SCHTASKS_STATE"] = Taches;
        // Putting the stub first means its schtasks is the one found; the tests then read the
        // SCHTASKS_STATE file to see which tasks remain.
        demarrage.Environment["PATH"] = Stubs() + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        using Process processus = Process.Start(demarrage)!;
        processus.StandardInput.Write(reponses);
        // Once stdin is closed, a prompt read past the last answer gets end of input instead of
        // waiting out the 60 s limit.
        processus.StandardInput.Close();
        // Reading to the end before waiting keeps the child from blocking on a full output pipe;
        // ReadToEnd returns only when the child closes its output.
        string sortie = processus.StandardOutput.ReadToEnd();
        Assert.True(processus.WaitForExit(60000));
        return (processus.ExitCode, sortie);
    }

    /// <summary>
    /// An exception thrown inside the method arrives wrapped in TargetInvocationException, as the
    /// extraction test expects; a missing type or method fails at the null-forgiving access with
    /// NullReferenceException.
    /// </summary>
    private static object? Appeler(string methode, params object[] arguments) =>
        Assembly.Load("Installateur").GetType("Installateur.Program")!
            .GetMethod(methode, BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, arguments);

    [Fact]
    public void Installation_ExtraitLaChargeEtDresseLeBilan()
    {
        var (code, sortie) = Installer("\n\n");

        Assert.Equal(0, code);
        Assert.Contains("Installation sur cette machine", sortie);
        Assert.Contains("n'embarque aucune configuration WireGuard", sortie);
        Assert.Contains("WireGuard est introuvable.", sortie);
        Assert.True(File.Exists(Path.Combine(Bureau, "Mimic", "Binaire", "Mimic.exe")));
        Assert.True(Directory.Exists(Path.Combine(Bureau, "Mimic", "Config-IP")));
        Assert.Contains("Configurations WireGuard : 0", sortie);
        Assert.Contains("1. Installer WireGuard pour Windows.", sortie);
        Assert.DoesNotContain("Reprise d'IP-switcher", sortie);
    }

    [Fact]
    public void Avertissement_NommeLesClesEmbarquees()
    {
        var ecrit = new StringWriter();
        TextWriter avant = Console.Out;
        // Console.Out is shared by the whole process, so it is restored in finally even if the
        // call throws, and the writer holds only what Avertissement printed.
        Console.SetOut(ecrit);
        try
        {
            Appeler("Avertissement", 3);
        }
        finally
        {
            Console.SetOut(avant);
        }

        Assert.Contains("AVERTISSEMENT - ce fichier contient des cles privees VPN", ecrit.ToString());
        Assert.Contains("embarque 3 configurations WireGuard", ecrit.ToString());
    }

    [Fact]
    public void Refus_NeModifieRien()
    {
        Directory.CreateDirectory(Path.Combine(Bureau, "Mimic"));

        var (code, sortie) = Installer("n\n\n");

        Assert.Equal(0, code);
        Assert.Contains("Installation annulee. Rien n'a ete modifie.", sortie);
        // The desktop must still hold only the Mimic folder made above: no payload and no renamed
        // copy.
        Assert.Equal([Path.Combine(Bureau, "Mimic")], Directory.GetFileSystemEntries(Bureau));
    }

    [Fact]
    public void DossiersExistants_SontEcartesPasSupprimes()
    {
        // An old Mimic holding macro.json plus an old Raw input Macro folder: both must be renamed
        // with the .avant-installation- suffix, and macro.json must exist once, inside the renamed
        // Mimic and not in the new one.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Bureau, "Mimic")).FullName, "macro.json"), "{}");
        Directory.CreateDirectory(Path.Combine(Bureau, "Raw input Macro"));

        var (_, sortie) = Installer("o\n\n");

        string[] ecartes = Directory.GetDirectories(Bureau, "*.avant-installation-*");
        Assert.Equal(2, ecartes.Length);
        Assert.Contains("Vos anciens dossiers ont ete conserves, pas supprimes :", sortie);
        Assert.All(ecartes, ecarte => Assert.Contains(ecarte, sortie));
        Assert.Single(Directory.GetFiles(Bureau, "macro.json", SearchOption.AllDirectories),
            chemin => chemin.Contains("Mimic.avant-installation-"));
    }

    [Fact]
    public void Extraction_RefuseUneEntreeHorsDuDossierCible()
    {
        using var flux = new MemoryStream();
        // leaveOpen keeps flux usable after the archive is disposed, which is when a Create-mode
        // archive writes its directory; setting Position to 0 lets the second archive read it
        // back.
        using (var archive = new ZipArchive(flux, ZipArchiveMode.Create, leaveOpen: true))
        {
            archive.CreateEntry("../dehors.txt");
        }

        flux.Position = 0;
        using var lecture = new ZipArchive(flux, ZipArchiveMode.Read);
        var erreur = Assert.Throws<TargetInvocationException>(() => Appeler("Extraire", lecture, Bureau));

        Assert.IsType<InvalidOperationException>(erreur.InnerException);
        // Bureau/../dehors.txt resolves to racine/dehors.txt, so this checks that nothing was
        // written outside before the throw.
        Assert.False(File.Exists(Path.Combine(racine, "dehors.txt")));
    }

    [Fact]
    public void Raccourci_AncienRetireNouveauIndisponibleSansCom()
    {
        Directory.CreateDirectory(Menu);
        // An empty file is enough to stand for the old start menu shortcut, which the installer
        // removes by name.
        File.WriteAllText(Path.Combine(Menu, "Raw Input Macro.lnk"), "");

        var (_, sortie) = Installer("\n\n");

        Assert.False(File.Exists(Path.Combine(Menu, "Raw Input Macro.lnk")));
        Assert.Contains("Ancien raccourci « Raw Input Macro » retire du menu Demarrer", sortie);
        Assert.Contains("WScript.Shell indisponible : aucun raccourci cree.", sortie);
    }

    /// <summary>
    /// Builds an old IP-switcher folder with two .conf files, one nested in FR so subfolders are
    /// checked, the given etat.json text, and the task list the stub starts from.
    /// </summary>
    private void PreparerIpSwitcher(string etat, string taches)
    {
        string ancien = Path.Combine(Bureau, "IP-switcher");
        Directory.CreateDirectory(Path.Combine(ancien, "ProtonConfigs", "FR"));
        File.WriteAllText(Path.Combine(ancien, "ProtonConfigs", "a.conf"), "[Interface]");
        File.WriteAllText(Path.Combine(ancien, "ProtonConfigs", "FR", "b.conf"), "[Interface]");
        Directory.CreateDirectory(Path.Combine(ancien, "Moteur"));
        File.WriteAllText(Path.Combine(ancien, "Moteur", "etat.json"), etat);
        File.WriteAllText(Taches, taches);
    }

    [Fact]
    public void IpSwitcher_ConfigurationsReglagesEtTacheRepris()
    {
        PreparerIpSwitcher("{\"duree_minutes\": 45, \"couper_en_quittant\": true}", "IP-switcher\n");

        // Read across the three IpSwitcher tests, the answers are: go ahead, copy the
        // configurations, remove the task, then one more empty line.
        var (_, sortie) = Installer("\no\no\n\n");

        Assert.True(File.Exists(Path.Combine(Bureau, "Mimic", "Config-IP", "FR", "b.conf")));
        Assert.Contains("Configurations WireGuard : 2", sortie);
        JsonObject reglages = JsonNode.Parse(File.ReadAllText(Reglages))!.AsObject();
        // duree_minutes 45 is carried over as vpnCooldownMinutes 45, and couper_en_quittant true
        // as vpnDisconnectOnExit true.
        Assert.Equal(45, (int)reglages["vpnCooldownMinutes"]!);
        Assert.True((bool)reglages["vpnDisconnectOnExit"]!);
        Assert.Contains("Tache planifiee « IP-switcher » supprimee", sortie);
        Assert.Equal("", File.ReadAllText(Taches));
        Assert.Contains("N'oubliez pas d'effacer cet installateur", sortie);
    }

    [Fact]
    public void IpSwitcher_HorsBornesReglageDejaPresentEtRefus()
    {
        // duree_minutes 2000 is out of range and a settings file already exists; the file must
        // stay exactly as written.
        PreparerIpSwitcher("{\"duree_minutes\": 2000, \"couper_en_quittant\": false}", "IP-switcher admin\n");
        Directory.CreateDirectory(Path.GetDirectoryName(Reglages)!);
        File.WriteAllText(Reglages, "{\"vpnDisconnectOnExit\": true}");

        // The configurations are refused and the task removal accepted, yet the task line stays
        // and the summary lists its removal as step 2.
        var (_, sortie) = Installer("\nn\no\n\n");

        Assert.Contains("Configurations non copiees : Config-IP reste vide.", sortie);
        Assert.Equal("{\"vpnDisconnectOnExit\": true}", File.ReadAllText(Reglages));
        Assert.Contains("IP-switcher admin", File.ReadAllText(Taches));
        Assert.Contains("2. Supprimer la tache planifiee « IP-switcher »", sortie);
    }

    [Fact]
    public void IpSwitcher_EtatIllisibleEtTacheConservee()
    {
        PreparerIpSwitcher("{ pas du json", "IP-switcher\n");

        // With every answer left empty, the task is kept, and the unreadable etat.json produces no
        // settings file.
        var (_, sortie) = Installer("\n\n\n\n");

        Assert.Contains("Etat d'IP-switcher illisible : ses reglages ne sont pas repris.", sortie);
        Assert.False(File.Exists(Reglages));
        Assert.Contains("Tache « IP-switcher » conservee.", sortie);
        Assert.Equal("IP-switcher\n", File.ReadAllText(Taches));
    }

    [Fact]
    public void ErreurInattendue_ExpliqueEtNeSupprimeRien()
    {
        // racine already exists, so this call changes nothing; the target is a plain file, so the
        // install fails with exit code 1 and leaves that file in place.
        Directory.CreateDirectory(racine);
        string fichier = Path.Combine(racine, "pas-un-dossier");
        File.WriteAllText(fichier, "");

        var (code, sortie) = Installer("\n", cible: fichier);

        Assert.Equal(1, code);
        Assert.Contains("L'installation s'est interrompue sur une erreur inattendue :", sortie);
        Assert.Contains("Rien n'a ete supprime.", sortie);
        Assert.True(File.Exists(fichier));
    }
}
