/*
 * Defines the paths version control treats as reserved, namely ".beutl" state folders and ".tmp"
 * files, both matched case-insensitively. It also defines the gitignore, gitattributes and
 * pathspec lines that express these rules and the document line-ending rules. Every glob is built
 * with CreateCaseInsensitiveGlob so it matches any letter case.
 */
using System.Text;

namespace Beutl.Editor.VersionControl;

internal static class ProjectPathRules
{
    private const string TemporaryFileExtension = ".tmp";

    public static IReadOnlyList<string> DocumentExtensions { get; } = [".bep", ".scene", ".belm"];

    public static IReadOnlyList<string> GitIgnoreLines { get; } = [$"**/{CreateCaseInsensitiveGlob(".beutl")}/", $"*{CreateCaseInsensitiveGlob(TemporaryFileExtension)}"];

    /// <summary>
    /// For example, ".bep" becomes "*.[bB][eE][pP] text eol=lf".
    /// </summary>
    public static IReadOnlyList<string> DocumentAttributeLines { get; } = DocumentExtensions
        .Select(static extension => $"*{CreateCaseInsensitiveGlob(extension)} text eol=lf")
        .ToArray();

    public static IReadOnlyList<string> ExcludedPathspecSuffixes { get; } =
    [
        $"**/{CreateCaseInsensitiveGlob(".beutl")}/**",
        $"**/*{CreateCaseInsensitiveGlob(TemporaryFileExtension)}"
    ];

    public static bool IsTemporaryFile(string path)
        => path.EndsWith(TemporaryFileExtension, StringComparison.OrdinalIgnoreCase);

    public static bool IsStateFolderName(string name)
        => string.Equals(name, ".beutl", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Splits only on '/', so callers must pass forward-slash relative paths; any segment named
    /// .beutl reserves the path.
    /// </summary>
    public static bool IsReserved(string projectRelativePath)
        => IsTemporaryFile(projectRelativePath) || projectRelativePath.Split('/').Any(IsStateFolderName);

    public static string CreateCaseInsensitiveGlob(string value)
    {
        // Four times the length covers the worst case, where every character becomes a
        // four-character bracket group.
        StringBuilder builder = new(value.Length * 4);
        foreach (char c in value)
        {
            // Only ASCII lowercase letters are expanded; an uppercase input letter is copied as-is
            // and matches only that case.
            if (c is >= 'a' and <= 'z')
                builder.Append('[').Append(c).Append(char.ToUpperInvariant(c)).Append(']');
            else
                builder.Append(c);
        }
        return builder.ToString();
    }
}
