/*
 * Runs after most scripts each frame and re-pins the freeze owner's held gun and ammo display.
 */
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;

namespace PeltaRio;

[DefaultExecutionOrder(32000)]
public sealed class FrozenCasterPresentation : MonoBehaviour
{
    private void LateUpdate()
    {
        if (WorldFreeze.Owner != null && WorldFreeze.Owner.Data.gameObject == gameObject)
            WorldFreeze.SyncHeldPresentation();
    }
}
