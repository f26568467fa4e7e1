/*
 * Holds the active network manager in a static property and exposes its role and connection flags
 * plus typed views of it. Every flag reads false while no manager is set. SetManager replaces the
 * manager, and passing null makes all flags false again.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using BelviFen.Serialization;
using BelviFen.Replay;
using GGUtil;
using AOT;

namespace BelviFen
{
    public static class Net
    {
        public static INetManager manager { get; private set; }
    
        public static bool isHost => manager != null && manager.IsHost();
        public static bool isClient => manager != null && manager.IsClient();
        public static bool isSinglePlayer => manager != null && manager.IsSinglePlayer();
        public static bool isReplay => manager != null && manager.IsReplay();

        public static bool isHostAndConnected => manager != null && manager.IsHostAndConnected();
        public static bool isClientAndConnected => manager != null && manager.IsClientAndConnected();
        public static bool isSinglePlayerAndConnected => manager != null && manager.IsSinglePlayerAndConnected();
        public static bool isReplayAndConnected => manager != null && manager.IsReplayAndConnected();
        public static bool isConnected => manager != null && manager.IsConnected();

        /// <summary>
        /// Unlike the flags, this dereferences manager without a null check, so a manager must be
        /// set first.
        /// </summary>
        public static NetworkState state => manager.GetNetworkState();

        /// <summary>
        /// Each typed accessor uses as, so it returns null when the manager is another kind. For
        /// example, host is null while a client manager is set.
        /// </summary>
        public static NetHostManager host => manager as NetHostManager;
        public static NetClientManager client => manager as NetClientManager;
        public static NetSinglePlayerManager singlePlayer => manager as NetSinglePlayerManager;
        public static NetReplayManager replay => manager as NetReplayManager;

        public static void SetManager(INetManager managerToSet)
        {
            manager = managerToSet;
        }
    }
}
