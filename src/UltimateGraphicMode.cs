/*
 * Enumerates seven named ultimate graphic modes, numbered zero to six.
 */
using UnityEngine;

namespace PeltaRio;

internal enum UltimateGraphicMode
{
    Card,
    Warning,
    Explosion,
    Hud,
    Health,
    Decay,
    RainCast,
}
