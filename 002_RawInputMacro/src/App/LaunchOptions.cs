/*
 * Holds launch settings and compares them by value over all five fields. Parse reads the argument
 * list in one pass. It starts from the shared default and swaps in a modified copy at each
 * recognized flag, so no instance already handed out is changed. ToCommandLine writes the settings
 * back as one string.
 */
using System.Globalization;
using Localization;

namespace App;

internal sealed class LaunchOptions : IEquatable<LaunchOptions>
{
    private int? waitProcessId;
    private readonly string? filePath;
    private readonly string? studentName;
    private bool resume;
    private bool restart;

    private const string ArgApres = "--apres";
    private const string ArgReprendre = "--reprendre";
    private const string ArgFichier = "--fichier";
    private const string ArgEleve = "--eleve";

    /// <summary>
    /// Every Empty call returns this instance. The wait process id, resume and restart have public
    /// setters, so changing it in place would alter every later Empty and Parse result.
    /// </summary>
    private static readonly LaunchOptions ValeurParDefaut = new LaunchOptions(null, null, null, false, false);

    public LaunchOptions(int? waitProcessId = null, string? filePath = null, string? studentName = null, bool resume = false, bool restart = false)
    {
        this.waitProcessId = waitProcessId;
        this.filePath = filePath;
        this.studentName = studentName;
        this.resume = resume;
        this.restart = restart;
    }

    private Type EqualityContract => typeof(LaunchOptions);

    public int? GetWaitProcessId()
    {
        return waitProcessId;
    }

    public void SetWaitProcessId(int? value)
    {
        waitProcessId = value;
    }

    public string? FilePath
    {
        get => filePath;
        init => filePath = value;
    }

    public string? StudentName
    {
        get => studentName;
        init => studentName = value;
    }

    public bool IsResume()
    {
        return resume;
    }

    public void SetResume(bool value)
    {
        resume = value;
    }

    public bool IsRestart()
    {
        return restart;
    }

    public void SetRestart(bool value)
    {
        restart = value;
    }

    public static LaunchOptions Empty()
    {
        return ValeurParDefaut;
    }

    /// <summary>
    /// Arguments that match no known flag are skipped, and a repeated flag overwrites the earlier
    /// value. For example, ["--fichier", "a.txt", "--apres"] yields FilePath "a.txt" and resume
    /// true with no wait process id.
    /// </summary>
    public static LaunchOptions Parse(IReadOnlyList<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);

        var commande = Empty();
        for (var index = 0; index < arguments.Count; index++)
        {
            // This is null when the current argument is the last one, so the value checks below
            // fail and the flag is ignored.
            var suivante = index + 1 < arguments.Count ? arguments[index + 1] : null;
            var argument = arguments[index];
            if (argument == UiStrings.it())
            {
                // NumberStyles.None accepts digits only: "12" gives 12, while "-3" or " 12" fail.
                // On failure the loop does not skip ahead, so the next token is read as an
                // argument of its own.
                if (!int.TryParse(suivante, NumberStyles.None, CultureInfo.InvariantCulture, out var processId))
                {
                    continue;
                }

                var copie = commande.Clone();
                copie.SetWaitProcessId(processId);
                commande = copie;
                index++;
            }
            else if (argument == ArgFichier)
            {
                // A blank or missing value leaves the path unchanged and does not consume the next
                // token.
                if (string.IsNullOrWhiteSpace(suivante))
                {
                    continue;
                }

                // The private copy constructor carries the other fields over before the
                // initializer sets the path.
                commande = new LaunchOptions(commande) { FilePath = suivante };
                index++;
            }
            else if (argument == ArgEleve)
            {
                if (string.IsNullOrWhiteSpace(suivante))
                {
                    continue;
                }

                commande = new LaunchOptions(commande) { StudentName = suivante };
                index++;
            }
            else if (argument == ArgApres)
            {
                var copie = commande.Clone();
                copie.SetResume(true);
                commande = copie;
            }
            else if (argument == ArgReprendre)
            {
                var copie = commande.Clone();
                copie.SetRestart(true);
                commande = copie;
            }
        }

        return commande;
    }

    public string ToCommandLine()
    {
        var builder = new System.Text.StringBuilder();
        // The wait process id is written as the flag, a space and the invariant-culture number. The
        // trailing space is removed by TrimEnd when nothing follows.
        if (GetWaitProcessId() is int processId)
        {
            builder.Append(UiStrings.it()).Append(' ').Append(processId.ToString(CultureInfo.InvariantCulture)).Append(' ');
        }

        if (FilePath is not null)
        {
            builder.Append(ArgFichier).Append(UiStrings.iv()).Append(FilePath).Append(UiStrings.iW());
        }

        if (StudentName is not null)
        {
            builder.Append(ArgEleve).Append(UiStrings.iv()).Append(StudentName).Append(UiStrings.iW());
        }

        if (IsResume())
        {
            builder.Append(ArgApres);
        }

        return builder.ToString().TrimEnd();
    }

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append(UiStrings.iw());
        builder.Append(UiStrings.a());
        // AjouterDescriptionTo always returns true, so a space always precedes the closing brace.
        if (AjouterDescriptionTo(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    private bool AjouterDescriptionTo(System.Text.StringBuilder builder)
    {
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(UiStrings.iX());
        // A null process id formats as an empty string, and a null path or name appends nothing, so a
        // missing value leaves nothing between its labels.
        builder.Append(GetWaitProcessId().ToString());
        builder.Append(UiStrings.ix());
        builder.Append(FilePath);
        builder.Append(UiStrings.iY());
        builder.Append(StudentName);
        builder.Append(UiStrings.iy());
        builder.Append(IsResume().ToString());
        builder.Append(UiStrings.iZ());
        builder.Append(IsRestart().ToString());
        return true;
    }

    public static bool operator !=(LaunchOptions? first, LaunchOptions? second)
    {
        return !(first == second);
    }

    public static bool operator ==(LaunchOptions? first, LaunchOptions? second)
    {
        return ReferenceEquals(first, second) || first is not null && first.Equals(second);
    }

    public override int GetHashCode()
    {
        // Combines the type and all five fields with one multiplier, and null strings hash to
        // zero. The process id, resume and restart can be changed, so the hash changes with them
        // while an instance is stored as a key.
        return ((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<int?>.Default.GetHashCode(waitProcessId)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(filePath!)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(studentName!)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(resume)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(restart);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as LaunchOptions);
    }

    public bool Equals(LaunchOptions? other)
    {
        // EqualityContract is the same for every instance of this sealed class. Strings are
        // compared ordinally and case-sensitively.
        return ReferenceEquals(this, other) || other is not null && EqualityContract == other.EqualityContract && EqualityComparer<int?>.Default.Equals(waitProcessId, other.waitProcessId) && EqualityComparer<string?>.Default.Equals(filePath, other.filePath) && EqualityComparer<string?>.Default.Equals(studentName, other.studentName) && EqualityComparer<bool>.Default.Equals(resume, other.resume) && EqualityComparer<bool>.Default.Equals(restart, other.restart);
    }

    /// <summary>
    /// Returns a copy that can be changed through the setters without touching this instance.
    /// </summary>
    public LaunchOptions Clone()
        => new LaunchOptions(this);

    private LaunchOptions(LaunchOptions original)
    {
        waitProcessId = original.waitProcessId;
        filePath = original.filePath;
        studentName = original.studentName;
        resume = original.resume;
        restart = original.restart;
    }

    /// <summary>
    /// Outputs follow constructor order, so var (n, f, e, a, r) = options pairs with new
    /// LaunchOptions(n, f, e, a, r).
    /// </summary>
    public void Deconstruct(out int? processId, out string? fichierScript, out string? eleveCible, out bool apres, out bool reprendre)
    {
        processId = GetWaitProcessId();
        fichierScript = FilePath;
        eleveCible = StudentName;
        apres = IsResume();
        reprendre = IsRestart();
    }
}
