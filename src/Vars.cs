/*
 * Keeps the player's profile, the server settings and an outgoing event queue in
 * PlayerPrefsSecure, behind static accessors that each act as both getter and setter. Passing a
 * value past the sentinel (null, -1, or -9 for the match waits) writes it and calls Save, mostly
 * only when it differs from the stored value. Many setters then ask app.ui to refresh the matching
 * display. Each accessor then reads the stored value back, clamping or defaulting it. queue_push
 * appends JSON event records to one string and pings the server after ten new ones. The friends
 * list is stored the same way, as JSON records joined by a separator.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;


public class vars : MonoBehaviour
{
    /// <summary>
    /// When this is set, every queue_push pings at once instead of waiting for ten records.
    /// </summary>
    private static bool UpdateQueueImmediate = false;
    /// <summary>
    /// Counts pushes since the last queue_pull or queue_clear; queue_restore leaves it unchanged.
    /// </summary>
    private static int CountNewInQueue = 0;

    /// <summary>
    /// Resets the profile to a guest: name and image, daily timer, collected-level list, event
    /// queue, counters, cash, gold and the six boosters. campaign_level(0) stores 0, which still
    /// reads back as level 1.
    /// </summary>
    public static void clear()
    {
        app.admin = false;
        username("Guest");
        userimage("");

        next_daily(""); // for check every startups
        last_level_collect_clear();
        queue_clear();
        campaign_level(0);
        battle_wins(0);
        battle_loses(0);
        days(0);
        spins(0);
        cash(0);
        gold(0);

        booster("duplicator", 0);
        booster("medibomber", 0);
        booster("terminator", 0);
        booster("exterminator", 0);
        booster("groundster", 0);
        booster("snatcher", 0);

        //unmark herited
        app.hero.GetDefaultHeroData(true);
    }

    /// <summary>
    /// Any stored state other than 1, 2 or 3, including 0, reads back as 1. Passing -1 only reads.
    /// </summary>
    public static int sound(int val = -1)
    {
        if (val > -1 && val != PlayerPrefsSecure.GetInt("audiostate"))
        {
            PlayerPrefsSecure.SetInt("audiostate", val);
            PlayerPrefsSecure.Save();
        }

        int state = PlayerPrefsSecure.GetInt("audiostate");

        // ON
        if (state == 1) return state;

        // ON & OFF
        if (state == 2) return state;

        // ONLY MUSIC
        if (state == 3) return state;

        return 1;	//Default is on
    }
    /// <summary>
    /// Each record carries type, trigger, the offset-adjusted time and the bundle version ('-1'
    /// while app.testing), plus each optional field that is non-empty. Every record is followed by
    /// '[queue]', so the stored string holds the records in push order. The queue is pinged after
    /// ten pushes since the last pull or clear.
    /// </summary>
    public static void queue_push(
        string type,
        string trigger,
        string model = null,
        string product_id = null,
        string level_id = null,
        string entity_id = null,
        string pickup_id = null,
        string campaign_level = null,
        string broadcast_id = null)
    {
        Boomlagoon.JSON.JSONObject push = new Boomlagoon.JSON.JSONObject();
        push.Add("type", type);
        push.Add("trigger", trigger);
        push.Add("created", vars.servertime());
        push.Add("bundle", app.testing ? "-1" : vars.bundleversion());

        if (!string.IsNullOrEmpty(product_id)) push.Add("product_id", product_id);
        if (!string.IsNullOrEmpty(level_id)) push.Add("level_id", level_id);
        if (!string.IsNullOrEmpty(entity_id)) push.Add("entity_id", entity_id);
        if (!string.IsNullOrEmpty(pickup_id)) push.Add("pickup_id", pickup_id);
        if (!string.IsNullOrEmpty(campaign_level)) push.Add("campaign_level", campaign_level);
        if (!string.IsNullOrEmpty(broadcast_id)) push.Add("broadcast_id", broadcast_id);

        if (!string.IsNullOrEmpty(model)) push.Add("model", model);

        string queue = PlayerPrefsSecure.GetString("queue");

        if (string.IsNullOrEmpty(queue))
        {
            queue = "";
        }

        queue += push.ToString() + "[queue]";
        PlayerPrefsSecure.SetString("queue", queue);
        PlayerPrefsSecure.Save();

        CountNewInQueue++;
        if (UpdateQueueImmediate || CountNewInQueue >= 10)
        {
            vars.queue_ping();
        }
    }

    /// <summary>
    /// Hands the whole queue to the caller and empties the stored copy. queue_restore can put the
    /// pulled string back.
    /// </summary>
    public static string queue_pull()
    {
        CountNewInQueue = 0;
        string queue = PlayerPrefsSecure.GetString("queue");
        if (string.IsNullOrEmpty(queue)) return "";

        PlayerPrefsSecure.SetString("queue", "");
        PlayerPrefsSecure.Save();

        return queue;
    }
    /// <summary>
    /// Prepends the pulled string, so its records stay ahead of any that were pushed after the
    /// pull.
    /// </summary>
    public static void queue_restore(string pulled_queue)
    {
        string queue = PlayerPrefsSecure.GetString("queue");
        if (string.IsNullOrEmpty(queue))
        {
            queue = "";
        }

        queue = pulled_queue + queue;
        PlayerPrefsSecure.SetString("queue", queue);
        PlayerPrefsSecure.Save();
    }
    public static void queue_clear()
    {
        CountNewInQueue = 0;
        PlayerPrefsSecure.SetString("queue", "");
        PlayerPrefsSecure.Save();
    }

    /// <summary>
    /// Skips the server call when nothing is queued.
    /// </summary>
    public static void queue_ping()
    {
        if (string.IsNullOrEmpty(PlayerPrefsSecure.GetString("queue"))) return;
        vars.ping();
    }

    /// <summary>
    /// Sends a single action=ping request through app.call.
    /// </summary>
    public static void ping()
    {
        var fields = new Dictionary<string, string>();
        fields["action"] = "ping";
        app.call(fields);
    }
    public static string bundleversion(string val = null)
    {
        return app.bundle.get_version();
    }

    public static string bundle(string val = null)
    {
        if (val != null && val != PlayerPrefsSecure.GetString("bundle"))
        {
            PlayerPrefsSecure.SetString("bundle", val);
            PlayerPrefsSecure.Save();
        }
        return PlayerPrefsSecure.GetString("bundle");
    }
    /// <summary>
    /// Derives a token from apptoken, which must contain exactly one '-'. The part after the dash
    /// is reversed, so 'ab-cd' gives 'ab-dc'. Any other shape gives ''.
    /// </summary>
    public static string usertoken()
    {
        string apptoken = vars.apptoken();
        if (string.IsNullOrEmpty(apptoken)) return "";

        string[] parts = apptoken.Split('-');

        if (parts.Length != 2) return "";

        return parts[0] + "-" + helper.StringReverse(parts[1]);
    }
    public static string apptoken(string val = null)
    {
        if (val != null && val != PlayerPrefsSecure.GetString("apptoken"))
        {
            PlayerPrefsSecure.SetString("apptoken", val);
            PlayerPrefsSecure.Save();
        }
        return PlayerPrefsSecure.GetString("apptoken");
    }

    /// <summary>
    /// Given a Unix timestamp, stores how many seconds it is ahead of this device's UTC clock; a
    /// timestamp 120 ahead makes serverdiff 120. In either case it returns the device time shifted
    /// by the stored offset, in yyyy-MM-dd HH:mm:ss.
    /// </summary>
    public static string servertime(int unix_timestamp = -1)
    {
        if (unix_timestamp != -1)
        {
            int diff = 0;

            System.DateTime dtDateTime = new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
            int now_seconds = (int)(System.DateTime.Now.ToUniversalTime() - dtDateTime).TotalSeconds;

            diff = unix_timestamp - now_seconds;

            PlayerPrefsSecure.SetInt("serverdiff", diff);
            PlayerPrefsSecure.Save();
        }

        return datetime().ToString("yyyy-MM-dd HH:mm:ss");
    }
    /// <summary>
    /// With no argument, returns local device time plus serverdiff. Otherwise it parses the string
    /// in the fixed format that servertime writes, and ParseExact throws on any other format.
    /// </summary>
    public static System.DateTime datetime(string datetime_string = null)
    {
        if (string.IsNullOrEmpty(datetime_string))
            return System.DateTime.Now.AddSeconds(PlayerPrefsSecure.GetInt("serverdiff"));

        return System.DateTime.ParseExact(datetime_string, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// An empty stored name reads back as Guest. A change also refreshes the name on screen.
    /// </summary>
    public static string username(string val = null)
    {
        if (val != null && val != PlayerPrefsSecure.GetString("username"))
        {
            PlayerPrefsSecure.SetString("username", val);
            PlayerPrefsSecure.Save();

            app.ui.update_username();
        }

        string username = PlayerPrefsSecure.GetString("username");
        if (string.IsNullOrEmpty(username)) username = "Guest";
        return username;
    }
    /// <summary>
    /// Stored exactly as given, with no default.
    /// </summary>
    public static string userimage(string val = null)
    {
        if (val != null && val != PlayerPrefsSecure.GetString("userimage"))
        {
            PlayerPrefsSecure.SetString("userimage", val);
            PlayerPrefsSecure.Save();

            app.ui.update_userimage();
        }

        return PlayerPrefsSecure.GetString("userimage");
    }
    /// <summary>
    /// Changing the level also empties the collected-level list. Stored values below 1, including
    /// 0, read back as 1.
    /// </summary>
    public static int campaign_level(int val = -1)
    {
        if (val > -1 && val != PlayerPrefsSecure.GetInt("campaign_level"))
        {
            PlayerPrefsSecure.SetInt("campaign_level", val);
            PlayerPrefsSecure.Save();

            app.ui.update_campaign_level();

            vars.last_level_collect_clear();
        }

        int level = PlayerPrefsSecure.GetInt("campaign_level");
        if (level < 1) level = 1;
        return level;
    }

    /// <summary>
    /// Keeps ids in a comma-wrapped list such as ',3,17,', so a lookup for ',7,' can never match
    /// 17. Unlike most setters here, neither this method nor the clear below calls Save.
    /// </summary>
    public static void add_last_level_collect(int map_id)
    {
        string val = PlayerPrefsSecure.GetString("last_level_collect");
        if (string.IsNullOrEmpty(val)) val = ",";

        if (vars.is_last_level_collected(map_id)) return;

        val += map_id + ",";

        PlayerPrefsSecure.SetString("last_level_collect", val);
    }
    private static void last_level_collect_clear()
    {
        PlayerPrefsSecure.SetString("last_level_collect", ",");
    }
    /// <summary>
    /// A missing list is treated as ',' and so matches no id.
    /// </summary>
    public static bool is_last_level_collected(int map_id)
    {
        string val = PlayerPrefsSecure.GetString("last_level_collect");
        if (string.IsNullOrEmpty(val)) val = ",";

        if (val.IndexOf("," + map_id + ",") != -1) return true;

        return false;
    }

    /// <summary>
    /// This and the counter getters below clamp negative stored values to 0. Each setter refreshes
    /// its own UI element when its value changes.
    /// </summary>
    public static int battle_wins(int val = -1)
    {
        if (val > -1 && val != PlayerPrefsSecure.GetInt("battle_wins"))
        {
            PlayerPrefsSecure.SetInt("battle_wins", val);
            PlayerPrefsSecure.Save();

            app.ui.update_battle_wins();
        }

        int battle_wins = PlayerPrefsSecure.GetInt("battle_wins");
        if (battle_wins < 0) battle_wins = 0;
        return battle_wins;
    }
    public static int battle_loses(int val = -1)
    {
        if (val > -1 && val != PlayerPrefsSecure.GetInt("battle_loses"))
        {
            PlayerPrefsSecure.SetInt("battle_loses", val);
            PlayerPrefsSecure.Save();

            app.ui.update_battle_loses();
        }

        int battle_loses = PlayerPrefsSecure.GetInt("battle_loses");
        if (battle_loses < 0) battle_loses = 0;
        return battle_loses;
    }
    /// <summary>
    /// Stores a due time in servertime format. Returns whole seconds from now until that time:
    /// positive before it, negative after it, and 0 when nothing is stored.
    /// </summary>
    public static int next_daily(string val = null)
    {
        if (val != null && val != PlayerPrefsSecure.GetString("next_daily"))
        {
            PlayerPrefsSecure.SetString("next_daily", val);
            PlayerPrefsSecure.Save();
        }

        val = PlayerPrefsSecure.GetString("next_daily");

        if (string.IsNullOrEmpty(val)) return 0;

        return (int)(vars.datetime(val) - vars.datetime()).TotalSeconds;
    }
    public static int days(int val = -1)
    {
        if (val > -1 && val != PlayerPrefsSecure.GetInt("days"))
        {
            PlayerPrefsSecure.SetInt("days", val);
            PlayerPrefsSecure.Save();

            app.ui.update_days();
        }

        int days = PlayerPrefsSecure.GetInt("days");
        if (days < 0) days = 0;
        return days;
    }
    public static int spins(int val = -1)
    {
        if (val > -1 && val != PlayerPrefsSecure.GetInt("spins"))
        {
            PlayerPrefsSecure.SetInt("spins", val);
            PlayerPrefsSecure.Save();

            app.ui.update_spins();
        }

        int spins = PlayerPrefsSecure.GetInt("spins");
        if (spins < 0) spins = 0;
        return spins;
    }
    public static int cash(int val = -1)
    {
        if (val > -1 && val != PlayerPrefsSecure.GetInt("cash"))
        {
            PlayerPrefsSecure.SetInt("cash", val);
            PlayerPrefsSecure.Save();

            app.ui.update_cash();
        }

        int cash = PlayerPrefsSecure.GetInt("cash");
        if (cash < 0) cash = 0;
        return cash;
    }
    public static int gold(int val = -1)
    {
        if (val > -1 && val != PlayerPrefsSecure.GetInt("gold"))
        {
            PlayerPrefsSecure.SetInt("gold", val);
            PlayerPrefsSecure.Save();

            app.ui.update_gold();
        }

        int gold = PlayerPrefsSecure.GetInt("gold");
        if (gold < 0) gold = 0;
        return gold;
    }

    public static int stars(int val = -1)
    {
        if (val > -1 && val != PlayerPrefsSecure.GetInt("stars"))
        {
            PlayerPrefsSecure.SetInt("stars", val);
            PlayerPrefsSecure.Save();

            app.ui.update_stars();
        }

        int stars = PlayerPrefsSecure.GetInt("stars");
        if (stars < 0) stars = 0;
        return stars;
    }
    /// <summary>
    /// Each booster has its own key, 'booster.' plus the name, but every booster change refreshes
    /// the same booster display.
    /// </summary>
    public static int booster(string name, int val = -1)
    {
        string nm = "booster." + name;

        if (val > -1 && val != PlayerPrefsSecure.GetInt(nm))
        {
            PlayerPrefsSecure.SetInt(nm, val);
            PlayerPrefsSecure.Save();

            app.ui.update_boosters();
        }

        int booster = PlayerPrefsSecure.GetInt(nm);
        if (booster < 0) booster = 0;
        return booster;
    }

    /// <summary>
    /// ai, hero and basemodel are plain strings, written only when changed and with no UI refresh.
    /// </summary>
    public static string ai(string val = null)
    {
        if (val != null && val != PlayerPrefsSecure.GetString("ai"))
        {
            PlayerPrefsSecure.SetString("ai", val);
            PlayerPrefsSecure.Save();
        }

        return PlayerPrefsSecure.GetString("ai");
    }

    public static string hero(string val = null)
    {
        if (val != null && val != PlayerPrefsSecure.GetString("hero"))
        {
            PlayerPrefsSecure.SetString("hero", val);
            PlayerPrefsSecure.Save();
        }

        return PlayerPrefsSecure.GetString("hero");
    }

    /// <summary>
    /// Always writes, even when unchanged; shows the arrival only when set_message. An empty string clears without showing anything.
    /// </summary>
    public static string message(string val = null, bool set_message = true)
    {
        if (val != null)
        {
            PlayerPrefsSecure.SetString("message", val);
            PlayerPrefsSecure.Save();

            if (set_message && !string.IsNullOrEmpty(val))
            {
                app.ui.message.SetMessage(app.started);
            }
        }

        return PlayerPrefsSecure.GetString("message");
    }

    public static string basemodel(string val = null)
    {
        if (val != null && val != PlayerPrefsSecure.GetString("basemodel"))
        {
            PlayerPrefsSecure.SetString("basemodel", val);
            PlayerPrefsSecure.Save();
        }

        return PlayerPrefsSecure.GetString("basemodel");
    }

    /// <summary>
    /// Like message, chat writes even when the value is unchanged.
    /// </summary>
    public static string chat(string val = null)
    {
        if (val != null)
        {
            PlayerPrefsSecure.SetString("chat", val);
            PlayerPrefsSecure.Save();
        }

        return PlayerPrefsSecure.GetString("chat");
    }

    /// <summary>
    /// A positive value adds to the stored count rather than replacing it, so 2 then 3 gives 5.
    /// Zero resets the count, and -1 only reads.
    /// </summary>
    public static int difficulty_count(int val = -1)
    {
        if (val > -1)
        {
            if (val == 0)
            {
                //Clear
                PlayerPrefsSecure.SetInt("difficulty_count", 0);
            }
            else
            {
                PlayerPrefsSecure.SetInt("difficulty_count", vars.difficulty_count() + val);
            }

            PlayerPrefsSecure.Save();
        }

        int difficulty_count = PlayerPrefsSecure.GetInt("difficulty_count");
        if (difficulty_count < 0) difficulty_count = 0;
        return difficulty_count;
    }
    /// <summary>
    /// Returns whole seconds since the stored timestamp. The first call stamps now and so returns
    /// 0.
    /// </summary>
    public static int difficulty_pass(bool update = false)
    {
        // Passing update restamps the time to now, so the count restarts from 0.
        if (update)
        {
            PlayerPrefsSecure.SetString("difficulty_pass", vars.servertime());
            PlayerPrefsSecure.Save();
        }

        string difficulty_pass = PlayerPrefsSecure.GetString("difficulty_pass");

        if (string.IsNullOrEmpty(difficulty_pass))
        {
            difficulty_pass = vars.servertime();
            PlayerPrefsSecure.SetString("difficulty_pass", difficulty_pass);
            PlayerPrefsSecure.Save();
        }

        return (int)(vars.datetime() - vars.datetime(difficulty_pass)).TotalSeconds;
    }

    /// <summary>
    /// An empty stored value falls back to the app's built-in default; tcp_host below does the
    /// same.
    /// </summary>
    public static string baseurl(string val = null)
    {
        if (val != null && val != PlayerPrefsSecure.GetString("baseurl"))
        {
            PlayerPrefsSecure.SetString("baseurl", val);
            PlayerPrefsSecure.Save();
        }

        string baseurl = PlayerPrefsSecure.GetString("baseurl");

        if (string.IsNullOrEmpty(baseurl)) baseurl = app.baseurl;

        return baseurl;
    }

    public static string tcp_host(string val = null)
    {
        if (val != null && val != PlayerPrefsSecure.GetString("tcp_host"))
        {
            PlayerPrefsSecure.SetString("tcp_host", val);
            PlayerPrefsSecure.Save();
        }

        string tcp_host = PlayerPrefsSecure.GetString("tcp_host");

        if (string.IsNullOrEmpty(tcp_host)) tcp_host = app.tcp_host;

        return tcp_host;
    }
    /// <summary>
    /// Only ports above 0 are stored, and a stored value below 1 falls back to app.tcp_port.
    /// </summary>
    public static int tcp_port(int val = -1)
    {
        if (val > 0 && val != PlayerPrefsSecure.GetInt("tcp_port"))
        {
            PlayerPrefsSecure.SetInt("tcp_port", val);
            PlayerPrefsSecure.Save();
        }

        int tcp_port = PlayerPrefsSecure.GetInt("tcp_port");
        if (tcp_port < 1) tcp_port = app.tcp_port;
        return tcp_port;
    }

    /// <summary>
    /// -9 means read only; any larger value, negatives included, is stored. A stored value below -9
    /// falls back to the app default. The three variants below use their own keys in the same way.
    /// </summary>
    public static int match_join_wait_random(int val = -9)
    {
        if (val > -9 && val != PlayerPrefsSecure.GetInt("match_join_wait_random"))
        {
            PlayerPrefsSecure.SetInt("match_join_wait_random", val);
            PlayerPrefsSecure.Save();
        }

        int match_join_wait = PlayerPrefsSecure.GetInt("match_join_wait_random");
        if (match_join_wait < -9) match_join_wait = app.match_join_wait_random;
        return match_join_wait;
    }
    public static int match_join_wait_private(int val = -9)
    {
        if (val > -9 && val != PlayerPrefsSecure.GetInt("match_join_wait_private"))
        {
            PlayerPrefsSecure.SetInt("match_join_wait_private", val);
            PlayerPrefsSecure.Save();
        }

        int match_join_wait = PlayerPrefsSecure.GetInt("match_join_wait_private");
        if (match_join_wait < -9) match_join_wait = app.match_join_wait_private;
        return match_join_wait;
    }
    public static int match_join_wait_private_other(int val = -9)
    {
        if (val > -9 && val != PlayerPrefsSecure.GetInt("match_join_wait_private_other"))
        {
            PlayerPrefsSecure.SetInt("match_join_wait_private_other", val);
            PlayerPrefsSecure.Save();
        }

        int match_join_wait = PlayerPrefsSecure.GetInt("match_join_wait_private_other");
        if (match_join_wait < -9) match_join_wait = app.match_join_wait_private_other;
        return match_join_wait;
    }
    public static int match_join_wait_private_another(int val = -9)
    {
        if (val > -9 && val != PlayerPrefsSecure.GetInt("match_join_wait_private_another"))
        {
            PlayerPrefsSecure.SetInt("match_join_wait_private_another", val);
            PlayerPrefsSecure.Save();
        }

        int match_join_wait = PlayerPrefsSecure.GetInt("match_join_wait_private_another");
        if (match_join_wait < -9) match_join_wait = app.match_join_wait_private_another;
        return match_join_wait;
    }

    /// <summary>
    /// Always returns a table built from the arguments. It saves only when all three fields are
    /// non-empty and no stored friend has the same token. The whole list is then rewritten, with
    /// records joined by '&lt;friend&gt;'.
    /// </summary>
    public static Hashtable add_friend(string name, string token, string image)
    {
        Hashtable new_friend = new Hashtable();
        new_friend.Add("name", name);
        new_friend.Add("token", token);
        new_friend.Add("image", image);

        if (string.IsNullOrEmpty(name)) return new_friend;
        if (string.IsNullOrEmpty(token)) return new_friend;
        if (string.IsNullOrEmpty(image)) return new_friend;

        bool exist = false;
        List<Hashtable> friends = vars.get_friends();
        foreach (Hashtable one in friends)
        {
            if ((string)one["token"] == (string)new_friend["token"])
            {
                exist = true;
                break;
            }
        }

        if (exist) return new_friend;

        int max_allow = 10;
        // the oldest go, so that with the new friend there are max_allow at most
        int remove_skip = friends.Count - max_allow + 1;

        // With 10 stored friends, remove_skip is 1, so the first and oldest is dropped and 9
        // remain before the new one makes 10. With 4 stored, it is -5 and all are kept.
        List<Hashtable> newlist = new List<Hashtable>();
        foreach (Hashtable one in friends)
        {
            remove_skip--;
            if (remove_skip < 0) newlist.Add(one);
        }
        newlist.Add(new_friend);

        List<string> new_json = new List<string>();
        foreach (Hashtable one in newlist)
        {
            Boomlagoon.JSON.JSONObject friend = new Boomlagoon.JSON.JSONObject();
            friend.Add("name", (string)one["name"]);
            friend.Add("token", (string)one["token"]);
            friend.Add("image", (string)one["image"]);

            new_json.Add(friend.ToString());
        }

        string new_friends = string.Join("<friend>", new_json.ToArray());

        PlayerPrefsSecure.SetString("friends", new_friends);
        PlayerPrefsSecure.Save();

        return new_friend;
    }

    /// <summary>
    /// An unknown token gives a table of three empty strings rather than null, so callers can read
    /// its fields without a null check.
    /// </summary>
    public static Hashtable get_friend(string token)
    {
        List<Hashtable> friends = vars.get_friends();
        foreach (Hashtable one in friends)
        {
            if ((string)one["token"] == token)
            {
                return one;
            }
        }

        Hashtable empty = new Hashtable();
        empty.Add("name", "");
        empty.Add("token", "");
        empty.Add("image", "");

        return empty;
    }

    /// <summary>
    /// Skips empty segments, records that fail to parse, and any record with an empty name, token
    /// or image, so every returned entry has all three.
    /// </summary>
    public static List<Hashtable> get_friends()
    {
        List<Hashtable> list = new List<Hashtable>();

        string friends = PlayerPrefsSecure.GetString("friends");

        string[] splited = friends.Split(new string[] { "<friend>" }, System.StringSplitOptions.None);

        for (int i = 0; i < splited.Length; i++)
        {
            if (string.IsNullOrEmpty(splited[i])) continue;

            Boomlagoon.JSON.JSONObject one = Boomlagoon.JSON.JSONObject.Parse(splited[i]);
            if (one == null) continue;

            Hashtable fr = new Hashtable();
            fr.Add("name", helper.json_string(one, "name"));
            fr.Add("token", helper.json_string(one, "token"));
            fr.Add("image", helper.json_string(one, "image"));

            if (!string.IsNullOrEmpty((string)fr["name"])
                && !string.IsNullOrEmpty((string)fr["token"])
                && !string.IsNullOrEmpty((string)fr["image"])                
                )
            {
                list.Add(fr);
            }
        }

        return list;
    }

    /// <summary>
    /// Counts wins per level under 'level_wins_' plus the id. add_win increments the count and
    /// saves it before returning. An empty id returns 0 and stores nothing.
    /// </summary>
    public static int level_wins(string level_id, bool add_win = false)
    {
        if (string.IsNullOrEmpty(level_id)) return 0;

        string name = "level_wins_" + level_id;

        int wins = PlayerPrefsSecure.GetInt(name);
        if (wins < 0) wins = 0;

        if (add_win)
        {
            wins++;
            PlayerPrefsSecure.SetInt(name, wins);
            PlayerPrefsSecure.Save();
        }

        return wins;
    }
}
