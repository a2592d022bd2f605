// Stand-in for Photon PUN networking: this client as master or not, views, RPCs and room objects.
// RPCs for this client run at once; everything sent is recorded for the host to read.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber;
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    public enum RpcTarget { All, Others, MasterClient }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public Player Sender;
    }

    public static class PhotonNetwork
    {
        public static Player LocalPlayer = new() { ActorNumber = 1 };
        public static Player MasterClient = LocalPlayer;
        // the prefab pool: registered prefabs, else the game's resources
        internal static readonly Dictionary<string, GameObject> prefabs = new();

        public static bool IsMasterClient => LocalPlayer == MasterClient;

        /// <summary>
        /// Destroys only the local copy; PUN destroys a networked object on every client.
        /// </summary>
        public static void Destroy(GameObject target) => UnityEngine.Object.Destroy(target);

        /// <summary>
        /// There is no master-client check here; PUN refuses room objects from any client but the
        /// master and returns null.
        /// </summary>
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation) =>
            UnityEngine.Object.Instantiate(prefabs.TryGetValue(prefabName, out GameObject p) ? p : Resources.Load<GameObject>(prefabName), position, rotation);
    }

    public class PhotonView : MonoBehaviour
    {
        private static int lastId;
        /// <summary>
        /// IDs count up from 1 across all views; PUN gives out view IDs in blocks of 1000 per actor
        /// number.
        /// </summary>
        private readonly int viewId = ++lastId;

        /// <summary>Host side: every RPC sent, in order.</summary>
        public static readonly List<(PhotonView view, string method, RpcTarget target, object[] args)> Sent = new();

        public int ViewID => viewId;

        public static PhotonView Find(int viewID)
        {
            foreach (GameObject go in GameObject.all)
                if (go.GetComponent<PhotonView>() is PhotonView v && v && v.viewId == viewID) return v;
            return null;
        }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            Sent.Add((this, methodName, target, parameters));
            if (target == RpcTarget.All || target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient)
                Receive(PhotonNetwork.LocalPlayer, methodName, parameters);
        }

        /// <summary>Host side: an RPC arriving from <paramref name="sender"/>.</summary>
        public void Receive(Player sender, string methodName, params object[] parameters)
        {
            foreach (MonoBehaviour mb in GetComponents())
                foreach (MethodInfo m in mb.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (m.Name == methodName && m.IsDefined(typeof(PunRPC)))
                    {
                        var args = new List<object>(parameters);
                        if (m.GetParameters().Length == args.Count + 1) args.Add(new PhotonMessageInfo { Sender = sender });
                        m.Invoke(mb, args.ToArray());
                    }
        }

        private MonoBehaviour[] GetComponents() => gameObject.components.FindAll(c => c is MonoBehaviour).ConvertAll(c => (MonoBehaviour)c).ToArray();
    }
}
