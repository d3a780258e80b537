// Stands in for the game's server: the TCP room relay game_battle speaks to. Frames are packdata(JSON) + "^@^".
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace Server
{
    public class Relay
    {
        class Peer { public TcpClient Tcp; public string Name = ""; public Room Room; }
        class Room { public string Name; public int Max; public JsonObject Props = new JsonObject(); public List<Peer> Users = new List<Peer>(); }

        const string Sep = "^@^";
        readonly TcpListener listener;
        readonly Dictionary<string, Room> open = new Dictionary<string, Room>();  // rooms still waiting for users
        readonly List<Peer> peers = new List<Peer>();
        readonly StringBuilder log = new StringBuilder();
        DateTime logTime = DateTime.UtcNow;

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public Relay(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Write("relay on port " + Port);
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
            lock (this) foreach (var p in peers.ToArray()) p.Tcp.Close();
        }

        /// <summary>
        /// What happened in the rooms, and when it last changed.
        /// </summary>
        public (string, DateTime) Log() { lock (this) return (log.ToString(), logTime); }

        void Write(string line) { log.AppendLine(DateTime.UtcNow.ToString("u") + " " + line); logTime = DateTime.UtcNow; }

        void Accept()
        {
            try
            {
                while (true)
                {
                    var p = new Peer { Tcp = listener.AcceptTcpClient() };
                    lock (this) peers.Add(p);
                    new Thread(() => Serve(p)) { IsBackground = true }.Start();
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException) { }
        }

        void Serve(Peer p)
        {
            var buf = new byte[4096];
            string rest = "";
            try
            {
                var stream = p.Tcp.GetStream();
                int n, i;
                while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                {
                    rest += Encoding.ASCII.GetString(buf, 0, n);
                    while ((i = rest.IndexOf(Sep)) >= 0)
                    {
                        string frame = rest.Substring(0, i);
                        rest = rest.Substring(i + Sep.Length);
                        if (frame != "") lock (this) Handle(p, frame);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException) { }
            lock (this) { Leave(p); peers.Remove(p); }
            p.Tcp.Close();
        }

        void Handle(Peer p, string frame)
        {
            JsonObject m;
            try { m = JsonNode.Parse(helper.unpackdata(frame)) as JsonObject; } catch (System.Text.Json.JsonException) { return; }
            if (m == null) return;
            switch (GameServer.S(m, "type"))
            {
                case "user.set":
                    if (GameServer.S(m, "name") == "name") p.Name = GameServer.S(m, "value");
                    break;
                case "room.enter": Enter(p, m); break;
                case "ping": Send(p, new JsonObject { ["type"] = "ping" }); break;
                case "message":
                    if (p.Room == null) break;
                    foreach (var o in p.Room.Users) if (o != p) Send(o, frame);  // passed on as it came
                    break;
            }
        }

        // creates the room with its props, or joins the open one; room.ready to all once it is full
        void Enter(Peer p, JsonObject m)
        {
            Leave(p);
            string name = GameServer.S(m, "name"), type = "room.join";
            if (!open.TryGetValue(name, out var room))
            {
                int.TryParse(GameServer.S(m, "max_users"), out int max);
                room = open[name] = new Room { Name = name, Max = Math.Max(2, max) };
                if (GameServer.S(m, "prop_name") != "") room.Props[GameServer.S(m, "prop_name")] = GameServer.S(m, "prop_value");
                type = "room.create";
            }
            room.Users.Add(p);
            p.Room = room;
            Send(p, Message(type, room));
            Write(type + " " + name + " " + p.Name);
            if (room.Users.Count < room.Max) return;
            open.Remove(name);
            foreach (var o in room.Users) Send(o, Message("room.ready", room));
            Write("room.ready " + name);
        }

        void Leave(Peer p)
        {
            var room = p.Room;
            if (room == null) return;
            room.Users.Remove(p);
            p.Room = null;
            if (room.Users.Count == 0 && open.TryGetValue(room.Name, out var r) && r == room) open.Remove(room.Name);
            foreach (var o in room.Users) Send(o, new JsonObject { ["type"] = "user.left", ["user"] = new JsonObject { ["name"] = p.Name } });
            Write("user.left " + room.Name + " " + p.Name);
        }

        static JsonObject Message(string type, Room room)
        {
            var users = new JsonArray();
            foreach (var u in room.Users) users.Add(new JsonObject { ["name"] = u.Name });
            return new JsonObject { ["type"] = type, ["room"] = new JsonObject { ["name"] = room.Name, ["props"] = room.Props.DeepClone(), ["users"] = users } };
        }

        static void Send(Peer p, JsonObject m) => Send(p, helper.packdata(m.ToJsonString(Bundle.Json)));

        static void Send(Peer p, string frame)
        {
            try
            {
                var bytes = Encoding.ASCII.GetBytes(frame + Sep);
                p.Tcp.GetStream().Write(bytes, 0, bytes.Length);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException) { }
        }
    }
}
