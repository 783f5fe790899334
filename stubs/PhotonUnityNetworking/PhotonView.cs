// Stand-in for Photon PUN (PhotonUnityNetworking.dll), the game's networking: one process
// and no network. PhotonView.RPC calls the [PunRPC] method on the view's GameObject here
// when the target takes in this client (All), and sends nowhere else.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Photon.Pun
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public enum RpcTarget { All, Others }

    public static class PhotonNetwork
    {
        // Set by the host: whether this client is in a room and whether it is the master.
        public static bool InRoom;
        public static bool IsMasterClient = true;
    }

    public class PhotonView : MonoBehaviour
    {
        static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        static int lastId;
        int viewId;

        public int ViewID
        {
            get
            {
                if (viewId == 0) views[viewId = ++lastId] = this;
                return viewId;
            }
        }

        public static PhotonView Find(int viewID) => views.TryGetValue(viewID, out var v) && v ? v : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.Others) return;
            foreach (var mb in GetComponents<MonoBehaviour>())
            {
                var m = mb.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(x => x.Name == methodName && x.IsDefined(typeof(PunRPC)));
                if (m != null) m.Invoke(mb, parameters);
            }
        }
    }
}
