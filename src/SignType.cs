namespace eDeklaracje
{
    /// <summary>
    /// Values are positional, 0 to 3, so inserting or reordering members renumbers them.
    /// </summary>
    public enum SignType
    {
        XadesBesSha1,
        XadesBesSha256,
        XadesBesEDeklaracjeSha1,
        XadesBesEDeklaracjeSha256
    }
}
