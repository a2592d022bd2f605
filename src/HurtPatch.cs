/*
 * Hooks the game's enemy damage call so that, on the host or in single player only, a MatAI on the
 * hurt enemy is told before and after each hit. Two helpers sit beside it: a delayed destroy that
 * runs as a coroutine on the plugin, and resource loading from Unity Resources or from the
 * assembly's embedded files.
 */
using System.Collections;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Matriochka;

[HarmonyPatch(typeof(EnemyHealth), "Hurt")]
internal static class HurtPatch
{
    static void Prefix(EnemyHealth __instance, int _damage)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        MatAI m = __instance.GetComponent<MatAI>();
        if (m) m.BeforeHurt(_damage);
    }
    static void Postfix(EnemyHealth __instance)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        MatAI m = __instance.GetComponent<MatAI>();
        if (m) m.AfterHurt();
    }
}

internal static class Util
{
    public static void DestroyLater(GameObject go, float delay)
    {
        if (Plugin.Instance && go) Plugin.Instance.StartCoroutine(Run(go, delay));
    }
    private static IEnumerator Run(GameObject go, float delay)
    {
        yield return new WaitForSeconds(delay);
        // The object may have been destroyed during the wait; returning here avoids destroying it
        // a second time.
        if (!go) yield break;
        if (SemiFunc.IsMultiplayer()) PhotonNetwork.Destroy(go);
        else Object.Destroy(go);
    }
}

internal static class Resource
{
    public static T Load<T>(string path) where T : Object
    {
        T r = Resources.Load<T>(path);
        // Falls back to the lowercased path when the exact-case lookup finds nothing.
        if (r == null) r = Resources.Load<T>(path.ToLowerInvariant());
        return r;
    }
    public static byte[] Embedded(string name)
    {
        using (System.IO.Stream s = typeof(Plugin).Assembly.GetManifestResourceStream(name))
        {
            if (s == null) throw new System.IO.FileNotFoundException("Embedded resource missing: " + name);
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
