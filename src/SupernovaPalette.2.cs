namespace PeltaRio
{
    /// <summary>
    /// Shared colours for the supernova art, as RGB components in the 0 to 1 range.
    /// </summary>
    internal static class SupernovaPalette
    {
        internal static Pigment Violet = new Pigment(.68f, .15f, 1);
        internal static Pigment Pink = new Pigment(.97f, .43f, .96f);
        internal static Pigment White = new Pigment(.96f, .91f, 1);
        internal static Pigment Ink = new Pigment(.035f, .02f, .065f);
    }
}
