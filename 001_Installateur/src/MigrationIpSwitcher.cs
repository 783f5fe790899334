/*
 * Looks for leftovers of IP-switcher, either its folder or a scheduled task that `schtasks /query`
 * can find, and does nothing at all when neither is present. When the folder exists, it offers to
 * copy the `.conf` files from its `ProtonConfigs` subfolder into Config-IP. It also fills missing
 * Mimic settings from the folder's `etat.json`. After that it offers to delete the task. The
 * folder itself is never deleted; the user is only told to remove it. Every external command goes
 * through `Lancer`, which turns any failure into `-1`. Steps that could not be done are appended
 * to the caller's `etapesManuelles` list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Installateur;

/// <summary>
/// Mimic change desormais d'adresse IP lui-meme : le dossier
/// <c>IP-switcher</c>, son etat JSON et la tache planifiee n'ont donc plus
/// de raison d'etre. L'installateur reprend les configurations WireGuard
/// dans <c>Config-IP</c> ainsi que les reglages, et ne supprime jamais quoi
/// que ce soit sans le demander.
/// </summary>
internal static class MigrationIpSwitcher
{
    public const string NomDossier = "IP-switcher";

    /// <summary>
    /// S'il reste une trace de l'ancien projet, la detaille et propose de la
    /// reprendre. Sans rien a reprendre, ne dit rien.
    /// </summary>
    public static void Executer(string ancien, string configIp, string nomTache,
        List<string> etapesManuelles)
    {
        bool dossier = Directory.Exists(ancien);
        // `TacheExiste` runs `schtasks`, so the task lookup happens even when the folder exists.
        // Both results are needed later to choose which steps run.
        bool tache = TacheExiste(nomTache);
        if (!dossier && !tache)
        {
            return;
        }

        Titre("Reprise d'IP-switcher");
        Info("Mimic change desormais d'adresse IP lui-meme : IP-switcher,");
        Info("son serveur et sa tache planifiee ne sont plus necessaires.");
        Console.WriteLine();

        if (dossier)
        {
            // Copying and settings recovery both read inside the old folder, so they run only when
            // it exists. The task is handled independently afterwards.
            CopierConfigurations(Path.Combine(ancien, "ProtonConfigs"), configIp);
            ReprendreReglages(Path.Combine(ancien, "Moteur", "etat.json"));
        }
        if (tache)
        {
            SupprimerTache(nomTache, etapesManuelles);
        }
        if (dossier)
        {
            Info("Le dossier d'IP-switcher est laisse tel quel :");
            Info("  " + ancien);
            Info("Supprimez-le vous-meme une fois le controle d'IP verifie dans Mimic.");
        }
    }

    /// <summary>
    /// Les fichiers .conf du dossier d'IP-switcher vont a Config-IP.
    /// Rien n'est ecrase.
    /// </summary>
    private static void CopierConfigurations(string source, string configIp)
    {
        // A missing source folder, or one with no `.conf` file in any subfolder, ends silently
        // with no prompt.
        if (!Directory.Exists(source))
        {
            return;
        }
        string[] trouvees = Directory.GetFiles(source, "*.conf", SearchOption.AllDirectories);
        if (trouvees.Length == 0)
        {
            return;
        }
        // A single `.conf` anywhere under Config-IP blocks the whole copy, so old and current
        // configurations are never mixed.
        if (Directory.Exists(configIp)
            && Directory.EnumerateFiles(configIp, "*.conf", SearchOption.AllDirectories).Any())
        {
            Oui("Config-IP contient deja des configurations : celles d'IP-switcher n'y sont pas copiees");
            return;
        }
        Console.Write($"  Copier les {trouvees.Length} configurations WireGuard d'IP-switcher dans Config-IP ? (O/n) ");
        string reponse = (Console.ReadLine() ?? string.Empty).Trim();
        // An empty answer counts as yes, as does anything starting with `o` or `O`. Any other
        // answer, such as `n` or `yes`, refuses the copy.
        if (reponse.Length > 0 && !reponse.StartsWith('o')
            && !reponse.StartsWith('O'))
        {
            Manque("Configurations non copiees : Config-IP reste vide.");
            Info("Copiez-y vos fichiers .conf a la main : " + configIp);
            return;
        }
        int copiees = 0;
        foreach (string fichier in trouvees)
        {
            // The relative path keeps the subfolder layout: `source\ch\a.conf` becomes
            // `configIp\ch\a.conf`. `CreateDirectory` then creates Config-IP itself if needed.
            string cible = Path.Combine(configIp, Path.GetRelativePath(source, fichier));
            Directory.CreateDirectory(Path.GetDirectoryName(cible)!);
            // Existing targets are skipped rather than overwritten. The reported count is
            // therefore the number actually copied, which can be below `trouvees.Length`.
            if (!File.Exists(cible))
            {
                File.Copy(fichier, cible);
                copiees++;
            }
        }
        Oui($"{copiees} configurations copiees dans {configIp}");
    }

    /// <summary>
    /// Reprend les reglages de rotation d'IP-switcher (duree du repos des
    /// IP, VPN coupe en quittant) dans les preferences de Mimic.
    /// </summary>
    private static void ReprendreReglages(string etat)
    {
        if (!File.Exists(etat))
        {
            return;
        }
        JsonObject? ancien;
        try
        {
            // A root that is an array or a scalar yields null through `as`, and the method then
            // returns without any message.
            ancien = JsonNode.Parse(File.ReadAllText(etat)) as JsonObject;
        }
        catch (Exception erreur) when (erreur is IOException
            || erreur is UnauthorizedAccessException || erreur is JsonException)
        {
            Manque("Etat d'IP-switcher illisible : ses reglages ne sont pas repris.");
            return;
        }
        if (ancien is null)
        {
            return;
        }

        string reglages = Noms.Reglages;
        string? dossier = Path.GetDirectoryName(reglages);
        JsonObject courant;
        try
        {
            // A missing settings file, or one whose root is not an object, starts from an empty
            // object. A read or parse error aborts instead, so an unreadable file is never
            // replaced.
            if (File.Exists(reglages)
                && JsonNode.Parse(File.ReadAllText(reglages)) is JsonObject charge)
            {
                courant = charge;
            }
            else
            {
                courant = new JsonObject();
            }
        }
        catch (Exception erreur) when (erreur is IOException
            || erreur is UnauthorizedAccessException || erreur is JsonException)
        {
            Manque("Reglages de Mimic illisibles : ceux d'IP-switcher ne sont pas repris.");
            return;
        }

        // duree_minutes est reprise comme repos entre deux adresses IP,
        // seulement dans l'intervalle de 1 a 1 440 minutes.
        var reprises = new List<string>();
        // Keys already present in Mimic's settings always win. A number outside 1–1440 is ignored,
        // and so is a string such as `"30"`, because `TryGetValue<double>` fails on it. The cast
        // truncates: 30.7 minutes becomes 30.
        if (!courant.ContainsKey("vpnCooldownMinutes")
            && ancien["duree_minutes"] is JsonValue duree
            && duree.TryGetValue<double>(out double minutes)
            && minutes is >= 1 and <= 1440)
        {
            courant["vpnCooldownMinutes"] = (int)minutes;
            reprises.Add($"repos des IP {(int)minutes} min");
        }
        // Only a JSON boolean is taken over; the string `"true"` is not.
        if (!courant.ContainsKey("vpnDisconnectOnExit")
            && ancien["couper_en_quittant"] is JsonValue couper
            && couper.TryGetValue<bool>(out bool couperEnQuittant))
        {
            courant["vpnDisconnectOnExit"] = couperEnQuittant;
            reprises.Add(couperEnQuittant
                ? "VPN coupe en quittant"
                : "VPN garde en quittant");
        }
        // With nothing taken over, the settings file is neither created nor rewritten.
        if (reprises.Count == 0)
        {
            return;
        }
        // `dossier` cannot be null because `Noms.Reglages` always has a parent folder. Creating it
        // matters when the settings file did not exist yet.
        Directory.CreateDirectory(dossier!);
        // The whole object is written back indented. Keys that were already in the loaded settings
        // are kept unchanged.
        File.WriteAllText(reglages,
            courant.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        Oui("Reglages d'IP-switcher repris : " + string.Join(", ", reprises));
    }

    private static void SupprimerTache(string nomTache, List<string> etapesManuelles)
    {
        // The default here is no: an empty answer keeps the task. Any answer starting with `o`, in
        // either case, deletes it.
        Console.Write($"  Supprimer la tache planifiee « {nomTache} », devenue inutile ? (o/N) ");
        if (!(Console.ReadLine() ?? string.Empty).Trim().StartsWith("o", StringComparison.OrdinalIgnoreCase))
        {
            Info($"Tache « {nomTache} » conservee. Elle ne sert plus : Mimic ne l'appelle pas.");
            return;
        }
        // `/f` skips `schtasks`' own confirmation. A non-zero exit code or `-1` turns into a
        // warning plus a manual step.
        if (Lancer("schtasks", "/delete", "/tn", nomTache, "/f") == 0)
        {
            Oui($"Tache planifiee « {nomTache} » supprimee");
            return;
        }
        Manque($"La tache « {nomTache} » n'a pas pu etre supprimee (droits administrateur ?).");
        etapesManuelles.Add($"Supprimer la tache planifiee « {nomTache} » : Planificateur de taches, ou "
            + $"schtasks /delete /tn \"{nomTache}\" /f dans une console administrateur.");
    }

    /// <summary>
    /// Exit code 0 means the task was found. When `schtasks` cannot start, `Lancer` returns `-1`,
    /// so the task is treated as absent.
    /// </summary>
    private static bool TacheExiste(string nomTache) =>
        Lancer("schtasks", "/query", "/tn", nomTache) == 0;

    /// <summary>
    /// Returns the process exit code, or `-1` when the program cannot start or does not finish
    /// within 15 seconds.
    /// </summary>
    private static int Lancer(string fichier, params string[] arguments)
    {
        try
        {
            var demarrage = new ProcessStartInfo(fichier)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            foreach (string argument in arguments)
            {
                // `ArgumentList` quotes each argument on its own, so a task name containing spaces
                // reaches `schtasks` as one argument.
                demarrage.ArgumentList.Add(argument);
            }
            using Process? processus = Process.Start(demarrage);
            if (processus is null)
            {
                return -1;
            }
            // Both streams are redirected and read to the end here, so `schtasks` output never
            // appears in the installer's console.
            processus.StandardOutput.ReadToEnd();
            processus.StandardError.ReadToEnd();
            return processus.WaitForExit(15000) ? processus.ExitCode : -1;
        }
        catch (Exception erreur) when (erreur is System.ComponentModel.Win32Exception
            || erreur is InvalidOperationException || erreur is IOException)
        {
            return -1;
        }
    }

    private static void Titre(string texte)
    {
        Console.WriteLine();
        // The title is padded with `=` up to a fixed width. For example, the 21-character title
        // `"Reprise d'IP-switcher"` gets 43 signs, and a title longer than 64 characters gets
        // none.
        Ecrire("  == " + texte + " " + new string('=', Math.Max(0, 64 - texte.Length)), ConsoleColor.Cyan);
        Console.WriteLine();
    }

    private static void Ecrire(string texte, ConsoleColor couleur)
    {
        // The previous colour is saved and restored, so only this one line is coloured.
        ConsoleColor avant = Console.ForegroundColor;
        Console.ForegroundColor = couleur;
        Console.WriteLine(texte);
        Console.ForegroundColor = avant;
    }

    /// <summary>
    /// The `[ok]` and `[!]` prefixes are 10 characters wide, the same as `Info`'s indent, so the
    /// messages line up.
    /// </summary>
    private static void Oui(string texte) => Ecrire("  [ok]    " + texte, ConsoleColor.Green);

    private static void Manque(string texte) => Ecrire("  [!]     " + texte, ConsoleColor.Yellow);

    private static void Info(string texte) => Console.WriteLine("          " + texte);
}
