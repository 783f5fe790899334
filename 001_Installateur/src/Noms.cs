/*
 * Gathers the names of the current Mimic installation and of the older "Raw input Macro" one, plus
 * the per-user settings path, which is also used elsewhere. `Renommer` moves the old folder to a
 * sibling named Mimic. It then points path settings at the moved folder, using the same
 * text-prefix rewrite, and scans the moved JSON files for the old path so the user can fix them by
 * hand. `PoserRaccourci` swaps the old Start menu shortcut for a Mimic one through the
 * WScript.Shell COM object. Console output uses the same prefixes and colours as the rest of the
 * installer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Installateur;

/// <summary>
/// Noms de cet installateur : celui du dossier, du programme, du raccourci
/// et des reglages. Les anciennes installations s'appelaient
/// « Raw input Macro » ; leur raccourci est remplace par « Mimic ».
/// </summary>
internal static class Noms
{
    public const string Dossier = "Mimic";
    public const string Binaire = "Mimic.exe";
    public const string Raccourci = "Mimic.lnk";

    public const string AncienDossier = "Raw input Macro";
    public const string AncienBinaire = "RawInputMacro.exe";
    public const string AncienRaccourci = "Raw Input Macro.lnk";

    /// <summary>
    /// Emplacement des reglages de Mimic, dans le dossier utilisateur.
    /// </summary>
    public static string Reglages => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "RawInputMacro", "settings.json");

    /// <summary>
    /// Le menu Demarrer change de raccourci, et seulement de raccourci : le
    /// dossier de l'application reste ou il est.
    /// </summary>
    public static void PoserRaccourci(string menu, string dossierApplication)
    {
        string ancien = Path.Combine(menu, AncienRaccourci);
        try
        {
            // Removing the old shortcut comes first. A failure only warns and does not prevent
            // creating the new one.
            if (File.Exists(ancien))
            {
                File.Delete(ancien);
                Oui("Ancien raccourci « Raw Input Macro » retire du menu Demarrer");
            }
        }
        catch (Exception erreur) when (erreur is IOException
            || erreur is UnauthorizedAccessException)
        {
            Manque($"L'ancien raccourci « Raw Input Macro » n'a pas pu etre retire : {erreur.Message}");
        }

        string cible = Path.Combine(dossierApplication, "Binaire", Binaire);
        // Without `Binaire\Mimic.exe` in the application folder, no shortcut is made and nothing
        // is printed, even though the old shortcut may already be gone.
        if (!File.Exists(cible))
        {
            return;
        }
        try
        {
            // The COM object is used late-bound through `dynamic`. That is why
            // `RuntimeBinderException` is among the caught errors.
            Type? typeShell = Type.GetTypeFromProgID("WScript.Shell");
            if (typeShell is null)
            {
                Manque("WScript.Shell indisponible : aucun raccourci cree.");
                return;
            }
            dynamic shell = Activator.CreateInstance(typeShell)!;
            Directory.CreateDirectory(menu);
            dynamic raccourci = shell.CreateShortcut(Path.Combine(menu, Raccourci));
            raccourci.TargetPath = cible;
            raccourci.WorkingDirectory = Path.GetDirectoryName(cible)!;
            raccourci.Save();
            Oui("Raccourci « Mimic » dans le menu Demarrer");
        }
        catch (Exception erreur) when (erreur is System.Runtime.InteropServices.COMException
            || erreur is UnauthorizedAccessException || erreur is IOException
            || erreur is Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            Manque($"Le raccourci n'a pas pu etre cree : {erreur.Message}");
            Info("Sans consequence : l'application se lance depuis son dossier.");
        }
    }

    /// <summary>
    /// Renomme le dossier de l'ancienne installation et fait suivre ses
    /// reglages. Retourne le chemin du nouveau dossier.
    /// </summary>
    public static string Renommer(string ancien, string reglages, List<string> etapesManuelles)
    {
        // Normalising to a full path without a trailing separator makes `GetDirectoryName` return
        // the parent, and lets `ancien.Length` serve as the prefix length later. For example,
        // `C:\Apps\Raw input Macro\` becomes `C:\Apps\Raw input Macro`, and `nouveau` becomes
        // `C:\Apps\Mimic`.
        ancien = Path.TrimEndingDirectorySeparator(Path.GetFullPath(ancien));
        string nouveau = Path.Combine(Path.GetDirectoryName(ancien)!, Dossier);
        // `Directory.Move` throws if the target already exists. The exception reaches the caller
        // before any settings are touched.
        Directory.Move(ancien, nouveau);
        Oui($"Dossier renomme : « {Path.GetFileName(ancien)} » devient « {Dossier} »");
        FaireSuivreReglages(reglages, ancien, nouveau);
        // The scan runs on `nouveau` because the files have already moved. It searches for
        // `ancien` because that is the text written inside them.
        SignalerMacros(nouveau, ancien, etapesManuelles);
        return nouveau;
    }

    /// <summary>
    /// Les reglages de l'application qui designent un dossier ou un fichier
    /// par son chemin : sans ce suivi, ils pointeraient dans le vide.
    /// </summary>
    private static readonly string[] ReglagesChemins =
    [
        "macroLibraryFolder",
        "recoveryMacroPath",
        "vpnConfigRoot"
    ];

    /// <summary>
    /// Matches the folder itself, or a path continuing with a separator. So `C:\Apps\Raw input
    /// Macro2` is not inside `C:\Apps\Raw input Macro`. The comparison ignores case.
    /// </summary>
    private static bool EstDans(string chemin, string dossier) =>
        chemin.Equals(dossier, StringComparison.OrdinalIgnoreCase)
        || chemin.StartsWith(dossier + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
        || chemin.StartsWith(dossier + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    private static void FaireSuivreReglages(string chemin, string ancien, string nouveau)
    {
        if (!File.Exists(chemin))
        {
            return;
        }
        JsonObject? racine;
        try
        {
            racine = JsonNode.Parse(File.ReadAllText(chemin)) as JsonObject;
        }
        catch (Exception erreur) when (erreur is IOException
            || erreur is UnauthorizedAccessException || erreur is JsonException)
        {
            Manque("Reglages illisibles : leurs chemins n'ont pas suivi le dossier.");
            Info("Rechargez une macro depuis le dossier Mimic pour que l'application le retienne.");
            return;
        }
        if (racine is null)
        {
            return;
        }
        int repointes = 0;
        // The keys are copied into a list first because assigning `racine[cle]` inside the loop
        // changes the object being enumerated.
        foreach (string cle in racine.Select(paire => paire.Key).ToList())
        {
            if (!ReglagesChemins.Contains(cle, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }
            // Non-string values, such as numbers or null, are left as they are.
            if (racine[cle] is not JsonValue valeur || !valeur.TryGetValue(out string? texte))
            {
                continue;
            }
            string cheminLu = texte.Trim();
            if (EstDans(cheminLu, ancien))
            {
                // Only the prefix is swapped, and the rest is kept as read: `C:\Apps\Raw input
                // Macro\lib` becomes `C:\Apps\Mimic\lib`. Slicing at `ancien.Length` is correct
                // because `EstDans` matched a prefix of exactly that length.
                racine[cle] = nouveau + cheminLu[ancien.Length..];
                repointes++;
            }
        }
        if (repointes == 0)
        {
            return;
        }
        // The file is rewritten only when at least one path changed.
        File.WriteAllText(chemin, racine.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        Oui($"Reglages : {repointes} chemin(s) mis a jour vers le dossier {Dossier}");
    }

    /// <summary>
    /// Les macros designent les fichiers qu'elles lisent par leur chemin
    /// complet : renommer le dossier les laisse donc chercher au mauvais
    /// endroit. Elles sont listees pour etre rechargees depuis Mimic.
    /// </summary>
    private static void SignalerMacros(string dossier, string ancien, List<string> etapesManuelles)
    {
        // L'ancien chemin est cherche sous ses deux ecritures JSON :
        // echappement par defaut et echappement relache.
        string brute = JsonSerializer.Serialize(ancien).Trim('"');
        string scriptee = JsonSerializer
            .Serialize(ancien, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping })
            .Trim('"');
        string[] formes = [brute, scriptee];
        List<string> atteintes = [];
        // Every JSON file in every subfolder is read. Files that cannot be read are skipped
        // without a message.
        foreach (string fichier in Directory.EnumerateFiles(dossier, "*.json", SearchOption.AllDirectories))
        {
            try
            {
                string texte = File.ReadAllText(fichier);
                if (formes.Any(forme => texte.Contains(forme, StringComparison.OrdinalIgnoreCase)))
                {
                    atteintes.Add(Path.GetRelativePath(dossier, fichier));
                }
            }
            catch (Exception erreur) when (erreur is IOException
                || erreur is UnauthorizedAccessException)
            {
            }
        }
        if (atteintes.Count == 0)
        {
            return;
        }
        Manque($"{atteintes.Count} macro(s) designent un fichier par son ancien chemin :");
        // At most five names are shown. With eight hits, five are listed, followed by "et 3
        // autre(s)".
        foreach (string relatif in atteintes.Take(5))
        {
            Info("  " + relatif);
        }
        if (atteintes.Count > 5)
        {
            Info($"  et {atteintes.Count - 5} autre(s)");
        }
        Info("Rouvrez leurs blocs Macro et choisissez de nouveau le fichier, dans Mimic.");
        // A single manual step is added, however many macros were found.
        etapesManuelles.Add("Repointer les blocs Macro qui citent l'ancien dossier (liste ci-dessus).");
    }

    private static void Ecrire(string texte, ConsoleColor couleur)
    {
        ConsoleColor avant = Console.ForegroundColor;
        Console.ForegroundColor = couleur;
        Console.WriteLine(texte);
        Console.ForegroundColor = avant;
    }

    private static void Oui(string texte) => Ecrire("  [ok]    " + texte, ConsoleColor.Green);

    private static void Manque(string texte) => Ecrire("  [!]     " + texte, ConsoleColor.Yellow);

    private static void Info(string texte) => Console.WriteLine("          " + texte);
}
