using System.Windows.Media;

namespace Selriza.WPF
{
    /// <summary>
    /// This class is used for defining a segment shown in <see cref="NodeSegment"/>
    /// </summary>
    public class Node
    {
        public Node()
        {
            // Defaults to a one-unit stroke so a segment gets a visible outline unless this is
            // changed.
            StrokeThickness = 1;
        }

        /// <summary>
        /// The numeric value of this segment
        /// </summary>
        public double Value { get; set; }
        /// <summary>
        /// The Stroke color
        /// </summary>
        public Brush Color { get; set; }
        /// <summary>
        /// The stroke thikness of this segment
        /// </summary>
        public double StrokeThickness { get; set; }
    }
}
