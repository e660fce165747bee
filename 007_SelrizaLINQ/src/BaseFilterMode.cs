namespace Selriza.LINQ
{
    /// <summary>
    /// Filter the Mode
    /// </summary>
    public enum BaseFilterMode
    {
        /// <summary>
        /// Standard matches the filter value anywhere in the field.
        /// </summary>
        Standard = 0,
        StartsWith = 1
    }
}
