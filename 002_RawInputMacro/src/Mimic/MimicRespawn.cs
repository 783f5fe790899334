using UnityEngine;

namespace Mimic;

/// So lange der Mimic weg ist, hält diese Komponente (nur Host) die Wartezeit bis zum
/// Wiederauftauchen bei höchstens <see cref="Plugin.RespawnTime"/> Sekunden.
public class MimicRespawn : MonoBehaviour
{
    private EnemyParent ep;
    private bool gesetzt;

    private void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        if (ep == null)
        {
            ep = GetComponent<EnemyParent>();
        }

        if (ep == null)
        {
            return;
        }

        if (ep.Spawned)
        {
            gesetzt = false;
            return;
        }

        if (gesetzt)
        {
            return;
        }

        gesetzt = true;
        float max = Plugin.RespawnTime.Value;
        if (max > 0f && ep.DespawnedTimer > max)
        {
            ep.DespawnedTimerSet(max, true);
            if (Plugin.DebugLog.Value)
            {
                Plugin.Log.LogInfo($"[Mimic] Weg – taucht in {ep.DespawnedTimer:0} s wieder auf (lauscht dann erst unsichtbar).");
            }
        }
    }
}
