/*
 * After each TimeHandler update, the freeze clock is recaptured and zeroed again.
 */
using HarmonyLib;

namespace PeltaRio;

[HarmonyPatch(typeof(TimeHandler), "Update")]
static class FreezeWorldClock
{
    private static void Postfix() => WorldFreeze.CaptureClock();
}
