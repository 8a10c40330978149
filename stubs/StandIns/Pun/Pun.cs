// Stand-in for Photon PUN networking. Only this process runs: RPCs meant for this client are called at
// once, what would go to other clients is logged and kept in PhotonNetwork.SentRpcs, and the stand-in
// game plays remote players through SimulatePlayerJoin and DeliverRemoteRpc.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; set; }

        public Player(int actorNumber, string nickName)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
        }

        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
    }
}

namespace Photon.Pun
{
    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    public struct PhotonMessageInfo
    {
    }

    public class PhotonStream
    {
    }

    public interface IPunObservable
    {
        void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info);
    }

    public class PhotonView : MonoBehaviour
    {
        /// <summary>
        /// IsMine here is a serialized flag with a public setter that defaults to true. In PUN it
        /// is read-only and follows the view's ownership.
        /// </summary>
        [SerializeField] bool _isMine = true;
        [SerializeField] Player _owner;

        public int ViewID;

        // Set by the host for remote players' views.
        public bool IsMine
        {
            get => _isMine;
            set => _isMine = value;
        }

        public Player Owner
        {
            get => _owner ?? (IsMine ? PhotonNetwork.LocalPlayer : null);
            set => _owner = value;
        }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            parameters = parameters ?? new object[0];
            // Every All target runs here at once, although in PUN the ViaServer ones run on this
            // client only when the server echoes them back. RPCs bound for other clients are only
            // logged and stored.
            bool local = target == RpcTarget.All || target == RpcTarget.AllBuffered
                || target == RpcTarget.AllViaServer || target == RpcTarget.AllBufferedViaServer
                || target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient;
            bool remote = target != RpcTarget.MasterClient || !PhotonNetwork.IsMasterClient;
            if (remote)
            {
                PhotonNetwork.SentRpcs.Add(new PhotonNetwork.SentRpc(methodName, target, parameters));
                string to = target == RpcTarget.MasterClient ? "MasterClient" : "Others";
                PhotonNetwork.Log($"RPC {methodName}({string.Join(", ", parameters)}) -> {to} (view {ViewID}, {target})");
            }
            if (local)
                PhotonNetwork.Execute(this, methodName, parameters);
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
    }

    // Listens for room events while enabled.
    public class MonoBehaviourPunCallbacks : MonoBehaviourPun
    {
        public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
    }

    public static class PhotonNetwork
    {
        public sealed class SentRpc
        {
            public string MethodName { get; }
            public RpcTarget Target { get; }
            public object[] Args { get; }

            public SentRpc(string methodName, RpcTarget target, object[] args)
            {
                MethodName = methodName;
                Target = target;
                Args = args;
            }
        }

        static readonly List<object> _targets = new List<object>();
        static readonly List<Player> _players = new List<Player>();

        // Every RPC that would have left this process, oldest first.
        public static readonly List<SentRpc> SentRpcs = new List<SentRpc>();

        public static Player LocalPlayer { get; } = new Player(1, "Player");
        /// <summary>
        /// IsMasterClient is fixed at true in this stub, so MasterClient RPCs always run locally
        /// and are never recorded. In PUN it depends on the room and is false on other clients.
        /// </summary>
        public static bool IsMasterClient { get; } = true;

        public static void AddCallbackTarget(object target)
        {
            if (!_targets.Contains(target))
                _targets.Add(target);
        }

        public static void RemoveCallbackTarget(object target) => _targets.Remove(target);

        // A remote player joins the room: every live callback target hears of it.
        public static void SimulatePlayerJoin(Player newPlayer)
        {
            _players.Add(newPlayer);
            Log($"Player {newPlayer} entered the room");
            foreach (var t in _targets.ToArray())
                if (t is MonoBehaviourPunCallbacks cb && cb != null)
                    cb.OnPlayerEnteredRoom(newPlayer);
        }

        // Runs an RPC on the view as if the view's owner had sent it from another client.
        public static void DeliverRemoteRpc(PhotonView view, string methodName, params object[] args)
        {
            args = args ?? new object[0];
            Log($"RPC {methodName}({string.Join(", ", args)}) <- {view.Owner} (view {view.ViewID})");
            Execute(view, methodName, args);
        }

        // Clears the sent RPCs and the joined players.
        public static void Reset()
        {
            SentRpcs.Clear();
            _players.Clear();
        }

        internal static void Log(string message) => StandInRuntime.LogSink?.Invoke("[PUN] " + message);

        // Calls each [PunRPC] method of that name and argument count on the view's GameObject.
        internal static void Execute(PhotonView view, string methodName, object[] args)
        {
            bool found = false;
            foreach (var mb in view.GetComponents<MonoBehaviour>())
            {
                foreach (var m in mb.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (m.Name != methodName || m.GetCustomAttribute<PunRPC>() == null)
                        continue;
                    if (m.GetParameters().Length != args.Length)
                        continue;
                    found = true;
                    try
                    {
                        m.Invoke(mb, args);
                    }
                    catch (TargetInvocationException e)
                    {
                        ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    }
                    break;
                }
            }
            if (!found)
                Debug.LogError($"[PUN] RPC method '{methodName}' with {args.Length} argument(s) not found on view {view.ViewID}");
        }
    }
}
