// Stand-in for Photon PUN: whether this process plays alone, as the master client or as a client
// (set by the host), and RPCs delivered to the [PunRPC] methods of a view's object in this process
// when it is among the targets, every call recorded for the host to see what went to the others.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public class Player
    {
        public Player(int actorNumber, bool isMasterClient) { ActorNumber = actorNumber; IsMasterClient = isMasterClient; }
        public int ActorNumber { get; }
        public bool IsMasterClient { get; }
    }

    public struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player sender) { Sender = sender; }
        public Player Sender { get; }
    }

    public static class PhotonNetwork
    {
        /// <summary>Host: true in a multiplayer game, false in single player.</summary>
        public static bool InRoom { get; set; }
        /// <summary>Host: whether this process is the master client of its game.</summary>
        public static bool IsMasterClient { get; set; }
        public static Player LocalPlayer => new(IsMasterClient ? 1 : 2, IsMasterClient);
        /// <summary>Host: every RPC sent from this process.</summary>
        public static readonly List<(PhotonView view, string method, RpcTarget target, object[] args)> Sent = new();
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        List<(MonoBehaviour owner, MethodInfo method)> rpcs;

        public void RefreshRpcMonoBehaviourCache() =>
            rpcs = GetComponents().SelectMany(m => m.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(x => x.GetCustomAttribute<PunRPC>() != null).Select(x => (m, x))).ToList();

        IEnumerable<MonoBehaviour> GetComponents() => gameObject.GetComponentsInChildren<MonoBehaviour>(true).Where(m => m.gameObject == gameObject);

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            PhotonNetwork.Sent.Add((this, methodName, target, parameters));
            bool here = target == RpcTarget.All || target == RpcTarget.AllBuffered || target == RpcTarget.AllViaServer
                        || target == RpcTarget.MasterClient && (PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom);
            if (!here) return;
            if (rpcs == null) RefreshRpcMonoBehaviourCache();
            foreach (var (owner, method) in rpcs.Where(r => r.method.Name == methodName && r.owner))
            {
                var args = parameters.ToList();
                if (method.GetParameters().Length > args.Count) args.Add(new PhotonMessageInfo(PhotonNetwork.LocalPlayer));
                method.Invoke(owner, args.ToArray());
            }
        }
    }
}
