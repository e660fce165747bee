namespace Selriza.LINQ
{
    /// <summary>
    /// Base filter for filter string
    /// </summary>
    public class BaseFilter
    {
        /// <summary>
        /// Gets or sets the field name.
        /// </summary>
        /// <value>The field.</value>
        public string Field { get; set; }
        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>The value.</value>
        public string Value { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [reverse check].
        /// </summary>
        /// <value><c>true</c> if [reverse check]; otherwise, <c>false</c>.</value>
        public bool ReverseCheck { get; set; }
        /// <summary>
        /// Gets or sets the mode.
        /// </summary>
        /// <value>The mode.</value>
        public BaseFilterMode Mode { get; set; }

    }
}
