/*
 * Pairs a text string with a System.Drawing color, and neither value is validated.
 */
using System.Drawing;

namespace Lannetra.Components.ElsterBsObjectLibrary
{
    public class DetailsModel
    {
        public string Text { get; set; }
        public Color Color { get; set; }
    }
}
