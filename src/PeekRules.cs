/*
 * Damage falls from a quarter of the magazine at the centre to an eighth at radius 3, and is zero
 * beyond that.
 */
namespace PeltaRio
{
    internal static class PeekRules
    {
        internal const float Radius = 3f;
        internal static float Damage(float magazine, float distance)
        {
            return distance <= Radius ? magazine * (.25f - .125f * UltimateRules.Clamp(distance / Radius, 0, 1)) : 0;
        }
    }
}
