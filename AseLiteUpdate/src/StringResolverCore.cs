internal static partial class StringResolver
{
    [System.Flags]
    internal enum ResolverFlags
    {
        ReflectionCaller = 1,
        KnownCaller = 2,
        UnknownCaller = 4
    }

    /// <summary>
    /// Entry point used by AseLiteInstalUtils; goes through the same cache as Resolve.
    /// </summary>
    internal static string ResolveString(int id)
    {
        return Resolve(id);
    }

    /// <summary>
    /// Stand-in: the texts behind these ids are hidden in the product's own build, which is not
    /// here, so no text is decoded and none is written in their place. The id's own digits stand
    /// for the text.
    /// </summary>
    private static string ResolveCore(int id, bool store)
    {
        string value = id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (store)
        {
            cache.Store(id, value);
        }
        return value;
    }
}
