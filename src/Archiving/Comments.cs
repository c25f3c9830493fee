namespace Archiving
{
    /// <summary>
    /// The string table that ArchiveHasher reads. Only what the zip file needs has a value: the
    /// encoding of its names and the archive's extension; the texts stay empty.
    /// </summary>
    internal static class Comments
    {
        internal static readonly string string_438 = "utf-8";
        internal static readonly string string_439 = ".zip";
        internal static readonly string string_440 = "";
        internal static readonly string string_441 = "";
        internal static readonly string string_442 = "";
        internal static readonly string string_443 = "";
        internal static readonly string string_445 = "";
        internal static readonly string string_446 = "";
    }
}
