using System.Reflection;
using System.Linq;
using UnityEngine;

namespace Mimic;

internal static class ExplosionsHilfe
{
    private static MethodInfo spawn;
    private static bool gemeldet;

    // Spawnt eine optische Explosion an der angegebenen Stelle, ohne
    // Schaden. Laeuft ueber Reflection (ParticleScriptExplosion.Spawn).
    // Parameter werden typbasiert befuellt: erster Vector3 = pos, float
    // mit Name *size* = groesse, *force* = kraft, *shake* = wackeln,
    // int *damage* = 0, Bool onlyParticle = true, disableSound = false;
    // uebrige Parameter mit ihren Default-Werten
    internal static void Effekt(ParticleScriptExplosion e, Vector3 pos,
        float groesse, float kraft, float wackeln)
    {
        if (e == null)
        {
            return;
        }

        try
        {
            if (spawn == null)
            {
                // Nimmt die Spawn-Methode mit den meisten Parametern
                spawn = typeof(ParticleScriptExplosion).GetMethods(
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .Where(m => m.Name == "Spawn")
                    .OrderByDescending(m => m.GetParameters().Length)
                    .FirstOrDefault();
            }

            if (spawn == null)
            {
                Plugin.Log.LogWarning("Explosion: keine Spawn-Methode gefunden.");
                return;
            }

            ParameterInfo[] parameter = spawn.GetParameters();
            if (!gemeldet)
            {
                gemeldet = true;
                Plugin.Log.LogInfo(
                    "Explosion-Spawn im Spiel: (" +
                    string.Join(", ", parameter.Select(p => p.ParameterType.Name + " " + p.Name)) + ")");
            }

            object[] argumente = new object[parameter.Length];
            bool positionBelegt = false;
            for (int i = 0; i < parameter.Length; i++)
            {
                ParameterInfo p = parameter[i];
                string name = p.Name.ToLowerInvariant();
                System.Type typ = p.ParameterType;

                object wert;
                if (typ == typeof(Vector3) && !positionBelegt)
                {
                    wert = pos;
                    positionBelegt = true;
                }
                else if (typ == typeof(float) && name.Contains("size"))
                {
                    wert = groesse;
                }
                else if (typ == typeof(float) && name.Contains("force"))
                {
                    wert = kraft;
                }
                else if (typ == typeof(float) && name.Contains("shake"))
                {
                    wert = wackeln;
                }
                else if (typ == typeof(int) && name.Contains("damage"))
                {
                    wert = 0;
                }
                else if (typ == typeof(bool) && name.Contains("onlyparticle"))
                {
                    wert = true;
                }
                else if (typ == typeof(bool) && name.Contains("disablesound"))
                {
                    wert = false;
                }
                else if (p.HasDefaultValue)
                {
                    wert = p.DefaultValue;
                }
                else
                {
                    wert = typ.IsValueType ? System.Activator.CreateInstance(typ) : null;
                }

                argumente[i] = wert;
            }

            spawn.Invoke(e, argumente);
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning("Explosion-Effekt fehlgeschlagen: " + (ex.InnerException ?? ex).Message);
        }
    }

    // Bodenhoehe unter der angegebenen Stelle: y des naechsten harten
    // Treffers (Collider ohne beweglichen Rigidbody, kein Spieler, kein
    // Tumble-Koerper, nicht unter ignorieren), oder false wenn kein Boden
    // gefunden wird
    internal static bool Boden(Vector3 von, Transform ignorieren, out float y)
    {
        y = 0f;
        // RaycastAll durch alle Koerper, gewertet wird nur harter Boden
        RaycastHit[] hits = Physics.RaycastAll(
            von + Vector3.up * 0.8f, Vector3.down, 4f,
            ~0, QueryTriggerInteraction.Ignore);
        // Nimmt den naechsten harten Hit
        float naechster = float.MaxValue;
        bool gefunden = false;
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider == null)
            {
                continue;
            }
            Rigidbody rb = hit.collider.attachedRigidbody;
            if (rb != null && !rb.isKinematic)
            {
                continue; // bewegliche Koerper: kein Boden
            }
            if (hit.collider.GetComponentInParent<PlayerAvatar>() != null
                || hit.collider.GetComponentInParent<PlayerTumble>() != null
                || (ignorieren != null && hit.collider.transform.IsChildOf(ignorieren)))
            {
                continue;
            }

            if (hit.distance < naechster)
            {
                naechster = hit.distance;
                y = hit.point.y;
                gefunden = true;
            }
        }

        return gefunden;
    }
}
