// Stand-in for Photon PUN (Photon.Pun): a plain replacement, not PUN, with only the members that REPOBirdMod and its
// example host call. There is no network: an RPC to All runs at once on this client, as PUN runs it on the sender.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    public class PunRPC : Attribute
    {
    }

    public enum RpcTarget
    {
        All
    }

    public struct PhotonMessageInfo
    {
        public bool SenderIsMasterClient;
    }

    public static class PhotonNetwork
    {
        public static bool IsMasterClient { get; set; } = true;
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;

        // Runs the named [PunRPC] method of this object's components, with this client named as the sender.
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            Debug.Log($"rpc {methodName}({string.Join(", ", parameters)})");

            PhotonMessageInfo info = new() { SenderIsMasterClient = PhotonNetwork.IsMasterClient };

            foreach (Component component in gameObject.GetComponents<Component>())
            {
                MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (method == null || !method.IsDefined(typeof(PunRPC)))
                    continue;

                method.Invoke(component, parameters.Append(info).Take(method.GetParameters().Length).ToArray());
            }
        }
    }
}
