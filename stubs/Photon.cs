// Stand-in for the Photon PUN network library (Photon.Pun, Photon.Realtime): room and master-client
// flags set by the host, players with actor numbers, and PhotonView.RPC, which records the call
// and runs the named method on the view's components at once, as a call to all clients does.
using System.Reflection;
using UnityEngine;

namespace Photon.Realtime
{
    public sealed class Player
    {
        public int ActorNumber;
        public string NickName = "";
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    public enum RpcTarget { All }

    public static class PhotonNetwork
    {
        public static bool InRoom { get; set; }
        public static bool IsMasterClient { get; set; }
        /// <summary>Every RPC sent, as "name → owner [arguments]", for the host to print.</summary>
        public static readonly List<string> SentRpcs = new();
    }

    public sealed class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public Player? Owner;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            var owner = Owner is null ? "-" : $"{Owner.NickName}#{Owner.ActorNumber}";
            PhotonNetwork.SentRpcs.Add($"{methodName} → {owner} [{string.Join(", ", parameters)}]");
            foreach (var component in gameObject.Components.OfType<MonoBehaviour>().ToArray())
            {
                var method = component.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == parameters.Length);
                try
                {
                    method?.Invoke(component, parameters);
                }
                catch (TargetInvocationException ex)
                {
                    Console.Error.WriteLine(ex.InnerException);
                }
            }
        }
    }
}
