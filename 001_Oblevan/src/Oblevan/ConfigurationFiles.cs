namespace Oblevan
{
    /// <summary>
    /// Named by "using static" in several files; none of its members is used.
    /// </summary>
    public static class ConfigurationFiles
    {
    }
}
