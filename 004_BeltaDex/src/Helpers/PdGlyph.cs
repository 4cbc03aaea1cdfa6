using System.Drawing;
using AgentModel.Common;

namespace BeltaDex.Helpers
{
    /// <summary>Stroke colours of the line icons drawn with LucideIcon.</summary>
    public static class PdGlyph
    {
        public static readonly Color WindowControl = PdColors.Ink700;
        public static readonly Color WindowControlHover = Color.White;
        public static readonly Color SelectArrow = PdColors.Ink700;
    }
}
