namespace EvneVex.Scrambling
{
    /// <summary>What <see cref="FieldPolicy"/> does with a leaf, as named in fields.json.</summary>
    internal enum FieldMode
    {
        Keep,
        Scramble,
        ScrambleDigits,
        Presence,
        Tracking,
    }
}
