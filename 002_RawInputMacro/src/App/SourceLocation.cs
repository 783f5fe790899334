/*
 * Pairs a path with a SourceKind as a mutable value, with value equality and a readable text
 * form. Because it is a struct, SetPath and SetKind change only the copy they are called on. A
 * value held in a collection or returned from a method must have its modified copy stored back.
 */
using Localization;

namespace App;

internal struct SourceLocation : IEquatable<SourceLocation>
{
    private string path;
    private SourceKind kind;

    public SourceLocation(string path, SourceKind kind)
    {
        this.path = path;
        this.kind = kind;
    }

    public readonly string GetPath()
    {
        return path;
    }

    public void SetPath(string value)
    {
        path = value;
    }

    public readonly SourceKind GetKind()
    {
        return kind;
    }

    public void SetKind(SourceKind value)
    {
        kind = value;
    }

    public override readonly string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append(UiStrings.iz());
        builder.Append(UiStrings.a());
        // AjouterDescriptionTo always returns true, so a space always comes before the closing
        // brace.
        if (AjouterDescriptionTo(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    private readonly bool AjouterDescriptionTo(System.Text.StringBuilder builder)
    {
        builder.Append(UiStrings.JA());
        builder.Append(GetPath());
        builder.Append(UiStrings.J());
        builder.Append(GetKind().ToString());
        return true;
    }

    public static bool operator !=(SourceLocation first, SourceLocation second)
    {
        return !(first == second);
    }

    public static bool operator ==(SourceLocation first, SourceLocation second)
    {
        return first.Equals(second);
    }

    public override readonly int GetHashCode()
    {
        // A default instance has a null path, which hashes to zero here and equals only another
        // null path in Equals.
        return EqualityComparer<string>.Default.GetHashCode(path!) * -1521134295 + EqualityComparer<SourceKind>.Default.GetHashCode(kind);
    }

    public override readonly bool Equals(object? obj)
    {
        return obj is SourceLocation other && Equals(other);
    }

    public readonly bool Equals(SourceLocation other)
    {
        return EqualityComparer<string>.Default.Equals(path, other.path) && EqualityComparer<SourceKind>.Default.Equals(kind, other.kind);
    }

    /// <summary>
    /// Outputs the path, then the kind, matching the constructor's parameter order.
    /// </summary>
    public readonly void Deconstruct(out string path, out SourceKind kind)
    {
        path = GetPath();
        kind = GetKind();
    }
}
