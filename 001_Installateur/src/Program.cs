/*
 * Installs the application on the user's Desktop from a zip embedded in the executable as the
 * resource payload.zip, talking to the user through the console. Main wraps Executer so that any
 * exception ends in a readable message and exit code 1. Executer opens the archive, warns about
 * the VPN configurations it carries, checks prerequisites and asks for confirmation. Only after
 * that does it move existing folders aside, extract, place a Start menu shortcut and run the
 * IP-switcher migration. The static EtapesManuelles list is shared state: the prerequisite check
 * and the migration can add pending manual steps, and Bilan prints them, so Bilan has to run last.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;

namespace Installateur;

/// <summary>
/// Installeur-compagnon « clé en main » : une seule commande pour installer Mimic
/// sur le Bureau.
///
/// Le nom de la tâche planifiée, le dossier du menu Démarrer et le dossier cible
/// peuvent être surchargés par des variables d'environnement.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Task name passed to MigrationIpSwitcher.Executer. The Length &gt; 0 pattern treats an empty
    /// INSTALLATEUR_TACHE like an unset one, so both fall back to "IP-switcher".
    /// </summary>
    private static readonly string NomTache =
        Environment.GetEnvironmentVariable("INSTALLATEUR_TACHE") is { Length: > 0 } tache
            ? tache : "IP-switcher";

    /// <summary>
    /// Start menu folder that receives the shortcut. An empty INSTALLATEUR_MENU counts as unset,
    /// and the Programs folder from GetFolderPath is used instead.
    /// </summary>
    private static readonly string MenuDemarrer =
        Environment.GetEnvironmentVariable("INSTALLATEUR_MENU") is { Length: > 0 } menu
            ? menu : Environment.GetFolderPath(Environment.SpecialFolder.Programs);

    /// <summary>
    /// Filled during the run by VerifierPrerequis and MigrationIpSwitcher.Executer, then read only
    /// by Bilan.
    /// </summary>
    private static readonly List<string> EtapesManuelles = [];

    private static int Main()
    {
        try
        {
            // Switches output to UTF-8. A failure here only affects how text displays, so the
            // IOException is swallowed and installation goes on.
            Console.OutputEncoding = System.Text.Encoding.UTF8;
        }
        catch (IOException)
        {
            // Une fenêtre sans console ne sait pas changer d'encodage : sans gravité.
        }

        Console.Title = "Installation - Mimic";

        try
        {
            // Executer returns 0 both for a completed install and for a declined confirmation.
            // Only the catch below returns 1.
            return Executer();
        }
        catch (Exception erreur)
        {
            // catch générique volontaire : une fenêtre d'installation qui se ferme
            // en silence ne laisse aucune piste à l'utilisateur. On montre
            // l'erreur, rien n'a été supprimé, et la fenêtre attend qu'on l'ait lue.
            Console.WriteLine();
            Ecrire("L'installation s'est interrompue sur une erreur inattendue :", ConsoleColor.Red);
            Console.WriteLine("  " + erreur.Message);
            Console.WriteLine();
            Console.WriteLine(
                "Rien n'a ete supprime. Les dossiers deja presents ont ete conserves.");
            // Waits for Enter before returning so the error message stays on screen.
            Attendre();
            return 1;
        }
    }

    private static int Executer()
    {
        Banniere();

        using Stream charge = OuvrirCharge();
        using ZipArchive archive = new(charge, ZipArchiveMode.Read);

        // CompterConfigurations counts entries whose path, with backslashes turned into slashes,
        // contains /Config-IP/ and ends in .conf. For example, Mimic\Config-IP\a.conf counts, but
        // Config-IP/a.conf at the archive root does not, because it has no leading slash. The
        // warning appears before any question, so the user sees it even if they then cancel.
        Avertissement(CompterConfigurations(archive));

        // L'installation se fait sur le Bureau de l'utilisateur. INSTALLATEUR_CIBLE
        // est réservé aux essais : il permet de dérouler tout le processus sans
        // toucher au vrai Bureau.
        string bureau = Environment.GetEnvironmentVariable("INSTALLATEUR_CIBLE") is { Length: > 0 } cible
            ? cible
            : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        // Runs before confirmation, so a missing target folder is created even if the user then
        // cancels.
        Directory.CreateDirectory(bureau);

        string dossierMacro = Path.Combine(bureau, Noms.Dossier);

        Console.WriteLine("L'application sera installee ici :");
        Console.WriteLine("  " + dossierMacro);
        Console.WriteLine();

        // Only reports and records manual steps. A missing prerequisite never stops the install.
        VerifierPrerequis();

        // The existing install folders are untouched up to this point, which is why a refusal can
        // return 0 with nothing changed.
        if (!Confirmer())
        {
            Console.WriteLine();
            Ecrire("Installation annulee. Rien n'a ete modifie.", ConsoleColor.Yellow);
            Attendre();
            return 0;
        }

        Titre("Installation");

        // Each call returns the new name, or null when the folder was absent. The nulls are
        // dropped later with OfType<string>.
        string[] ecartes =
        [
            // On écarte les dossiers actuels plutôt que de les écraser : si quelqu'un
            // rejoue l'installation sur un poste déjà configuré, ses macros passent
            // en `Mimic.avant-installation-20250115-141522` au lieu de disparaître.
            EcarterSiPresent(dossierMacro),
            EcarterSiPresent(Path.Combine(bureau, Noms.AncienDossier)),
        ];

        // Extraction runs after the moves, so the archive is written into folders that no longer
        // hold the old contents.
        Extraire(archive, bureau);

        // Raccourci dans Démarrer plutôt que sur le Bureau : Mimic s'y trouve déjà
        // (extrait ci-dessus), un second raccourci ferait doublon à l'écran.
        Noms.PoserRaccourci(MenuDemarrer, dossierMacro);

        // Runs after extraction and receives the extracted Config-IP path. Anything it adds to
        // EtapesManuelles shows up in Bilan.
        MigrationIpSwitcher.Executer(
            Path.Combine(bureau, MigrationIpSwitcher.NomDossier),
            Path.Combine(dossierMacro, "Config-IP"),
            NomTache,
            EtapesManuelles);

        // Keeps only the non-null names. For example, if one of the two folders existed, Bilan
        // gets a one-item list.
        Bilan(dossierMacro, [.. ecartes.OfType<string>()]);
        Attendre();
        return 0;
    }

    // ------------------------------------------------------------------
    // Présentation
    // ------------------------------------------------------------------

    private static void Banniere()
    {
        Console.WriteLine();
        Ecrire("  Mimic", ConsoleColor.White);
        Console.WriteLine("  Installation sur cette machine");
        Console.WriteLine();
        Console.WriteLine("  " + new string('-', 68));
        Console.WriteLine();
    }

    /// <summary>
    /// Combien de configurations WireGuard l'archive embarque. Sert à l'avertissement
    /// ci-dessous — et aussi à voir d'un coup d'œil si l'on tient le bon fichier.
    /// </summary>
    private static int CompterConfigurations(ZipArchive archive) =>
        archive.Entries.Count(entree =>
            entree.FullName.Replace('\\', '/')
                .Contains("/Config-IP/", StringComparison.OrdinalIgnoreCase)
            && entree.FullName.EndsWith(".conf", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Sans ce message, quelqu'un qui recevrait ce fichier par mail ou clé USB
    /// l'installerait sans se douter qu'il porte des clés VPN — personnelles.
    /// </summary>
    private static void Avertissement(int configurations)
    {
        // With zero configurations there are no keys to warn about, so a neutral note replaces the
        // warning.
        if (configurations == 0)
        {
            Console.WriteLine("  Cet installateur n'embarque aucune configuration WireGuard : le dossier");
            Console.WriteLine("  Config-IP sera vide, a remplir avec vos propres fichiers .conf.");
            Console.WriteLine();
            return;
        }

        Ecrire("  AVERTISSEMENT - ce fichier contient des cles privees VPN", ConsoleColor.Yellow);
        Console.WriteLine();
        Console.WriteLine(
            $"  Cet installateur embarque {configurations} configurations WireGuard, chacune");
        Console.WriteLine(
            "  contenant une cle privee rattachee a un compte Proton.");
        Console.WriteLine();
        Console.WriteLine("  Quiconque possede ce fichier peut en extraire ces cles, sans mot de");
        Console.WriteLine("  passe et sans outil particulier. Traitez-le comme les cles elles-memes :");
        Console.WriteLine("  pas de piece jointe, pas de stockage en ligne, pas de cle USB pretee.");
        Console.WriteLine("  Effacez-le une fois l'installation faite.");
        Console.WriteLine();
    }

    private static void Titre(string texte)
    {
        Console.WriteLine();
        // Pads the heading with '=' up to a fixed width: "Installation" has 12 characters, giving
        // 52 signs. Math.Max prevents a negative count for titles over 64 characters, which the
        // string constructor would reject.
        Ecrire("  == " + texte + " " + new string('=', Math.Max(0, 64 - texte.Length)), ConsoleColor.Cyan);
        Console.WriteLine();
    }

    private static void Ecrire(string texte, ConsoleColor couleur)
    {
        // The previous colour is restored afterwards, so only this one line is coloured.
        ConsoleColor auparavant = Console.ForegroundColor;
        Console.ForegroundColor = couleur;
        Console.WriteLine(texte);
        Console.ForegroundColor = auparavant;
    }

    /// <summary>
    /// All three prefixes are ten characters wide, so Info lines line up under the text of the [ok]
    /// and [!] lines.
    /// </summary>
    private static void Oui(string texte) => Ecrire("  [ok]    " + texte, ConsoleColor.Green);
    private static void Manque(string texte) => Ecrire("  [!]     " + texte, ConsoleColor.Yellow);
    private static void Info(string texte) => Console.WriteLine("          " + texte);

    // ------------------------------------------------------------------
    // Prérequis
    // ------------------------------------------------------------------

    private static void VerifierPrerequis()
    {
        Titre("Verification des prerequis");

        // A missing WireGuard becomes a manual step rather than an error.
        string? wireguard = TrouverWireGuard();
        if (wireguard is null)
        {
            Manque("WireGuard est introuvable.");
            Info("Le controle d'IP pilote les tunnels WireGuard : sans lui, aucune");
            Info("bascule d'adresse IP n'est possible. Le reste de l'application fonctionne.");
            Info("  winget install WireGuard.WireGuard");
            Info("  ou https://www.wireguard.com/install/");
            EtapesManuelles.Add("Installer WireGuard pour Windows.");
        }
        else
        {
            Oui("WireGuard : " + wireguard);
        }

        Oui("Mimic : binaire autonome fourni, aucun runtime .NET requis");

        Console.WriteLine();
    }

    private static string? TrouverWireGuard()
    {
        // Checks the ProgramFiles folder first, then ProgramFilesX86, and returns the first
        // wireguard.exe it finds.
        foreach (Environment.SpecialFolder racine in
                 new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            string cheminRacine = Environment.GetFolderPath(racine);
            // GetFolderPath returns an empty string for a folder the system lacks. Skipping it
            // avoids testing a relative WireGuard\wireguard.exe path.
            if (string.IsNullOrEmpty(cheminRacine))
            {
                continue;
            }

            string candidat = Path.Combine(cheminRacine, "WireGuard", "wireguard.exe");
            if (File.Exists(candidat))
            {
                return candidat;
            }
        }

        return null;
    }

    private static bool Confirmer()
    {
        Console.WriteLine();
        Console.Write("  Lancer l'installation ? (O/n) ");

        string? reponse = Console.ReadLine()?.Trim();
        // The default is yes. Empty input, or null when input is closed, accepts; "oui" or "O"
        // also accepts. "n" or any other answer declines.
        return string.IsNullOrEmpty(reponse) || reponse.StartsWith("o", StringComparison.OrdinalIgnoreCase);
    }

    // ------------------------------------------------------------------
    // Installation
    // ------------------------------------------------------------------

    /// <summary>
    /// Renomme un dossier existant plutôt que de l'écraser : rien n'est supprimé.
    /// </summary>
    private static string? EcarterSiPresent(string dossier)
    {
        if (!Directory.Exists(dossier))
        {
            return null;
        }

        // The invariant culture keeps the yyyyMMdd-HHmmss suffix in plain digits whatever the
        // system locale. The result is, for example, Mimic.avant-installation- followed by that
        // stamp.
        string marque = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        string ecarte = dossier + ".avant-installation-" + marque;

        // Directory.Move throws if the new name already exists. That exception reaches the catch
        // in Main.
        Directory.Move(dossier, ecarte);
        Manque(Path.GetFileName(dossier) + " existait deja.");
        Info("Conserve sous : " + Path.GetFileName(ecarte));
        return ecarte;
    }

    /// <summary>
    /// Reads the zip embedded under the manifest name payload.zip. A missing resource throws, which
    /// ends in Main's error message. The caller's using statement disposes the stream.
    /// </summary>
    private static Stream OuvrirCharge() =>
        Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")
        ?? throw new InvalidOperationException(
            "La charge utile est absente de cet executable. Il a ete construit sans payload.zip : relancez installer/construire.ps1.");

    private static void Extraire(ZipArchive archive, string bureau)
    {
        // Only file entries are counted, since names ending in '/' are directories. A 120-file
        // archive therefore shows a total of 120 whatever its folder entries.
        int total = archive.Entries.Count(e => !e.FullName.EndsWith('/'));
        int traites = 0;

        foreach (ZipArchiveEntry entree in archive.Entries)
        {
            // GetFullPath resolves any .. segments, so the prefix check below compares real
            // locations.
            string destination = Path.GetFullPath(Path.Combine(bureau, entree.FullName));

            if (!destination.StartsWith(Path.GetFullPath(bureau), StringComparison.OrdinalIgnoreCase))
            {
                // Garde-fou : une entrée `../../...` ne doit jamais écrire hors du
                // dossier cible.
                throw new InvalidOperationException(
                    "Entree d'archive hors du dossier cible : " + entree.FullName);
            }

            if (entree.FullName.EndsWith('/'))
            {
                Directory.CreateDirectory(destination);
                continue;
            }

            // Parent folders are created for every file because an archive does not have to
            // contain separate directory entries.
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // overwrite: true lets a later entry with the same path replace an earlier one instead
            // of throwing.
            entree.ExtractToFile(destination, overwrite: true);

            traites++;
            // Progress is redrawn every 50 files and on the last one: with 120 files it shows 50,
            // 100, then 120. The \r returns to the start of the line, so each update overwrites
            // the previous one.
            if (traites % 50 == 0 || traites == total)
            {
                // Un compteur plutôt qu'une ligne par fichier : le défilement
                // cachait le résultat.
                Console.Write($"\r  Copie de {traites} / {total} fichiers...   ");
            }
        }

        // Ends the progress line that the \r updates left open.
        Console.WriteLine();
        Oui($"{traites} fichiers copies sur le Bureau");
    }

    // ------------------------------------------------------------------
    // Bilan
    // ------------------------------------------------------------------

    private static void Bilan(string dossierMacro, List<string> ecartes)
    {
        Titre("Installation terminee");

        Console.WriteLine("  Installe :");
        Console.WriteLine("    " + dossierMacro);
        Console.WriteLine();

        // Lists the folders moved aside by EcarterSiPresent, with singular or plural wording.
        if (ecartes.Count > 0)
        {
            Ecrire(
                ecartes.Count == 1
                    ? "  Votre ancien dossier a ete conserve, pas supprime :"
                    : "  Vos anciens dossiers ont ete conserves, pas supprimes :",
                ConsoleColor.Yellow);
            foreach (string ecarte in ecartes)
            {
                Console.WriteLine("    " + ecarte);
            }

            Console.WriteLine("  Vos macros y sont encore, dans sauvegarde-macro. Effacez-le vous-meme");
            Console.WriteLine("  quand vous serez sur que tout fonctionne.");
            Console.WriteLine();
        }

        string dossierVpn = Path.Combine(dossierMacro, "Config-IP");
        // Counted on disk after extraction and migration, including subfolders, so it can differ
        // from the archive count in the warning. A missing folder counts as zero.
        int configurations = Directory.Exists(dossierVpn)
            ? Directory.GetFiles(dossierVpn, "*.conf", SearchOption.AllDirectories).Length
            : 0;

        Console.WriteLine("  Pour demarrer : menu Demarrer, ou Binaire\\Mimic.exe");
        Console.WriteLine();
        Console.WriteLine("  Pour changer d'adresse IP en cours de macro : Parametres, Controle d'IP,");
        Console.WriteLine("  puis allumez l'interrupteur (l'application passe alors en administrateur).");
        Console.WriteLine($"  Configurations WireGuard : {configurations} dans {dossierVpn}");
        Console.WriteLine();

        // Numbers the steps from 1, in the order VerifierPrerequis and the migration added them.
        if (EtapesManuelles.Count > 0)
        {
            Ecrire("  IL RESTE " + EtapesManuelles.Count + " CHOSE(S) A FAIRE :", ConsoleColor.Yellow);
            Console.WriteLine();
            for (int i = 0; i < EtapesManuelles.Count; i++)
            {
                Console.WriteLine("    " + (i + 1) + ". " + EtapesManuelles[i]);
            }

            Console.WriteLine();
        }
        else
        {
            Ecrire("  Rien d'autre a faire : l'application est operationnelle.", ConsoleColor.Green);
            Console.WriteLine();
        }

        // The reminder to delete the installer depends on the disk count above, not on the archive
        // count.
        if (configurations > 0)
        {
            Ecrire("  N'oubliez pas d'effacer cet installateur : il contient vos cles VPN.", ConsoleColor.Yellow);
            Console.WriteLine();
        }
    }

    private static void Attendre()
    {
        Console.WriteLine("  Appuyez sur Entree pour fermer cette fenetre.");
        // Blocks until Enter so the console window stays open until the user has read it.
        Console.ReadLine();
    }
}
