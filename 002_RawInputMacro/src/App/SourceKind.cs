/*
 * The kind that SourceLocation pairs with a path. Nothing in the program names a kind of its own,
 * so the type has no named values; default(SourceKind) is the only kind a location takes.
 */
namespace App;

internal enum SourceKind
{
}
