// Stands in for the game's server: the HTTP service at the service path of app.baseurl (one packed "data"
// field in, packed JSON out), the bundle file, images, the battle log, and one in-memory record per apptoken.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;

namespace Server
{
    public class User
    {
        public int Id, Days, CampaignLevel = 1, Wins, Loses;
        public string Token, UserToken, Name, Image, Platform = "", BaseModel = "", FacebookId = "", Info;
        public DateTime? NextDaily;
        public Dictionary<string, int> Wallet = new Dictionary<string, int> { ["cash"] = 0, ["gold"] = 0, ["stars"] = 0, ["spins"] = 0 };
        public Dictionary<string, int> Boosters = new Dictionary<string, int>(), Events = new Dictionary<string, int>();
        public JsonObject Hero, Message;
        public bool MessageSent;
    }

    public class GameServer
    {
        public int Port, TcpPort;
        public string TcpHost = IPAddress.Loopback.ToString(), UploadDir = Path.Combine(Path.GetTempPath(), "game-server-uploads");
        public bool Admin, Blocked;
        public TimeSpan Clock;  // added to this machine's clock: the server's time
        public int[] MatchWait = { 60, 300, 60, 270 };  // match_join_wait_random, _private, _private_other, _private_another
        public readonly string ServicePath = new Uri(app.baseurl).AbsolutePath;
        public readonly Dictionary<string, User> Users = new Dictionary<string, User>();
        readonly string bundlePath, messageFile;
        readonly Dictionary<string, JsonObject> products = new Dictionary<string, JsonObject>();
        readonly Random rnd = new Random();
        JsonObject bundle, message;
        string packed;
        int rooms;
        HttpListener http;
        Relay relay;
        const string DateFormat = "yyyy-MM-dd HH:mm:ss";
        DateTime Now => DateTime.Now + Clock;

        /// <summary>
        /// The base address to map the game's host names to (Engine.HostMap).
        /// </summary>
        public string Address => "http://" + IPAddress.Loopback + ":" + Port;

        /// <summary>
        /// port 0 picks free ports; otherwise the relay listens on port + 1.
        /// </summary>
        public GameServer(int port, string dataDir, bool admin = false, string messageFile = null)
        {
            Port = port;
            TcpPort = port == 0 ? 0 : port + 1;
            bundlePath = Path.Combine(dataDir, "bundle.json");
            Admin = admin;
            this.messageFile = messageFile;
        }

        public void Start()
        {
            bundle = JsonNode.Parse(File.ReadAllText(bundlePath)).AsObject();
            packed = Bundle.Pack(bundlePath);
            foreach (var kv in bundle)
                if (kv.Key.StartsWith("product-")) products[S(kv.Value.AsObject(), "id")] = kv.Value.AsObject();
            Collect(bundle);
            if (messageFile != null) message = JsonNode.Parse(File.ReadAllText(messageFile)).AsObject();
            relay = new Relay(TcpPort);
            TcpPort = relay.Port;
            // port 0: a free port, probed again when another takes it before the bind
            for (int pick = Port == 0 ? 10 : 0; ; pick--)
            {
                if (pick > 0)
                {
                    var free = new TcpListener(IPAddress.Loopback, 0);
                    free.Start();
                    Port = ((IPEndPoint)free.LocalEndpoint).Port;
                    free.Stop();
                }
                http = new HttpListener();
                http.Prefixes.Add(Address + "/");
                try { http.Start(); break; }
                catch (HttpListenerException) when (pick > 1) { }
            }
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            http?.Close();
            relay?.Stop();
        }

        // the products of levels (win, loot, pay) are found by id as well as the product rows
        void Collect(JsonNode n)
        {
            if (n is JsonObject o)
            {
                if (o.ContainsKey("cost_type")) products.TryAdd(S(o, "id"), o);
                foreach (var kv in o) Collect(kv.Value);
            }
            else if (n is JsonArray a) foreach (var x in a) Collect(x);
        }

        void Loop()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = http.GetContext(); }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException) { return; }
                try { Handle(c); }
                catch (Exception e)
                {
                    try { Console.WriteLine(e); Send(c, 500, new byte[0]); } catch (Exception) { }  // stopped, or the client went away
                }
            }
        }

        void Handle(HttpListenerContext c)
        {
            string path = c.Request.Url.AbsolutePath, self = c.Request.Url.GetLeftPart(UriPartial.Authority) + ServicePath;
            if (c.Request.HttpMethod == "POST" && path == ServicePath)
                Send(c, 200, Encoding.ASCII.GetBytes(helper.packdata(Call(Form(c.Request), self).ToJsonString(Bundle.Json))));
            else if (path == ServicePath + "bundle/" + bundle["version"]) Send(c, 200, Encoding.ASCII.GetBytes(packed));
            else if (path == ServicePath + "battle/000.log") BattleLog(c);
            else if (path.StartsWith(ServicePath + "images/")) Send(c, 200, Image(path.Substring(ServicePath.Length + 7)));
            else if (path.EndsWith("/picture")) Send(c, 200, Image(""));  // a Facebook profile picture (the host maps the graph host here)
            else Send(c, 404, new byte[0]);
        }

        static void Send(HttpListenerContext c, int code, byte[] body)
        {
            c.Response.StatusCode = code;
            c.Response.ContentLength64 = body.Length;
            c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
        }

        // the relay's log, polled by testwww: 304 when nothing happened since If-Modified-Since
        void BattleLog(HttpListenerContext c)
        {
            var (text, time) = relay.Log();
            var last = new DateTime(time.Ticks - time.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
            c.Response.AddHeader("Last-Modified", last.ToString("R"));
            string since = c.Request.Headers["If-Modified-Since"];
            bool same = since != null && DateTime.TryParse(since, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var t) && last <= t;
            Send(c, same ? 304 : 200, same ? new byte[0] : Encoding.UTF8.GetBytes(text));
        }

        // an uploaded picture of that name, else blank art
        byte[] Image(string name)
        {
            string file = Path.Combine(UploadDir, Path.GetFileName(name));
            if (File.Exists(file)) return File.ReadAllBytes(file);
            var px = Enumerable.Repeat((byte)160, 16 * 16 * 4).ToArray();
            var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(px, 16, 16, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }

        class Part { public string File; public byte[] Data; public string Text => Encoding.UTF8.GetString(Data); }

        // a urlencoded or multipart form (WWWForm with binary parts)
        static Dictionary<string, Part> Form(HttpListenerRequest r)
        {
            var ms = new MemoryStream();
            r.InputStream.CopyTo(ms);
            var form = new Dictionary<string, Part>();
            string type = r.ContentType ?? "", body = Encoding.Latin1.GetString(ms.ToArray());
            int b = type.IndexOf("boundary=");
            if (b < 0)
            {
                foreach (var pair in body.Split('&'))
                {
                    var kv = pair.Split('=', 2);
                    if (kv.Length == 2) form[WebUtility.UrlDecode(kv[0])] = new Part { Data = Encoding.UTF8.GetBytes(WebUtility.UrlDecode(kv[1])) };
                }
                return form;
            }
            foreach (var part in body.Split("--" + type.Substring(b + 9).Trim('"')))
            {
                int h = part.IndexOf("\r\n\r\n");
                var m = Regex.Match(h < 0 ? "" : part.Substring(0, h), "name=\"([^\"]*)\"(; *filename=\"([^\"]*)\")?");
                if (!m.Success) continue;
                string data = part.Substring(h + 4);
                if (data.EndsWith("\r\n")) data = data.Substring(0, data.Length - 2);
                form[m.Groups[1].Value] = new Part { File = m.Groups[3].Success ? m.Groups[3].Value : null, Data = Encoding.Latin1.GetBytes(data) };
            }
            return form;
        }

        JsonObject Call(Dictionary<string, Part> form, string self)
        {
            var reply = new JsonObject();
            var rq = Parse(helper.unpackdata(form.TryGetValue("data", out var d) ? d.Text : "")) as JsonObject;
            if (rq == null) { reply["error"] = true; return reply; }
            string action = S(rq, "action");
            Users.TryGetValue(S(rq, "apptoken"), out User u);
            // an account this server does not hold: the client clears its data and signs in again
            if (u == null && action != "initUser") { reply["error"] = true; reply["app_reset"] = true; return reply; }
            bool ok = true, hero = u != null && Queue(u, S(rq, "queue"));
            switch (action)
            {
                case "initUser":
                    u = InitUser(u, rq, reply, self);
                    hero = true;
                    break;
                case "ping":
                    if (rq.ContainsKey("info")) u.Info = S(rq, "info");
                    break;
                case "hero.update":
                    var h = Parse(S(rq, "hero")) as JsonObject;
                    if (ok = h != null) { u.Hero = h; hero = true; }
                    break;
                case "buy.product":
                    var p = Product(S(rq, "product_id"));
                    ok = Active(u, p) && Pay(u, p, rq);
                    if (ok) hero |= Grant(u, p);
                    break;
                case "buy.level":
                    var lp = Row("level-" + S(rq, "level_id"))?["level_pay_product"] as JsonObject;
                    ok = lp != null && S(lp, "id") == S(rq, "product_id") && Active(u, lp) && Pay(u, lp, rq);
                    break;
                case "use.day": ok = UseDay(u, reply); break;
                case "use.spins": ok = UseSpins(u, rq, reply); break;
                case "battle.prepare": Prepare(u, rq, reply, self); break;
                case "battle.report":
                    Count(u.Events, "battle.report " + S(rq, "level_id"), 1);  // also a report with no result (the opponent left)
                    if (S(rq, "me") == "win") u.Wins++;
                    if (S(rq, "me") == "lose") u.Loses++;
                    Opponent(u, null, reply, self);
                    break;
                case "facebookConnect": u = Facebook(u, rq, form, reply, self, out ok); break;
                case "admin.getTestingBundle":
                    if (ok = Admin) reply["testingbundleText"] = Bundle.Pack(bundlePath, true);
                    break;
                case "admin.uploadEntityImage":
                case "admin.uploadTempImage":
                    ok = Admin && form.Values.Count(x => x.File != null && Store(x.File, x.Data) != null) > 0;
                    break;
                default: ok = false; break;
            }
            if (!ok && action.StartsWith("admin.")) reply["error"] = true;  // the editor and the testing bundle show it
            reply["success"] = ok;
            Common(u, reply, self, hero);
            return reply;
        }

        User InitUser(User u, JsonObject rq, JsonObject reply, string self)
        {
            if (u == null)
            {
                int id = Users.Count + 1;
                string key = Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant();
                u = new User { Id = id, Token = id + "-" + key, UserToken = id + "-" + helper.StringReverse(key), Name = "Guest" + id, Image = self + "images/user" + id + ".png" };
                Users[u.Token] = u;
                Console.WriteLine("new user " + u.Name + ", usertoken " + u.UserToken);  // what a friend match names (opptoken)
            }
            u.Platform = S(rq, "platform");
            if (S(rq, "basemodel") != "") u.BaseModel = S(rq, "basemodel");
            if (u.Hero == null) reply["app_sync"] = true;  // the server has no hero yet: the client sends it
            if (u.Info == null) reply["request_info"] = true;  // nor the device info
            if (message != null && !u.MessageSent)
            {
                u.MessageSent = true;
                u.Message = message.DeepClone().AsObject();
                if (!u.Message.ContainsKey("created")) u.Message["created"] = Now.ToString(DateFormat);
            }
            return u;
        }

        // the fields app.CallServerCallback applies, from the record
        void Common(User u, JsonObject r, string self, bool hero)
        {
            r["apptoken"] = u.Token;
            r["username"] = u.Name;
            r["userimage"] = u.Image;
            r["admin"] = Admin ? 1 : 0;
            r["servertime"] = (long)(DateTime.UtcNow + Clock - DateTime.UnixEpoch).TotalSeconds;
            r["userdays"] = u.Days;
            r["next_daily"] = u.NextDaily?.ToString(DateFormat) ?? "";
            foreach (var c in u.Wallet) r["user" + c.Key] = c.Value;
            r["userbattle_wins"] = u.Wins;
            r["userbattle_loses"] = u.Loses;
            r["usercampaign_level"] = u.CampaignLevel;
            var boosters = new JsonObject();
            foreach (var kv in u.Boosters) boosters[kv.Key] = kv.Value;
            r["userboosters"] = boosters;
            if (hero && u.Hero != null) r["userhero"] = u.Hero.DeepClone();
            if (u.Message != null) { r["usermessage"] = u.Message; u.Message = null; }
            r["bundle"] = self + "bundle/" + bundle["version"];
            r["tcp_host"] = TcpHost;
            r["tcp_port"] = TcpPort;
            string[] waits = { "random", "private", "private_other", "private_another" };
            for (int i = 0; i < waits.Length; i++) r["match_join_wait_" + waits[i]] = MatchWait[i];
            if (Blocked) r["blocked"] = true;
        }

        // the events the client queued while offline; true when the hero changed
        bool Queue(User u, string queue)
        {
            bool hero = false;
            foreach (var item in queue.Split("[queue]", StringSplitOptions.RemoveEmptyEntries))
            {
                if (!(Parse(item) is JsonObject e)) continue;
                string type = S(e, "type");
                if (type == "get_product") hero |= Grant(u, Product(S(e, "product_id")));
                else if (type == "campaign_level") u.CampaignLevel = Math.Max(u.CampaignLevel, I(e, "campaign_level"));
                else if (type == "booster.use") Count(u.Boosters, S(e, "trigger"), -1);  // game_booster: the trigger names it
                else Count(u.Events, (type + " " + S(e, "level_id") + S(e, "broadcast_id")).Trim(), 1);  // level.start/win/lose by level, broadcast views/actions
            }
            return hero;
        }

        static void Count(Dictionary<string, int> d, string key, int add) => d[key] = Math.Max(0, (d.TryGetValue(key, out int v) ? v : 0) + add);

        JsonObject Row(string key) => bundle[key] as JsonObject;
        JsonObject Product(string id) => products.TryGetValue(id, out var p) ? p : null;

        // as game_product.is_active: dates, campaign level and platform
        bool Active(User u, JsonObject p) => p != null && I(p, "id") > 0 && I(p, "campaign_level") <= u.CampaignLevel
            && (S(p, "startdate") == "" || Date(S(p, "startdate")) <= Now) && (S(p, "enddate") == "" || Date(S(p, "enddate")) >= Now)
            && (u.Platform == "" || B(p, "platform_" + u.Platform));

        // the active products of a container, in order
        List<JsonObject> Items(User u, string container) =>
            ((Row("container-" + container)?["items"] as JsonArray) ?? new JsonArray()).OfType<JsonObject>().Select(i => Row(S(i, "code"))).Where(p => Active(u, p)).ToList();

        // takes the cost; an ad must have finished; iap is refused (no store here to check a receipt against)
        static bool Pay(User u, JsonObject p, JsonObject rq)
        {
            string type = S(p, "cost_type");
            int cost = Math.Max(0, I(p, "cost_amount"));
            if (type == "ad") return S(rq, "ad") == "finished";
            if (!u.Wallet.ContainsKey(type) || u.Wallet[type] < cost) return false;
            u.Wallet[type] -= cost;
            return true;
        }

        /// <summary>
        /// Adds the product's values. Hero values change the stored hero the way game_product.consume does:
        /// a skin keeps the hero's weapon (the last part of a model), a weapon replaces it and its stats.
        /// Returns true when the hero changed.
        /// </summary>
        static bool Grant(User u, JsonObject p)
        {
            if (p == null) return false;
            foreach (var c in u.Wallet.Keys.ToList()) u.Wallet[c] += Math.Max(0, I(p, "value_" + c));
            if (p["value_boosters"] is JsonObject boosters)
                foreach (var kv in boosters) Count(u.Boosters, kv.Key, Math.Max(0, I(boosters, kv.Key)));
            string skin = S(p, "value_hero_model");
            var w = p["value_hero_weapon"] as JsonObject;
            bool weapon = w != null && S(w, "model") != "" && S(w, "mode") != "" && S(w, "type") != "" && S(w, "type") != "none";
            int health = I(p, "value_hero_health"), move = I(p, "value_hero_move_range"), reach = I(p, "value_hero_move_range_with_weapon");
            if (skin == "" && !weapon && health < 1 && move < 1 && reach < 1) return false;
            var h = u.Hero ??= new JsonObject { ["model"] = u.BaseModel };
            string model = S(h, "model");
            if (skin != "") h["model"] = model = model.Contains('_') ? WithWeapon(skin, model.Substring(model.LastIndexOf('_') + 1)) : skin;
            if (weapon)
            {
                h["model"] = WithWeapon(model, S(w, "model"));
                h["entity_weapon_type"] = S(w, "type");
                h["entity_weapon_mode"] = S(w, "mode");
                foreach (var k in new[] { "range_min", "range_max", "force_min", "force_max", "explode_radius" }) h["entity_weapon_" + k] = I(w, k);
            }
            if (health > 0) { h["entity_health"] = health; h["entity_health_full"] = health; }
            if (move > 0) h["entity_move_range"] = move;
            if (reach > 0) h["entity_move_range_with_weapon"] = reach;
            return true;
        }

        static string WithWeapon(string model, string weapon) => model.Contains('_') ? model.Substring(0, model.LastIndexOf('_') + 1) + weapon : model;

        // today's day card, by the rules game_daily_bouns shows
        bool UseDay(User u, JsonObject reply)
        {
            var days = Items(u, "dailybonus");
            int day = u.Days >= days.Count ? 0 : u.Days;
            if (u.NextDaily is DateTime next)
            {
                if (Now < next) return false;
                if (Now >= next.AddDays(1)) day = 0;  // more than a day late: the streak starts again
            }
            if (day >= days.Count) return false;
            u.Days = day + 1;
            u.NextDaily = Now.AddDays(1);
            reply["product_code"] = S(days[day], "code");
            return true;
        }

        bool UseSpins(User u, JsonObject rq, JsonObject reply)
        {
            int units = Math.Max(1, I(rq, "use_units"));
            var prizes = Items(u, "spinthewheel");
            if (u.Wallet["spins"] < units || prizes.Count == 0) return false;
            u.Wallet["spins"] -= units;
            reply["product_code"] = S(prizes[rnd.Next(prizes.Count)], "code");
            return true;
        }

        // an opponent; a friend battle also gets a room, and the friend an invite in the inbox
        void Prepare(User u, JsonObject rq, JsonObject reply, string self)
        {
            string token = S(rq, "opptoken"), fb = S(rq, "facebook");
            if (token == "" && fb == "") { Opponent(u, null, reply, self); return; }
            var friend = Users.Values.FirstOrDefault(x => x != u && (token != "" ? x.UserToken == token : x.FacebookId == fb));
            Opponent(u, friend, reply, self);
            string room = "friend_" + u.UserToken + "_" + (++rooms);
            reply["battle_token"] = room;
            if (friend != null)
                friend.Message = new JsonObject
                {
                    ["subject"] = "Battle invite", ["body"] = u.Name + " calls you to a battle", ["action"] = "private_battle",
                    ["level_id"] = S(rq, "level_id"), ["battle_token"] = room, ["username"] = u.Name, ["userimage"] = u.Image, ["created"] = Now.ToString(DateFormat)
                };
        }

        // another player (or the one given), else a computer player
        void Opponent(User u, User pick, JsonObject reply, string self)
        {
            var others = Users.Values.Where(x => x != u).ToList();
            pick ??= others.Count > 0 ? others[rnd.Next(others.Count)] : null;
            int n = rnd.Next(1000, 10000);
            reply["aitoken"] = pick?.UserToken ?? "cpu-" + n;
            reply["ainame"] = pick?.Name ?? "Guest" + n;
            reply["aiimage"] = pick?.Image ?? self + "images/cpu" + n + ".png";
        }

        // a Facebook account already tied to another record signs in as that record (app_reload)
        User Facebook(User u, JsonObject rq, Dictionary<string, Part> form, JsonObject reply, string self, out bool ok)
        {
            string id = S(rq, "facebook_id");
            if (!(ok = id != "")) return u;
            var same = Users.Values.FirstOrDefault(x => x.FacebookId == id);
            if (same != null && same != u) { u = same; reply["app_reload"] = true; }
            u.FacebookId = id;
            if (S(rq, "facebook_name") != "") u.Name = S(rq, "facebook_name");
            if (form.TryGetValue("facebook_image", out var img)) u.Image = self + "images/" + Store("fb" + id + ".png", img.Data);
            return u;
        }

        string Store(string name, byte[] data)
        {
            Directory.CreateDirectory(UploadDir);
            name = Path.GetFileName(name);
            File.WriteAllBytes(Path.Combine(UploadDir, name), data);
            return name;
        }

        static DateTime Date(string s) => DateTime.ParseExact(s, DateFormat, CultureInfo.InvariantCulture);
        static JsonNode Parse(string s) { try { return JsonNode.Parse(s); } catch (JsonException) { return null; } }
        public static string S(JsonObject o, string k) => o?[k] is JsonValue v ? (v.TryGetValue(out string s) ? s : v.ToJsonString()) : o?[k]?.ToJsonString() ?? "";
        static int I(JsonObject o, string k) => double.TryParse(S(o, k), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? (int)d : 0;
        static bool B(JsonObject o, string k) => S(o, k) == "true" || I(o, k) != 0;
    }
}
