// Stand-in for the Steam client running beside the game: its state and its link to the loopback hub (not Steamworks.NET API; see README).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Steamworks
{
    // One signed-in user (id from the process id, name from STC2_NET_NAME or the account name) linked to the hub
    // on 127.0.0.1:STC2_NET_PORT (default 27600). Frames from the hub are read on a thread and applied, in order,
    // on the game's thread by Pump; what they change is announced through the callback queue.
    internal sealed class LoopbackClient
    {
        public const int DefaultPort = 27600;
        private const float ReconnectInterval = 1.0f;

        private struct Packet
        {
            public ulong from;
            public int channel;
            public byte[] data;
        }

        public readonly CSteamID user;
        public readonly string name;
        private readonly int port;

        private TcpClient tcp;
        private Stream stream;
        private ConcurrentQueue<KeyValuePair<Op, BinaryReader>> inbox;
        private DateTime lastConnectAttempt;

        // Lobbies the user is in, and those of the last lobby list
        private readonly Dictionary<ulong, LobbyState> lobbies = new Dictionary<ulong, LobbyState>();
        private readonly List<ulong> lobbyList = new List<ulong>();
        private readonly List<KeyValuePair<string, string>> listFilters = new List<KeyValuePair<string, string>>();
        private readonly Dictionary<ulong, string> names = new Dictionary<ulong, string>();

        // P2P: users with an open session, packets received, packets waiting for the session to be accepted
        private readonly HashSet<ulong> sessions = new HashSet<ulong>();
        private readonly List<Packet> received = new List<Packet>();
        private readonly Dictionary<ulong, List<Packet>> waiting = new Dictionary<ulong, List<Packet>>();

        public LoopbackClient()
        {
            user = new CSteamID(76561197960265728UL + (ulong)Environment.ProcessId);
            name = Environment.GetEnvironmentVariable("STC2_NET_NAME");
            if (string.IsNullOrEmpty(name))
            {
                name = Environment.UserName;
            }
            names[user.m_SteamID] = name;

            int setting;
            port = int.TryParse(Environment.GetEnvironmentVariable("STC2_NET_PORT"), out setting) ? setting : DefaultPort;
        }

        public bool LoggedOn
        {
            get { return stream != null; }
        }

        // Connects to the hub, starting it in this process when no process has one yet
        public void Connect()
        {
            lastConnectAttempt = DateTime.UtcNow;
            for (int attempt = 0; attempt < 2 && stream == null; ++attempt)
            {
                TcpClient client = new TcpClient();
                try
                {
                    client.Connect(IPAddress.Loopback, port);
                }
                catch (SocketException)
                {
                    client.Dispose();
                    LoopbackHub.TryStart(port);
                    continue;
                }

                client.NoDelay = true;
                tcp = client;
                Stream linkStream = client.GetStream();
                ConcurrentQueue<KeyValuePair<Op, BinaryReader>> linkInbox = new ConcurrentQueue<KeyValuePair<Op, BinaryReader>>();
                stream = linkStream;
                inbox = linkInbox;
                Send(Op.Hello, w =>
                {
                    w.Write(user.m_SteamID);
                    w.Write(name);
                });

                Thread reader = new Thread(() => ReadLoop(linkStream, linkInbox));
                reader.IsBackground = true;
                reader.Name = "Steam stand-in client";
                reader.Start();
            }
        }

        public void Close()
        {
            if (tcp != null)
            {
                tcp.Close();
            }
            tcp = null;
            stream = null;
        }

        private static void ReadLoop(Stream linkStream, ConcurrentQueue<KeyValuePair<Op, BinaryReader>> linkInbox)
        {
            try
            {
                Op op;
                BinaryReader payload;
                while (Frame.Read(linkStream, out op, out payload))
                {
                    linkInbox.Enqueue(KeyValuePair.Create(op, payload));
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            linkInbox.Enqueue(KeyValuePair.Create(Op.Disconnected, (BinaryReader)null));
        }

        public bool Send(Op op, Action<BinaryWriter> payload)
        {
            if (stream == null)
            {
                return false;
            }

            try
            {
                Frame.Write(stream, op, payload);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        // Applies what the hub sent; while offline, tries to reach a hub again now and then
        public void Pump()
        {
            if (stream == null)
            {
                if ((DateTime.UtcNow - lastConnectAttempt).TotalSeconds >= ReconnectInterval)
                {
                    Connect();
                }
                return;
            }

            KeyValuePair<Op, BinaryReader> frame;
            while (stream != null && inbox.TryDequeue(out frame))
            {
                Apply(frame.Key, frame.Value);
            }
        }

        private void Apply(Op op, BinaryReader payload)
        {
            switch (op)
            {
                case Op.LobbyCreated:
                    CallbackQueue.Post(new LobbyCreated_t { m_eResult = (EResult)payload.ReadInt32(), m_ulSteamIDLobby = payload.ReadUInt64() });
                    break;
                case Op.LobbyEnter:
                    ApplyEnter(payload);
                    break;
                case Op.LobbyList:
                    ApplyLobbyList(payload);
                    break;
                case Op.LobbyData:
                case Op.MemberData:
                    ApplyData(op, payload);
                    break;
                case Op.MemberChange:
                    ApplyMemberChange(payload);
                    break;
                case Op.P2P:
                    Receive(new Packet { from = payload.ReadUInt64(), channel = payload.ReadInt32(), data = Frame.ReadBytes(payload) });
                    break;
                case Op.P2PFail:
                    ulong to = payload.ReadUInt64();
                    sessions.Remove(to);
                    CallbackQueue.Post(new P2PSessionConnectFail_t { m_steamIDRemote = new CSteamID(to) });
                    break;
                case Op.Invited:
                    ulong lobbyId = payload.ReadUInt64();
                    ulong friend = payload.ReadUInt64();
                    names[friend] = payload.ReadString();
                    CallbackQueue.Post(new GameLobbyJoinRequested_t { m_steamIDLobby = new CSteamID(lobbyId), m_steamIDFriend = new CSteamID(friend) });
                    break;
                case Op.Disconnected:
                    Close();
                    lobbies.Clear();
                    sessions.Clear();
                    waiting.Clear();
                    CallbackQueue.Post(new SteamServersDisconnected_t());
                    break;
            }
        }

        private void ApplyEnter(BinaryReader payload)
        {
            ulong lobbyId = payload.ReadUInt64();
            EChatRoomEnterResponse response = (EChatRoomEnterResponse)payload.ReadInt32();
            if (response == EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
            {
                LobbyState lobby = LobbyState.Read(payload);
                lobbies[lobbyId] = lobby;
                foreach (LobbyState.Member member in lobby.members)
                {
                    names[member.id] = member.name;
                }
            }
            CallbackQueue.Post(new LobbyEnter_t { m_ulSteamIDLobby = lobbyId, m_EChatRoomEnterResponse = (uint)response });
        }

        private void ApplyLobbyList(BinaryReader payload)
        {
            lobbyList.Clear();
            int count = payload.ReadInt32();
            for (int i = 0; i < count; ++i)
            {
                LobbyState lobby = LobbyState.Read(payload);
                lobbyList.Add(lobby.id);
                if (!IsMember(lobby.id))
                {
                    lobbies[lobby.id] = lobby;
                }
            }
            CallbackQueue.Post(new LobbyMatchList_t { m_nLobbiesMatching = (uint)count });
        }

        // This user's own changes were applied when made: only the others' are copied
        private void ApplyData(Op op, BinaryReader payload)
        {
            ulong lobbyId = payload.ReadUInt64();
            ulong setter = payload.ReadUInt64();
            string key = payload.ReadString();
            string value = payload.ReadString();
            if (!IsMember(lobbyId))
            {
                return;
            }

            LobbyState lobby = lobbies[lobbyId];
            if (setter != user.m_SteamID)
            {
                Dictionary<string, string> data = op == Op.LobbyData ? lobby.data : lobby.Find(setter)?.data;
                if (data != null)
                {
                    data[key] = value;
                }
            }
            CallbackQueue.Post(new LobbyDataUpdate_t { m_ulSteamIDLobby = lobbyId });
        }

        private void ApplyMemberChange(BinaryReader payload)
        {
            ulong lobbyId = payload.ReadUInt64();
            ulong changed = payload.ReadUInt64();
            string memberName = payload.ReadString();
            bool entered = payload.ReadBoolean();
            ulong owner = payload.ReadUInt64();
            if (!IsMember(lobbyId))
            {
                return;
            }

            LobbyState lobby = lobbies[lobbyId];
            lobby.owner = owner;
            lobby.members.RemoveAll(m => m.id == changed);
            if (entered)
            {
                lobby.members.Add(new LobbyState.Member { id = changed, name = memberName });
                names[changed] = memberName;
            }
            CallbackQueue.Post(new LobbyChatUpdate_t { m_ulSteamIDLobby = lobbyId });
        }

        // Lobbies

        public bool IsMember(ulong lobbyId)
        {
            LobbyState lobby;
            return lobbies.TryGetValue(lobbyId, out lobby) && lobby.Find(user.m_SteamID) != null;
        }

        public LobbyState FindLobby(CSteamID lobbyId)
        {
            LobbyState lobby;
            lobbies.TryGetValue(lobbyId.m_SteamID, out lobby);
            return lobby;
        }

        public void CreateLobby(int maxMembers)
        {
            if (!Send(Op.CreateLobby, w => w.Write(maxMembers)))
            {
                CallbackQueue.Post(new LobbyCreated_t { m_eResult = EResult.k_EResultNoConnection });
            }
        }

        public void JoinLobby(CSteamID lobbyId)
        {
            if (!Send(Op.JoinLobby, w => w.Write(lobbyId.m_SteamID)))
            {
                CallbackQueue.Post(new LobbyEnter_t { m_ulSteamIDLobby = lobbyId.m_SteamID, m_EChatRoomEnterResponse = (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseError });
            }
        }

        public void LeaveLobby(CSteamID lobbyId)
        {
            if (IsMember(lobbyId.m_SteamID))
            {
                lobbies.Remove(lobbyId.m_SteamID);
                Send(Op.LeaveLobby, w => w.Write(lobbyId.m_SteamID));
            }
        }

        public void AddListFilter(string key, string value)
        {
            listFilters.Add(KeyValuePair.Create(key, value));
        }

        // The filters added since the last request apply to this one
        public void RequestLobbyList()
        {
            List<KeyValuePair<string, string>> filters = new List<KeyValuePair<string, string>>(listFilters);
            listFilters.Clear();
            bool sent = Send(Op.RequestLobbyList, w =>
            {
                w.Write(filters.Count);
                foreach (KeyValuePair<string, string> filter in filters)
                {
                    w.Write(filter.Key);
                    w.Write(filter.Value);
                }
            });
            if (!sent)
            {
                lobbyList.Clear();
                CallbackQueue.Post(new LobbyMatchList_t { m_nLobbiesMatching = 0 });
            }
        }

        public CSteamID GetListedLobby(int index)
        {
            return index >= 0 && index < lobbyList.Count ? new CSteamID(lobbyList[index]) : CSteamID.Nil;
        }

        public bool SetLobbyData(CSteamID lobbyId, string key, string value)
        {
            LobbyState lobby = FindLobby(lobbyId);
            if (lobby == null || !IsMember(lobbyId.m_SteamID) || lobby.owner != user.m_SteamID)
            {
                return false;
            }

            lobby.data[key] = value;
            return Send(Op.SetLobbyData, w =>
            {
                w.Write(lobbyId.m_SteamID);
                w.Write(key);
                w.Write(value);
            });
        }

        public void SetMemberData(CSteamID lobbyId, string key, string value)
        {
            LobbyState lobby = FindLobby(lobbyId);
            LobbyState.Member member = lobby?.Find(user.m_SteamID);
            if (member == null)
            {
                return;
            }

            member.data[key] = value;
            Send(Op.SetMemberData, w =>
            {
                w.Write(lobbyId.m_SteamID);
                w.Write(key);
                w.Write(value);
            });
        }

        public string GetFriendName(CSteamID friend)
        {
            string friendName;
            return names.TryGetValue(friend.m_SteamID, out friendName) ? friendName : "";
        }

        public void InviteToLobby(CSteamID lobbyId)
        {
            Send(Op.Invite, w => w.Write(lobbyId.m_SteamID));
        }

        // Peer-to-peer

        public bool SendPacket(CSteamID to, byte[] data, uint size, int channel)
        {
            byte[] copy = new byte[size];
            Array.Copy(data, copy, size);
            bool sent = Send(Op.SendP2P, w =>
            {
                w.Write(to.m_SteamID);
                w.Write(channel);
                Frame.WriteBytes(w, copy);
            });
            if (sent)
            {
                // Sending to a user also accepts what that user sends
                AcceptSession(to);
            }
            return sent;
        }

        // Packets from a user without a session wait for it to be accepted; the first one asks for it
        private void Receive(Packet packet)
        {
            if (sessions.Contains(packet.from))
            {
                received.Add(packet);
                return;
            }

            List<Packet> held;
            if (!waiting.TryGetValue(packet.from, out held))
            {
                held = new List<Packet>();
                waiting[packet.from] = held;
                CallbackQueue.Post(new P2PSessionRequest_t { m_steamIDRemote = new CSteamID(packet.from) });
            }
            held.Add(packet);
        }

        public bool AcceptSession(CSteamID remote)
        {
            if (!remote.IsValid())
            {
                return false;
            }

            sessions.Add(remote.m_SteamID);
            List<Packet> held;
            if (waiting.TryGetValue(remote.m_SteamID, out held))
            {
                waiting.Remove(remote.m_SteamID);
                received.AddRange(held);
            }
            return true;
        }

        public bool CloseSession(CSteamID remote)
        {
            waiting.Remove(remote.m_SteamID);
            received.RemoveAll(p => p.from == remote.m_SteamID);
            return sessions.Remove(remote.m_SteamID);
        }

        // Index of the oldest packet received on the channel, or -1
        public int FindPacket(int channel)
        {
            Pump();
            return received.FindIndex(p => p.channel == channel);
        }

        public uint PacketSize(int index)
        {
            return (uint)received[index].data.Length;
        }

        public bool ReadPacket(int index, byte[] dest, uint destSize, out uint size, out CSteamID from)
        {
            Packet packet = received[index];
            size = (uint)packet.data.Length;
            from = new CSteamID(packet.from);
            if (destSize < size)
            {
                return false;
            }

            Array.Copy(packet.data, dest, size);
            received.RemoveAt(index);
            return true;
        }
    }
}
