/*
 * Rebuilds a combo box's items from the sorted files of a folder, optionally placing a leading
 * entry first, then reselects a remembered value. When that value is not among the listed files,
 * it is inserted near the top, with a marker appended unless it resolves to an existing file.
 * Listing the folder gives no files, rather than throwing, when the folder is blank or missing or
 * when IO or access errors occur. GetDisplayName turns a full path into the bare name that the
 * list matches against, so its result can be passed back in as the selected file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace App;

/// <summary>
/// Fills a macro picker with the macro files of a folder and re-selects a
/// remembered file, keeping it visible (with a missing marker when it cannot
/// be resolved) even when it is not listed in the folder.
/// Directory access is defensive and never throws.
/// </summary>
internal static class FileComboPopulator
{
    // Rebuilds the picker's items from the current folder, preserving the interchange
    // option and the current selection.
    internal static void PopulateFileCombo(ComboBox combo, string fullFolder,
        string? selectedFile, string? interchange)
    {
        ArgumentNullException.ThrowIfNull(combo, Localization.UiStrings.Eg());

        // Items are cleared and refilled between BeginUpdate and EndUpdate, so the control redraws
        // once.
        combo.BeginUpdate();
        combo.Items.Clear();

        MacroFileItem? interchangeItem = null;
        if (interchange is not null)
        {
            interchangeItem = new(string.Empty, interchange);
            combo.Items.Add(interchangeItem);
        }

        foreach (var file in GetMacroFiles(fullFolder))
            combo.Items.Add(new MacroFileItem(file, file));

        // Without a remembered file, the leading entry is selected, or nothing when there is no
        // leading entry.
        MacroFileItem? selected = interchangeItem;
        if (!string.IsNullOrWhiteSpace(selectedFile))
        {
            var name = selectedFile.Trim();
            // Matching ignores case and skips items with an empty Value, so a remembered name
            // never matches an entry that has no file value.
            var existing = combo.Items.OfType<MacroFileItem>()
                .FirstOrDefault(item => item.Value.Length > 0 &&
                                        item.Value.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                // Keep a macro that is not in the folder visible so the saved selection survives.
                var pathName = ResolvesToExistingFile(fullFolder, name) ? name : name + Localization.UiStrings.EH();
                existing = new MacroFileItem(name, pathName);
                // Index 1 keeps the inserted entry just after the leading entry; without one, it
                // goes first.
                combo.Items.Insert(interchange is not null ? 1 : 0, existing);
            }
            selected = existing;
        }

        combo.SelectedItem = selected;
        combo.EndUpdate();
    }

    private static IEnumerable<string> GetMacroFiles(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return Array.Empty<string>();

        try
        {
            // ToList forces the enumeration inside the try, so IO and access errors raised while
            // listing are caught here.
            return Directory.EnumerateFiles(folder, Localization.UiStrings.Eh())
                .Select(Path.GetFileName)
                .OfType<string>()
                .OrderBy(file => file, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    // Resolves a picker value against fullFolder and reports whether it names an existing file.
    internal static bool ResolvesToExistingFile(string fullFolder, string value)
    {
        var resolved = new RawInputMacro.Core.SecondaryMacroResolver(fullFolder).Resolve(value);
        return resolved is not null && File.Exists(resolved);
    }

    // Converts a full file path back to a picker value: a file directly in folder is stored as
    // a bare name so the picker shows it naturally; anything rooted outside stays as the full path.
    internal static string GetDisplayName(string filePath, string folder)
    {
        // Both sides are made full and stripped of trailing separators before comparing; for
        // example, folder D:\m\ and file D:\m\x both give D:\m, so x is returned. A null
        // directory, as for a root path, keeps the full path.
        var directory = Path.GetDirectoryName(filePath);
        var isInFolder = !string.IsNullOrWhiteSpace(folder) &&
                         directory is not null &&
                         string.Equals(
                             Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)),
                             Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)),
                             StringComparison.OrdinalIgnoreCase);
        return isInFolder ? Path.GetFileName(filePath) : filePath;
    }
}
