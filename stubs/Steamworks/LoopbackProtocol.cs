// Stand-in for the Steam client's link to the Steam servers: the loopback wire format (not Steamworks.NET API; see README).
using System;
using System.Collections.Generic;
using System.IO;

namespace Steamworks
{
    // What travels between a game process and the hub: frames of [int32 length][byte Op][payload],
    // little-endian, strings as BinaryWriter writes them.
    internal enum Op : byte
    {
        // game process -> hub
        Hello = 1,          // user, name
        CreateLobby,        // max members
        JoinLobby,          // lobby
        LeaveLobby,         // lobby
        SetLobbyData,       // lobby, key, value
        SetMemberData,      // lobby, key, value
        RequestLobbyList,   // filter count, (key, value)*
        SendP2P,            // to, channel, data
        Invite,             // lobby

        // hub -> game process
        LobbyCreated = 64,  // result, lobby
        LobbyEnter,         // lobby, response, [lobby state when entered]
        LobbyList,          // count, lobby state*
        LobbyData,          // lobby, setter, key, value
        MemberData,         // lobby, member, key, value
        MemberChange,       // lobby, user, name, entered (or left), owner
        P2P,                // from, channel, data
        P2PFail,            // to
        Invited,            // lobby, friend, friend name

        // read end of the game process only: the hub went away
        Disconnected = 128,
    }

    internal static class Frame
    {
        public static void Write(Stream stream, Op op, Action<BinaryWriter> payload)
        {
            MemoryStream body = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(body);
            writer.Write((byte)op);
            payload?.Invoke(writer);
            writer.Flush();

            byte[] frame = new byte[4 + body.Length];
            BitConverter.TryWriteBytes(new Span<byte>(frame, 0, 4), (int)body.Length);
            body.ToArray().CopyTo(frame, 4);
            lock (stream)
            {
                stream.Write(frame, 0, frame.Length);
            }
        }

        // The next frame's op and payload; false at the end of the stream
        public static bool Read(Stream stream, out Op op, out BinaryReader payload)
        {
            op = 0;
            payload = null;
            byte[] size = new byte[4];
            if (!ReadAll(stream, size))
            {
                return false;
            }

            byte[] body = new byte[BitConverter.ToInt32(size, 0)];
            if (body.Length == 0 || !ReadAll(stream, body))
            {
                return false;
            }

            op = (Op)body[0];
            payload = new BinaryReader(new MemoryStream(body, 1, body.Length - 1));
            return true;
        }

        private static bool ReadAll(Stream stream, byte[] buffer)
        {
            int done = 0;
            while (done < buffer.Length)
            {
                int read = stream.Read(buffer, done, buffer.Length - done);
                if (read <= 0)
                {
                    return false;
                }
                done += read;
            }
            return true;
        }

        public static void WriteBytes(BinaryWriter writer, byte[] data)
        {
            writer.Write(data.Length);
            writer.Write(data);
        }

        public static byte[] ReadBytes(BinaryReader reader)
        {
            return reader.ReadBytes(reader.ReadInt32());
        }
    }

    // One lobby as the hub keeps it and as its members (or a lobby list) see it
    internal sealed class LobbyState
    {
        public sealed class Member
        {
            public ulong id;
            public string name;
            public Dictionary<string, string> data = new Dictionary<string, string>();
        }

        public ulong id;
        public int maxMembers;
        public ulong owner;
        public Dictionary<string, string> data = new Dictionary<string, string>();
        public List<Member> members = new List<Member>();

        public Member Find(ulong user)
        {
            return members.Find(m => m.id == user);
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(id);
            writer.Write(maxMembers);
            writer.Write(owner);
            WriteData(writer, data);
            writer.Write(members.Count);
            foreach (Member member in members)
            {
                writer.Write(member.id);
                writer.Write(member.name);
                WriteData(writer, member.data);
            }
        }

        public static LobbyState Read(BinaryReader reader)
        {
            LobbyState lobby = new LobbyState();
            lobby.id = reader.ReadUInt64();
            lobby.maxMembers = reader.ReadInt32();
            lobby.owner = reader.ReadUInt64();
            ReadData(reader, lobby.data);
            int count = reader.ReadInt32();
            for (int i = 0; i < count; ++i)
            {
                Member member = new Member();
                member.id = reader.ReadUInt64();
                member.name = reader.ReadString();
                ReadData(reader, member.data);
                lobby.members.Add(member);
            }
            return lobby;
        }

        private static void WriteData(BinaryWriter writer, Dictionary<string, string> values)
        {
            writer.Write(values.Count);
            foreach (KeyValuePair<string, string> pair in values)
            {
                writer.Write(pair.Key);
                writer.Write(pair.Value);
            }
        }

        private static void ReadData(BinaryReader reader, Dictionary<string, string> values)
        {
            int count = reader.ReadInt32();
            for (int i = 0; i < count; ++i)
            {
                string key = reader.ReadString();
                values[key] = reader.ReadString();
            }
        }
    }
}
