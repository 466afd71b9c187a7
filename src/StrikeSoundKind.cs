/*
 * Enumerates seven named kinds of strike sound, numbered zero to six.
 */
using UnityEngine;

namespace PeltaRio;

internal enum StrikeSoundKind
{
    Launch,
    Lock,
    Engine,
    Warning,
    Beam,
    Release,
    Target,
}
