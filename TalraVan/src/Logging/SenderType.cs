namespace TalraVan.Logging
{
    /// <summary>
    /// Values are explicit, so reordering the members doesn't change them.
    /// </summary>
    public enum SenderType
    {
        System = 0,
        Form = 1,
        Catalog = 2,
        // Other names callers use for the same values.
        Library = System,
    }
}
