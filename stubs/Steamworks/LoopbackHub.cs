// Stand-in for the Steam servers: a lobby and relay hub on 127.0.0.1 (not Steamworks.NET API; see README).
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Steamworks
{
    // The first game process on the machine listens on the loopback port and keeps every lobby; each game
    // process (this one too) connects to it. It relays peer-to-peer packets between the connected users.
    // It lives as long as the process that started it; the others then reconnect and one of them takes over.
    internal sealed class LoopbackHub
    {
        private sealed class Peer
        {
            public Stream stream;
            public ulong user;
            public string name = "";
        }

        private readonly TcpListener listener;
        private readonly object gate = new object();
        private readonly Dictionary<ulong, Peer> users = new Dictionary<ulong, Peer>();
        private readonly Dictionary<ulong, LobbyState> lobbies = new Dictionary<ulong, LobbyState>();
        private ulong nextLobbyId = 109775240917000000UL;

        private LoopbackHub(TcpListener listener)
        {
            this.listener = listener;
        }

        // Starts a hub unless the port is taken (normally by another process's hub)
        public static bool TryStart(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                listener.Start();
            }
            catch (SocketException)
            {
                listener.Stop();
                return false;
            }

            LoopbackHub hub = new LoopbackHub(listener);
            Thread thread = new Thread(hub.AcceptLoop);
            thread.IsBackground = true;
            thread.Name = "Steam stand-in hub";
            thread.Start();
            return true;
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                client.NoDelay = true;
                Thread thread = new Thread(() => Serve(client));
                thread.IsBackground = true;
                thread.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            Peer peer = new Peer();
            peer.stream = client.GetStream();
            try
            {
                Op op;
                BinaryReader payload;
                while (Frame.Read(peer.stream, out op, out payload))
                {
                    lock (gate)
                    {
                        Handle(peer, op, payload);
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                lock (gate)
                {
                    Drop(peer);
                }
                client.Close();
            }
        }

        private void Handle(Peer peer, Op op, BinaryReader payload)
        {
            switch (op)
            {
                case Op.Hello:
                    peer.user = payload.ReadUInt64();
                    peer.name = payload.ReadString();
                    Peer previous;
                    if (users.TryGetValue(peer.user, out previous))
                    {
                        Drop(previous);
                    }
                    users[peer.user] = peer;
                    break;
                case Op.CreateLobby:
                    CreateLobby(peer, payload.ReadInt32());
                    break;
                case Op.JoinLobby:
                    JoinLobby(peer, payload.ReadUInt64());
                    break;
                case Op.LeaveLobby:
                    Leave(peer.user, payload.ReadUInt64());
                    break;
                case Op.SetLobbyData:
                    SetData(peer, payload.ReadUInt64(), payload.ReadString(), payload.ReadString(), false);
                    break;
                case Op.SetMemberData:
                    SetData(peer, payload.ReadUInt64(), payload.ReadString(), payload.ReadString(), true);
                    break;
                case Op.RequestLobbyList:
                    SendLobbyList(peer, payload);
                    break;
                case Op.SendP2P:
                    Relay(peer, payload.ReadUInt64(), payload.ReadInt32(), Frame.ReadBytes(payload));
                    break;
                case Op.Invite:
                    Invite(peer, payload.ReadUInt64());
                    break;
            }
        }

        private void CreateLobby(Peer peer, int maxMembers)
        {
            LobbyState lobby = new LobbyState();
            lobby.id = nextLobbyId++;
            lobby.maxMembers = maxMembers;
            lobby.owner = peer.user;
            lobby.members.Add(new LobbyState.Member { id = peer.user, name = peer.name });
            lobbies[lobby.id] = lobby;

            Send(peer, Op.LobbyCreated, w =>
            {
                w.Write((int)EResult.k_EResultOK);
                w.Write(lobby.id);
            });
            SendEnter(peer, lobby.id, EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess, lobby);
        }

        private void JoinLobby(Peer peer, ulong lobbyId)
        {
            LobbyState lobby;
            if (!lobbies.TryGetValue(lobbyId, out lobby))
            {
                SendEnter(peer, lobbyId, EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist, null);
                return;
            }

            if (lobby.Find(peer.user) == null)
            {
                if (lobby.members.Count >= lobby.maxMembers)
                {
                    SendEnter(peer, lobbyId, EChatRoomEnterResponse.k_EChatRoomEnterResponseFull, null);
                    return;
                }

                lobby.members.Add(new LobbyState.Member { id = peer.user, name = peer.name });
                SendMemberChange(lobby, peer.user, peer.name, true);
            }
            SendEnter(peer, lobbyId, EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess, lobby);
        }

        private static void SendEnter(Peer peer, ulong lobbyId, EChatRoomEnterResponse response, LobbyState lobby)
        {
            Send(peer, Op.LobbyEnter, w =>
            {
                w.Write(lobbyId);
                w.Write((int)response);
                if (lobby != null)
                {
                    lobby.Write(w);
                }
            });
        }

        private void Leave(ulong user, ulong lobbyId)
        {
            LobbyState lobby;
            if (!lobbies.TryGetValue(lobbyId, out lobby))
            {
                return;
            }

            LobbyState.Member member = lobby.Find(user);
            if (member == null)
            {
                return;
            }

            lobby.members.Remove(member);
            if (lobby.members.Count == 0)
            {
                lobbies.Remove(lobbyId);
                return;
            }

            // Steam hands the lobby over to the longest-standing member
            if (lobby.owner == user)
            {
                lobby.owner = lobby.members[0].id;
            }
            SendMemberChange(lobby, user, member.name, false);
        }

        private void SendMemberChange(LobbyState lobby, ulong user, string name, bool entered)
        {
            Broadcast(lobby, Op.MemberChange, w =>
            {
                w.Write(lobby.id);
                w.Write(user);
                w.Write(name);
                w.Write(entered);
                w.Write(lobby.owner);
            });
        }

        // Lobby data may be set by the owner only, member data by each member for itself
        private void SetData(Peer peer, ulong lobbyId, string key, string value, bool memberData)
        {
            LobbyState lobby;
            if (!lobbies.TryGetValue(lobbyId, out lobby))
            {
                return;
            }

            LobbyState.Member member = lobby.Find(peer.user);
            if (memberData && member != null)
            {
                member.data[key] = value;
            }
            else if (!memberData && lobby.owner == peer.user)
            {
                lobby.data[key] = value;
            }
            else
            {
                return;
            }

            Broadcast(lobby, memberData ? Op.MemberData : Op.LobbyData, w =>
            {
                w.Write(lobbyId);
                w.Write(peer.user);
                w.Write(key);
                w.Write(value);
            });
        }

        // Every user on this machine is everyone's friend, so friends-only lobbies are listed as public ones
        private void SendLobbyList(Peer peer, BinaryReader payload)
        {
            int filterCount = payload.ReadInt32();
            string[] keys = new string[filterCount];
            string[] values = new string[filterCount];
            for (int i = 0; i < filterCount; ++i)
            {
                keys[i] = payload.ReadString();
                values[i] = payload.ReadString();
            }

            List<LobbyState> found = new List<LobbyState>();
            foreach (LobbyState lobby in lobbies.Values)
            {
                bool matches = lobby.members.Count < lobby.maxMembers;
                for (int i = 0; matches && i < filterCount; ++i)
                {
                    string value;
                    matches = lobby.data.TryGetValue(keys[i], out value) && value == values[i];
                }
                if (matches)
                {
                    found.Add(lobby);
                }
            }

            Send(peer, Op.LobbyList, w =>
            {
                w.Write(found.Count);
                foreach (LobbyState lobby in found)
                {
                    lobby.Write(w);
                }
            });
        }

        private void Relay(Peer peer, ulong to, int channel, byte[] data)
        {
            Peer target;
            if (users.TryGetValue(to, out target))
            {
                Send(target, Op.P2P, w =>
                {
                    w.Write(peer.user);
                    w.Write(channel);
                    Frame.WriteBytes(w, data);
                });
            }
            else
            {
                Send(peer, Op.P2PFail, w => w.Write(to));
            }
        }

        // The overlay's invite dialog has no one to pick from here: every other user not in the lobby is invited
        private void Invite(Peer peer, ulong lobbyId)
        {
            LobbyState lobby;
            if (!lobbies.TryGetValue(lobbyId, out lobby))
            {
                return;
            }

            foreach (Peer other in users.Values)
            {
                if (other != peer && lobby.Find(other.user) == null)
                {
                    Send(other, Op.Invited, w =>
                    {
                        w.Write(lobbyId);
                        w.Write(peer.user);
                        w.Write(peer.name);
                    });
                }
            }
        }

        private void Broadcast(LobbyState lobby, Op op, System.Action<BinaryWriter> payload)
        {
            foreach (LobbyState.Member member in lobby.members)
            {
                Peer target;
                if (users.TryGetValue(member.id, out target))
                {
                    Send(target, op, payload);
                }
            }
        }

        // A peer that went away is dropped by its own reader thread
        private static void Send(Peer peer, Op op, System.Action<BinaryWriter> payload)
        {
            try
            {
                Frame.Write(peer.stream, op, payload);
            }
            catch (IOException)
            {
            }
            catch (System.ObjectDisposedException)
            {
            }
        }

        // The user of a connection that ended (or was replaced by a new one) leaves its lobbies
        private void Drop(Peer peer)
        {
            Peer current;
            if (!users.TryGetValue(peer.user, out current) || current != peer)
            {
                return;
            }

            users.Remove(peer.user);
            foreach (LobbyState lobby in new List<LobbyState>(lobbies.Values))
            {
                Leave(peer.user, lobby.id);
            }
        }
    }
}
