
/// <summary>
/// Joins path parts with Path.Combine after dropping null parts, so a null part is skipped instead
/// of throwing.
/// </summary>
public static class UtilString
{
    public static string CombinePaths(params string[] paths)
    {
        return Path.Combine(paths.Where(path => path != null).ToArray());
    }
}
