using System;

namespace Selriza.LINQ
{
    /// <summary>
    /// SortMode 
    /// </summary>    
    public class SortMode
    {
        /// <summary>
        /// 字段名
        /// </summary>
        /// <value>The field.</value>
        public string Field { get; set; }

        /// <summary>
        /// 升序
        /// </summary>
        /// <value><c>true</c> if ascending; otherwise, <c>false</c>.</value>
        public bool Ascending { get; set; }


        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // Produces "Field ASC" or "Field DESC", the form the DynaSort methods parse. A Field
            // containing a space would be cut at that space.
            return Field + " " + (Ascending ? "ASC" : "DESC");
        }
    }
}
