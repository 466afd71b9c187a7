/*
 * Four shared static opaque colours (alpha 1) for use in painting code.
 */
namespace PeltaRio;

internal static class SupernovaPalette
{
    internal static Pigment Violet = new(.68f, .15f, 1f, 1f);
    internal static Pigment Pink = new(.97f, .43f, .96f, 1f);
    internal static Pigment White = new(.96f, .91f, 1f, 1f);
    internal static Pigment Ink = new(.035f, .02f, .065f, 1f);
}
