using HarmonyLib;
using Photon.Pun;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace PeltaRio;

// Block sends are not replicated while blocks are being resumed after a freeze
// or while a block peek is in progress.
[HarmonyPatch]
static class SuppressReplicatedArrivalBlocks
{
    private static IEnumerable<MethodBase> TargetMethods() =>
        AccessTools.GetDeclaredMethods(typeof(SyncPlayerMovement))
            .Where(m => m.Name == "SendBlock");
    /// <summary>
    /// A nonzero peek depth also suppresses the send, for nested peeks as well.
    /// </summary>
    private static bool Prefix() => !WorldFreeze.ResumingBlocks && PeekBlockScope.Depth == 0;
}
