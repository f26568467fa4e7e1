// Stand-in for Steam's peer-to-peer networking (Steamworks binding): P2P packets are UDP datagrams
// between 127.0.0.1 sockets, taken as delivered in order; nothing is resent, whatever the P2PSend value.

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Steamworks.Data;

namespace Steamworks
{
    public static class SteamNetworking
    {
        /// <summary>
        /// Raised, on the thread calling IsP2PPacketAvailable / ReadP2PPacket, for the first
        /// packet from a peer without a session. That peer's packets are held until
        /// AcceptP2PSessionWithUser (or dropped by CloseP2PSessionWithUser).
        /// </summary>
        public static Action<SteamId> OnP2PSessionRequest;

        private struct Incoming
        {
            public SteamId From;
            public int Channel;
            public byte[] Data;
            public Action Event;
        }

        // Filled by the receive thread (packets) and SteamMatchmaking (lobby events), in arrival
        // order, and emptied on the caller's thread by Pump.
        private static readonly ConcurrentQueue<Incoming> _incoming = new ConcurrentQueue<Incoming>();

        private static readonly object _sync = new object();
        private static readonly object _pumpLock = new object();
        private static readonly HashSet<ulong> _sessions = new HashSet<ulong>();
        private static readonly HashSet<ulong> _requested = new HashSet<ulong>();
        private static readonly Dictionary<ulong, List<Incoming>> _held = new Dictionary<ulong, List<Incoming>>();
        private static readonly List<Incoming> _ready = new List<Incoming>();

        /// <summary>
        /// Sends one datagram to the user the id names. A send also opens this side of the session,
        /// so that user's packets are not held. False when not initialized, the id names no
        /// stand-in user, or the packet is too large for one datagram.
        /// </summary>
        public static bool SendP2PPacket(SteamId steamId, byte[] data, int length, int nChannel, P2PSend sendType)
        {
            int port = SteamClient.PortOf(steamId);
            if (!SteamClient.IsRunning || port == 0 || data == null || length < 0 || length > data.Length)
            {
                return false;
            }

            byte[] datagram = SteamClient.NewDatagram(SteamClient.KindP2P, 4 + length);
            if (datagram.Length > 65507)
            {
                return false;
            }

            BitConverter.GetBytes(nChannel).CopyTo(datagram, SteamClient.HeaderSize);
            Buffer.BlockCopy(data, 0, datagram, SteamClient.HeaderSize + 4, length);

            OpenSession(steamId);
            return SteamClient.Send(port, datagram, datagram.Length);
        }

        public static bool IsP2PPacketAvailable(int channel = 0)
        {
            Pump(channel);

            lock (_sync)
            {
                return _ready.FindIndex(p => p.Channel == channel) >= 0;
            }
        }

        public static P2Packet? ReadP2PPacket(int channel = 0)
        {
            Pump(channel);

            lock (_sync)
            {
                int index = _ready.FindIndex(p => p.Channel == channel);
                if (index < 0)
                {
                    return null;
                }

                Incoming packet = _ready[index];
                _ready.RemoveAt(index);
                return new P2Packet { SteamId = packet.From, Data = packet.Data };
            }
        }

        public static bool AcceptP2PSessionWithUser(SteamId user)
        {
            OpenSession(user);
            return true;
        }

        /// <summary>
        /// Forgets the session and drops that user's unread packets; their next packet raises a
        /// new session request.
        /// </summary>
        public static bool CloseP2PSessionWithUser(SteamId user)
        {
            lock (_sync)
            {
                _sessions.Remove(user);
                _requested.Remove(user);
                _held.Remove(user);
                _ready.RemoveAll(p => p.From.Value == user.Value);
            }

            return true;
        }

        /// <summary>Called by the receive thread with the body after the common header.</summary>
        internal static void OnDatagram(SteamId from, byte[] body)
        {
            if (body.Length < 4)
            {
                return;
            }

            byte[] data = new byte[body.Length - 4];
            Buffer.BlockCopy(body, 4, data, 0, data.Length);
            _incoming.Enqueue(new Incoming { From = from, Channel = BitConverter.ToInt32(body, 0), Data = data });
        }

        /// <summary>Queues a (lobby) event to be raised on the caller's thread, in arrival order.</summary>
        internal static void Post(Action raise)
        {
            _incoming.Enqueue(new Incoming { Event = raise });
        }

        private static void OpenSession(SteamId user)
        {
            lock (_sync)
            {
                _sessions.Add(user);
                _requested.Remove(user);
                if (_held.TryGetValue(user, out List<Incoming> held))
                {
                    _held.Remove(user);
                    _ready.AddRange(held);
                }
            }
        }

        /// <summary>
        /// Moves received packets to the readable list (or holds them) and raises queued events,
        /// on the calling thread, in arrival order: a lobby event waits until the packets on this
        /// channel that arrived before it have been read. Handlers may call back in.
        /// </summary>
        private static void Pump(int channel)
        {
            lock (_pumpLock)
            {
                while (_incoming.TryPeek(out Incoming item))
                {
                    if (item.Event != null)
                    {
                        lock (_sync)
                        {
                            if (_ready.FindIndex(p => p.Channel == channel) >= 0)
                            {
                                return;
                            }
                        }

                        _incoming.TryDequeue(out _);
                        item.Event();
                        continue;
                    }

                    _incoming.TryDequeue(out _);

                    bool raiseRequest = false;
                    lock (_sync)
                    {
                        if (_sessions.Contains(item.From))
                        {
                            _ready.Add(item);
                        }
                        else
                        {
                            if (!_held.TryGetValue(item.From, out List<Incoming> held))
                            {
                                held = new List<Incoming>();
                                _held.Add(item.From, held);
                            }

                            held.Add(item);

                            raiseRequest = _requested.Add(item.From);
                        }
                    }

                    if (raiseRequest)
                    {
                        OnP2PSessionRequest?.Invoke(item.From);
                    }
                }
            }
        }
    }
}
