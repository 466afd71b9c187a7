/*
 * Enumerates four named kinds of rain sound, numbered from zero.
 */
using UnityEngine;

namespace PeltaRio;

internal enum RainSoundKind
{
    Cast,
    Impact,
    Explosion,
    Drill,
}
