/*
 * Checks that revision strings are hexadecimal Git object IDs and tells full IDs from abbreviated
 * ones.
 */
namespace Beutl.Editor.VersionControl;

internal static class GitRevisionValidator
{
    public static bool IsHexadecimalRevision(string revision)
    {
        if (revision is null)
        {
            return false;
        }

        var length = revision.Length;
        // For example, "abc1" passes, while "abc" (too short) or "xyz1" (not hex) fail.
        return length is >= 4 and <= 64 && revision.All(char.IsAsciiHexDigit);
    }

    public static bool IsAbbreviatedObjectId(string revision)
    {
        // 40 and 64 are the full SHA-1 and SHA-256 lengths, so any other valid length counts as
        // abbreviated.
        return revision.Length is not 40 and not 64 && IsHexadecimalRevision(revision);
    }

    public static void ValidateCommitId(string revision, string paramName)
    {
        // Null or blank input fails here before the hex check runs.
        ArgumentException.ThrowIfNullOrWhiteSpace(revision, paramName);
        if (!IsHexadecimalRevision(revision))
        {
            throw new ArgumentException("The commit revision must be a hexadecimal object ID between 4 and 64 characters.", paramName);
        }
    }
}
