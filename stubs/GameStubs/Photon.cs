// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime), not the network library: one client in
// memory. Views get IDs as they wake, RPCs to All run the [PunRPC] method on this client, and the
// room's master and offline state are plain settings.
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; set; } = 1;
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public static class PhotonNetwork
    {
        public static bool IsMasterClient { get; set; } = true;
        public static bool OfflineMode { get; set; }
        public static Photon.Realtime.Player LocalPlayer { get; } = new Photon.Realtime.Player();

        // Instantiates the item prefab of that name for the room.
        public static GameObject InstantiateItemRoom(string prefabName, Vector3 position, Quaternion rotation, bool roomOwned)
        {
            if (!ItemDatabase.TryGetItem(prefabName, out Item prefab))
                throw new ArgumentException("No item prefab named " + prefabName);
            GameObject spawned = Object.Instantiate(prefab.gameObject, position, rotation);
            PhotonView view = spawned.GetComponent<PhotonView>();
            Console.WriteLine("[Photon] Instantiated " + spawned.name + " at " + position + (view != null ? ", ViewID=" + view.ViewID : ""));
            return spawned;
        }

        public static void Destroy(GameObject target)
        {
            Console.WriteLine("[Photon] Destroyed " + target.name);
            Object.Destroy(target);
        }
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        private static int lastViewID;
        private MonoBehaviour[] rpcBehaviours;

        public int ViewID { get; private set; }
        public bool IsMine { get; set; } = true;

        private void Awake()
        {
            ViewID = ++lastViewID;
            views[ViewID] = this;
            rpcBehaviours = null;
        }

        public static PhotonView Find(int viewID) =>
            views.TryGetValue(viewID, out PhotonView view) && view != null ? view : null;

        public void RefreshRpcMonoBehaviourCache() =>
            rpcBehaviours = gameObject.components.OfType<MonoBehaviour>().ToArray();

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (rpcBehaviours == null)
                RefreshRpcMonoBehaviourCache();
            foreach (MonoBehaviour behaviour in rpcBehaviours)
            {
                MethodInfo method = behaviour.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method == null || !method.IsDefined(typeof(PunRPC)))
                    continue;
                method.Invoke(behaviour, parameters);
                return;
            }
            Debug.LogError("[Photon] No [PunRPC] method " + methodName + " on view " + ViewID);
        }
    }
}
