/*
 * Runs the network side of a two-player battle, with a computer opponent as the fallback.
 * battle_start may first ask the server to prepare the battle through app.call, then
 * connect_to_server picks a room and a deadline and starts a background thread that opens the TCP
 * link. That thread splits the incoming ASCII stream on a separator into a locked shared list,
 * which tcp_update drains each frame on the main thread to handle room, player-left and move
 * messages. Failure to connect, a missed deadline, the friend-battle button or a lost opponent can
 * each switch the game to the computer player by writing server-style events into level.log.
 * end_game and a departed opponent report the result with a battle.report call.
 */
using System;
using UnityEngine;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using UnityEngine.SceneManagement;

using Boomlagoon.JSON;

/// <summary>
/// Envelope read and written with JsonUtility: tcp_recive switches on type, and send_log sends type
/// "message" with a log line in data; the attribute lets JsonUtility handle it.
/// </summary>
[Serializable]
public class game_battle_type_data
{
    public string type;
    public string data;
}

public class game_battle : MonoBehaviour
{
    private int tcp_port;
	private string tcp_host;
	
	/// <summary>
	/// Appended after every packed outgoing message and used to cut the incoming stream into
	/// messages.
	/// </summary>
	private string tcp_sep = "^@^";
	/// <summary>
	/// Socket, thread and the tcp_alive flag are shared by the main thread and the listener thread;
	/// the listener loop runs only while tcp_alive is true.
	/// </summary>
	private Thread tcp_thread;
	private bool tcp_alive;
	private TcpClient tcp_socket;
	/// <summary>
	/// Turns true on the first frame the socket is online, so the user and room messages go out
	/// once, and false again when the link drops.
	/// </summary>
	private bool tcp_connected;
    /// <summary>
    /// Filled by the listener thread and drained by tcp_update; both lock this list.
    /// </summary>
    private List<string> tcp_messages = new List<string>();
    private string tcp_room;
    private bool room_ready;
    /// <summary>
    /// Time of the last send or receive; tcp_update pings after 10 s without traffic.
    /// </summary>
    private float tcp_last;
    /// <summary>
    /// tcp_started plus tcp_wait is the deadline for the room to become ready.
    /// </summary>
    private float tcp_started;
    private float tcp_wait;
    /// <summary>
    /// 0 until a room.create or room.join arrives, then 1 or -1; the opponent's events use tcp_team
    /// * -1.
    /// </summary>
    private int tcp_team;
    private bool tcp_ai;
    /// <summary>
    /// Stops end_game from reporting twice in a computer game, where stopped is already true.
    /// </summary>
    private bool tcp_ai_ended;
    private string aitoken;
    /// <summary>
    /// Set by the listener or no_server and acted on by tcp_update on the main thread.
    /// </summary>
    private bool tcp_fail;

    public bool is_multiplayer;
	/// <summary>
	/// Once true, tcp_update returns at once, so no more network messages are handled.
	/// </summary>
	public bool stopped;
	public game_level level;
	

    private string battle_friend_type = "";
    private string battle_friend_val = "";
    private string battle_token = "";
    /// <summary>
    /// A non-empty token or friend type makes the battle multiplayer; this must run before
    /// battle_start, which reads these fields.
    /// </summary>
    public void battle_init(string _battle_token, string _battle_friend_type, string _battle_friend_val) {
        battle_token = _battle_token;
        battle_friend_type = _battle_friend_type;
        battle_friend_val = _battle_friend_val;
        if (!string.IsNullOrEmpty(battle_token)) {
            is_multiplayer = true;
        } else if (!string.IsNullOrEmpty(battle_friend_type)) {
            is_multiplayer = true;
        }
    }

	
	/// <summary>
	/// Closes the error popup path by showing the loader and going back to the main scene.
	/// </summary>
	private void battle_start_error_callback() {
		app.ui.loader.Show();
		SceneManager.LoadScene("scene_main");
	}

    /// <summary>
    /// On a successful reply, stores the next computer opponent's token, name and image as JSON in
    /// vars.ai; a failed reply leaves vars.ai unchanged.
    /// </summary>
    private void report_callback(string str, Hashtable extra)
    {
        JSONObject obj = JSONObject.Parse(str);
        bool ConnectionError = obj != null && 
            obj.ContainsKey("ConnectionError") && 
            helper.json_bool(obj, "ConnectionError");

        bool success = obj != null &&
            obj.ContainsKey("success") &&
            helper.json_bool(obj, "success");

        if (!success || ConnectionError) {
            return;
        }

        vars.ai(helper.json_encode(new Hashtable() {
            { "token", helper.json_string(obj, "aitoken") },
            { "name", helper.json_string(obj, "ainame") },
            { "image", helper.json_string(obj, "aiimage") }
        }));
    }
	
    /// <summary>
    /// On failure stops the battle and shows the error popup; on success stores the computer
    /// opponent and connects, using the server's battle_token as room when given.
    /// </summary>
    private void prepare_callback(string str, Hashtable extra)
    {
        JSONObject obj = JSONObject.Parse(str);
        bool ConnectionError = obj != null && 
            obj.ContainsKey("ConnectionError") && 
            helper.json_bool(obj, "ConnectionError");


		bool success = obj != null &&
            obj.ContainsKey("success") &&
            helper.json_bool(obj, "success");

        if (!success || ConnectionError)
		{
            stopped = true;
			String popupTitle = "CONNECTION ERROR";
            app.ui.matching.Hide();
			app.ui.minierror.Show(popupTitle, battle_start_error_callback);
			return;
		}

        vars.ai(helper.json_encode(new Hashtable() {
            { "token", helper.json_string(obj, "aitoken") },
            { "name", helper.json_string(obj, "ainame") },
            { "image", helper.json_string(obj, "aiimage") }
        }));

        connect_to_server(obj.ContainsKey("battle_token") ? helper.json_string(obj, "battle_token") : null);

    }

    /// <summary>
    /// Room name comes from the argument, then battle_token, then a default; e.g. meta_level_id "7"
    /// and bundleversion "3" give "battle_7_3".
    /// </summary>
    private void connect_to_server(string room_name=null) {
	
		if (string.IsNullOrEmpty(room_name) && !string.IsNullOrEmpty(battle_token)) {
			room_name = battle_token;
		}
	
        if (string.IsNullOrEmpty(room_name))
        {
            // create default room name
            room_name = "battle_" + level.meta_level_id + "_" + vars.bundleversion();
        }
        tcp_room = room_name;
        Debug.Log("room:" + tcp_room);
		
        tcp_started = Time.realtimeSinceStartup;
        tcp_wait = vars.match_join_wait_random();



        // Any friend type of facebook or opptoken, or any battle token, makes this a private
        // battle with the private wait time.
        if (battle_friend_type == "facebook") { against_friend = true; }
        if (battle_friend_type == "opptoken") { against_friend = true; }
        if (!string.IsNullOrEmpty(battle_token)) { against_friend = true; }

        if (against_friend) {
            tcp_wait = vars.match_join_wait_private();
        }

        // With a wait of 1 s or less no socket is opened; no_server fakes a wait and then sets
        // tcp_fail.
        if (tcp_wait <= 1) {
            StartCoroutine(no_server());
            return;
        }

		// Read before the thread starts because tcp_listener connects with these fields.
		tcp_port = vars.tcp_port();
		tcp_host = vars.tcp_host();
		Debug.Log("tcp started " + tcp_host + ":" + tcp_port);
        try
        {
            // Set before the listener starts, which leaves its loop once tcp_alive is false.
            tcp_alive = true;
            tcp_thread = new Thread(new ThreadStart(tcp_listener));
            // A background thread does not keep the process running on exit.
            tcp_thread.IsBackground = true;
            tcp_thread.Start();
        }
        catch (Exception e)
        {
            tcp_alive = false;
            Debug.Log("On client connect exception " + e);
        }
	
		// tcp_alive is false here only when creating or starting the thread threw.
		if (!tcp_alive) {
			tcp_fail = true;
			return;
		}

        app.ui.matching.set_waitting_time(Time.realtimeSinceStartup + tcp_wait);
        if (against_friend) {
            // Friend battles get a button that can give up on the friend after a delay.
            app.ui.matching.show_button_other(vars.match_join_wait_private_other(), button_other_clicked);
        }
        if (against_friend) {
            app.ui.matching.show_text_another(vars.match_join_wait_private_another());
        }
    }
    
	/// <summary>
	/// Shows a 99 s countdown, waits a random 5–25 s, then sets tcp_fail so tcp_update starts the
	/// computer game or shows the error.
	/// </summary>
	private IEnumerator no_server () {
		app.ui.matching.set_waitting_time(Time.realtimeSinceStartup + 99);	
		float wait = UnityEngine.Random.Range(5f, 25f);
        yield return new WaitForSeconds(wait);
		tcp_fail = true;
	}
	
    private void button_other_clicked()
    {
        StartCoroutine(button_other_clicked_routine());
    }


    private IEnumerator button_other_clicked_routine()
    {
        // The other-opponent button waits a random 5–25 s, then leaves the room and starts a computer
        // game unless the battle has already stopped or the friend has joined.
        yield return new WaitForSeconds(UnityEngine.Random.Range(5f, 25f));
		if (stopped || room_ready) { yield break; }
        disconnect_from_server();
        start_with_ai();
	}

	/// <summary>
	/// Stops network handling, takes the stored computer opponent, sets up players, then logs four
	/// server events for the opposing team: name, image, AI marker and ready. E.g. tcp_team 0
	/// becomes 1 and the events carry team -1.
	/// </summary>
	private void start_with_ai (){
        
		stopped = true;
		tcp_ai = true;
		
        
        var ai = JSONObject.Parse(vars.ai());
        // Clearing the cache makes the next battle_start fetch a new opponent.
        vars.ai("");
	
		// Kept so end_game can send it in its report.
		aitoken = helper.json_string(ai, "token");
        
        if (tcp_team == 0) { tcp_team = 1; }
		set_players();
        
        var ev1 = new Hashtable() 	{ { "created", vars.servertime() }, { "by", "server" }, { "team", tcp_team * -1},
            { "action", "player.username" }, { "force", 0 }, { "source", 0 }, { "target", 0 },
            { "text", helper.json_string(ai, "name") }
        };

        var ev2 = new Hashtable() 	{ { "created", vars.servertime() }, { "by", "server" }, { "team", tcp_team * -1},
            { "action", "player.random" }, { "force", 0 }, { "source", 0 }, { "target", 0 },
            { "text", helper.json_string(ai, "image") }
        };

        var ev3 = new Hashtable() 	{ { "created", vars.servertime() }, { "by", "server" }, { "team", tcp_team * -1},
            { "action", "player.ai" }, { "force", 0 }, { "source", 0 }, { "target", 0 },
            { "text", "" }
        };
        
        
        var ev4 = new Hashtable() 	{ { "created", vars.servertime() }, { "by", "server" }, { "team", tcp_team * -1},
            { "action", "player.ready" }, { "force", 0 }, { "source", 0 }, { "target", 0 },
            { "text", "" }
        };
        
        
		
        level.log.add(helper.json_encode(ev1), true);
        level.log.add(helper.json_encode(ev2), true);
        level.log.add(helper.json_encode(ev3), true);
        level.log.add(helper.json_encode(ev4), true);

	}
    


    /// <summary>
    /// Runs on the background thread: connects (blocking), reads up to 1024 bytes at a time and
    /// rebuilds whole messages that may span several reads.
    /// </summary>
    private void tcp_listener()
    {
        bool listened = false;
        try
        {
            tcp_socket = new TcpClient(tcp_host, tcp_port);
            Byte[] bytes = new Byte[1024];
            while (tcp_alive)
            {
                using (NetworkStream stream = tcp_socket.GetStream())
                {
					// Set only after the stream exists, so a failed connect leaves it false and
					// ends in tcp_fail.
					listened = true;
					
					
                    int length;
                    string str = "";
					
                    // Read returns 0 when the remote side closes the link.
                    while ((length = stream.Read(bytes, 0, bytes.Length)) != 0)
                    {
                        var incomingData = new byte[length];
                        Array.Copy(bytes, 0, incomingData, 0, length);
                        string messages = Encoding.ASCII.GetString(incomingData);
						// A chunk with no separator only extends the pending partial message.
						if (messages.IndexOf(tcp_sep) == -1) {
							str += messages;
						} else {
							messages = str + messages;
							str = "";
							// E.g. pending "ab" and chunk "c^@^de" give ["abc","de"]; "de" is the
							// unfinished tail kept in str and "abc" is queued. A chunk ending in
							// the separator splits with a trailing "", which is queued and later
							// skipped.
							var arr = messages.Split(new string[] { tcp_sep }, StringSplitOptions.None);
							var unfinished = messages.EndsWith(tcp_sep) ? -1 : arr.Length - 1;
							for (var i = 0; i < arr.Length; i ++) {
								if (i == unfinished) {
									str = arr[i];
								} else {
									lock (tcp_messages) { tcp_messages.Add(arr[i]); }
								}
							}
						}
                    }
                }
                // The remote side closed the link, and disposing the stream closed the socket.
                break;
            }
            tcp_socket.Close();
        }
        catch (SocketException socketException)
        {
            Debug.Log("Socket exception: " + socketException);
        }
        catch (Exception closed) when (closed is System.IO.IOException || closed is ObjectDisposedException || closed is InvalidOperationException)
        {
            Debug.Log("Socket closed: " + closed.Message);
        }
		
		
		// The socket never opened, so the main thread must fall back.
		if (!listened) {
			tcp_fail = true;
		}
		
    }


    /// <summary>
    /// Closing the socket here ends the listener's blocked read.
    /// </summary>
    void OnApplicationQuit()
    {
        disconnect_from_server();
    }
	
	void OnDestroy() {
		disconnect_from_server();
	}


    
	/// <summary>
	/// Clears tcp_alive and closes the socket; the listener then leaves through a zero read or an
	/// exception.
	/// </summary>
	private void disconnect_from_server()
    { 
		if (tcp_alive || tcp_socket != null || tcp_thread != null)
            {
                Debug.Log("disconnect_from_server");
            }
			
        tcp_alive = false;
        if (tcp_socket != null)
        {
            tcp_socket.Close();
        }

        if (tcp_thread != null)
        {
            tcp_thread = null; // Thread.Abort is not supported on .NET: the closed socket ends the listener.
        }
    }
	
	/// <summary>
	/// Connected reflects the socket state as of its last operation.
	/// </summary>
	private bool tcp_online() {
		return tcp_alive && tcp_socket != null && tcp_socket.Connected;
	}
	
	/// <summary>
	/// Per-frame main-thread step: handles failure, the first connect and a lost link, drains
	/// messages, pings and checks the room deadline.
	/// </summary>
	private void tcp_update() {
		
		if (stopped) { return; }
		
		
		// Friend battles end with the error popup; other battles go on against the computer. Both
		// set stopped, so later frames return early.
		if (tcp_fail) {
		
			if (against_friend) {
				stopped = true;
				String popupTitle = "CONNECTION ERROR";
				app.ui.matching.Hide();
				app.ui.minierror.Show(popupTitle, battle_start_error_callback);
			} else {
			    start_with_ai();
			}
			
		}
		
		
		bool online = tcp_online();
        // First online frame: identifies the user by token, then enters a two-user room with a
        // random host_team prop the server echoes back.
        if (online && !tcp_connected)
        {
			tcp_connected = true;
			Hashtable obj;

            obj = new Hashtable();
            obj["type"] = "user.set";
            obj["name"] = "name";
            obj["value"] = vars.usertoken();
            tcp_send(helper.json_encode(obj));

            // create/join room
            obj = new Hashtable();
            obj["type"] = "room.enter";
            obj["name"] = tcp_room;
            obj["max_users"] = 2;
            obj["prop_name"] = "host_team";
            obj["prop_value"] = UnityEngine.Random.Range(0f, 1f) > 0.5f ? "1" : "-1";
            tcp_send(helper.json_encode(obj));
            Debug.Log("CREATE TEAM: " + obj["prop_value"]);
        }
		else if (!online && tcp_connected)
		{	
		    // A link lost after connecting: the computer takes over once the room is ready, else the connection failed.
		    tcp_connected = false;
        	disconnect_from_server();
        	if (room_ready) { switch_to_ai(); } else { tcp_fail = true; }
        	return;
		}
		
		
		// The listener thread appends under the same lock, so it waits while the messages counted
		// now are handled and removed.
		lock (tcp_messages) {
		var msg_count = tcp_messages.Count;
        if (msg_count > 0)
        {
            for (var i = 0; i < msg_count; i ++) {
                if (!string.IsNullOrEmpty(tcp_messages[i]))
                {
                    tcp_recive(tcp_messages[i]);
                }
            }
            // Removes only the messages handled above.
            tcp_messages.RemoveRange(0, msg_count);
        }
		}

        // tcp_send refreshes tcp_last, so pings go out about every 10 s while the link is idle.
        if (online && Time.realtimeSinceStartup - tcp_last > 10)
        {
            var obj = new Hashtable();
            obj["type"] = "ping";
            tcp_send(helper.json_encode(obj));
        }

        // E.g. started at 100 s with a 30 s wait: if the room is not ready after 130 s, the
        // computer takes over, in friend battles too.
        if (online && !room_ready && Time.realtimeSinceStartup > tcp_started + tcp_wait)
        {
            disconnect_from_server();
            start_with_ai();
        }
		
	}




    /// <summary>
    /// Assigns roles by tcp_team. For 1, the team 1 slot is the local human, team 0 is local and
    /// not human with the same hero, and team -1 is the remote human. For -1 these are mirrored and
    /// team 0 is neither local nor human.
    /// </summary>
    private void set_players()
    {
        var local_player = level.GetPlayerByTeam(1);
        var remote_player = level.GetPlayerByTeam(0);
        var remote_player_left = level.GetPlayerByTeam(-1);
        
        if (tcp_team == 1) {
            
            if (local_player != null)
            {
                local_player.title = "Player";
                local_player.human = true;
                local_player.local = true;
                level.log.add(local_player, "player.username", 0, 0, vars.username());
                level.log.add(local_player, "player.userimage", 0, 0, vars.userimage());
                level.log.add(local_player, "player.hero", 0, 0, helper.json_encode(app.hero.GetHero(false)));
                level.log.add(local_player, "player.ready", 0, 0);
            }

            if (remote_player != null)
            {
                remote_player.title = "Player";
                remote_player.human = false;
                remote_player.local = true;
                level.log.add(remote_player, "player.hero", 0, 0, helper.json_encode(app.hero.GetHero(false)));
                level.log.add(remote_player, "player.ready", 0, 0);
            }

            if (remote_player_left != null)
            {
                remote_player_left.title = "Remote";
                remote_player_left.human = true;
                remote_player_left.local = false;
                
            }
            
        }
        else if (tcp_team == -1) {
            
            if (local_player != null)
            {
                local_player.title = "Remote";
                local_player.human = true;
                local_player.local = false;
                
            }

            if (remote_player != null)
            {
                remote_player.title = "Remote";
                remote_player.human = false;
                remote_player.local = false; 
            }

            if (remote_player_left != null)
            {
                remote_player_left.title = "Player";
                remote_player_left.human = true;
                remote_player_left.local = true;
                level.log.add(remote_player_left, "player.username", 0, 0, vars.username());
                level.log.add(remote_player_left, "player.userimage", 0, 0, vars.userimage());
                level.log.add(remote_player_left, "player.hero", 0, 0, helper.json_encode(app.hero.GetHero(false)));
                level.log.add(remote_player_left, "player.ready", 0, 0);
            }
            
            // Every tile swaps its player and enemy colours when the local side is team -1.
            foreach (game_tile t in level.level_tiles) {
                t.swap_colors_of_player_and_enemy();
            }
        }
    }

    /// <summary>
    /// Reads room.props.host_team and returns 0 when any level is missing or the value is not an
    /// integer; e.g. "1" gives 1, "-1" gives -1, "x" gives 0.
    /// </summary>
    private int get_tcp_team(JSONObject msg)
    {

        if (!msg.ContainsKey("room")) {
            return 0;
        }
        var room = msg["room"].Obj;

        if (!room.ContainsKey("props")) {
            return 0;
        }
        var props = room["props"].Obj;
        

        if (!props.ContainsKey("host_team")) {
            return 0;
        }
        var host_team = helper.json_string(props, "host_team");

        if (string.IsNullOrEmpty(host_team)) {
            return 0;
        }
        int val = 0;
        int.TryParse(host_team, out val);
        return val;
    }


    /// <summary>
    /// Parses each message twice: JSONObject for nested room and user fields, JsonUtility for type
    /// and data.
    /// </summary>
    private void tcp_recive(string Message)
    {
        Message = helper.unpackdata(Message);
        tcp_last = Time.realtimeSinceStartup;
        
        var obj = JSONObject.Parse(Message);


        var type_data = JsonUtility.FromJson<game_battle_type_data>(Message);
        switch(type_data.type) {
            case "room.create": {
                // The creator takes team 1 when host_team is 1, else -1; e.g. "-1" makes the
                // creator -1.
                tcp_team = get_tcp_team(obj) == 1 ? 1 : -1;
                Debug.Log("HOST IS TEAM: " + tcp_team);
                break;
            }

            case "room.join": {
                // The joiner takes the opposite side, so with "-1" it becomes team 1.
                tcp_team = get_tcp_team(obj) == 1 ? -1 : 1;
                Debug.Log("GUEST IS TEAM: " + tcp_team);
                break;
            }

            case "room.ready": {
                // Only the first room.ready sets up the players.
                if (room_ready) { break; }
                room_ready = true;
                set_players();
                break;
            }

            // Ignored before the room is ready. In a friend battle the local player wins and a win
            // is reported; otherwise the opposing team becomes the computer and the leave is
            // reported with no "me" field.
            case "user.left": {
                // shut down recieve messages
                if (!room_ready) { break; }
                if (stopped) { return; }
                disconnect_from_server();

                JSONObject user = null;
                if (obj.ContainsKey("user")) {
                    user = obj["user"].Obj;
                }

                if (against_friend) {
                    stopped = true;
                    level.log.add(level.GetLocalPlayer(), "player.win", 0, 0, "LevelMissionCompleted");
                    var x_data = new Dictionary<string, string>();
                    x_data.Add("action", "battle.report");
                    x_data.Add("level_id", level.meta_level_id);
                    x_data.Add("me", "win");
                    x_data.Add("opptoken", helper.json_string(user, "name"));
                    app.call(x_data, report_callback, null);
                    return;
                }

                stopped = true;
                tcp_ai = true;

                var ev3 = new Hashtable() 	{ { "created", vars.servertime() }, { "by", "server" }, { "team", tcp_team * -1},
                    { "action", "player.ai" }, { "force", 0 }, { "source", 0 }, { "target", 0 },
                    { "text", "" }
                };
                level.log.add(helper.json_encode(ev3), true);

                var data = new Dictionary<string, string>();
                data.Add("action", "battle.report");
                data.Add("level_id", level.meta_level_id);
                data.Add("opptoken", helper.json_string(user, "name"));
                app.call(data, report_callback, null);
                break;
            }

            // data holds the opponent's log line, replayed into the local level log once the room
            // is ready.
            case "message": {
                if (!room_ready) { break; }
                level.log.add(type_data.data, true);
                break;
            }
        }
    }

    /// <summary>
    /// The tcp_ai check keeps the AI marker event from being logged twice; tcp_update calls this
    /// when the link drops after the room is ready.
    /// </summary>
    public void switch_to_ai() {
        if (tcp_ai) { return; }
        stopped = true;
    	tcp_ai = true;
    	var ev3 = new Hashtable() 	{ { "created", vars.servertime() }, { "by", "server" }, { "team", tcp_team * -1},
            { "action", "player.ai" }, { "force", 0 }, { "source", 0 }, { "target", 0 },
            { "text", "" }
        };
                    
        level.log.add(helper.json_encode(ev3), true);
    }


    /// <summary>
    /// Does nothing when offline; otherwise writes packdata(Message) plus the separator as ASCII on
    /// the stream the listener reads.
    /// </summary>
    private void tcp_send(string Message)
    {
		if (!tcp_online()) { return; }
        try
        {
            NetworkStream stream = tcp_socket.GetStream();
            if (stream.CanWrite)
            {
                var data = helper.packdata(Message) + tcp_sep;
                    
                Byte[] clientMessageAsByteArray = Encoding.ASCII.GetBytes(data);
                stream.Write(clientMessageAsByteArray, 0, clientMessageAsByteArray.Length);

				// Refreshing tcp_last pushes back the next ping.
				tcp_last = Time.realtimeSinceStartup;
            }
        }
        catch (SocketException socketException)
        {
            Debug.Log("Socket exception: " + socketException);
        }
        catch (System.IO.IOException closed)
        {
            // The link broke before Connected turned false; tcp_update sees it on a later frame.
            Debug.Log("Socket closed: " + closed.Message);
        }
    }
	
	

	void Update() {
		tcp_update();
	}
	
	/// <summary>
	/// Set in connect_to_server and read by tcp_update and tcp_recive.
	/// </summary>
	private bool against_friend;
    /// <summary>
    /// Shows the matching screen, then asks the server to prepare the battle when no opponent is
    /// cached or a friend is named; otherwise connects at once.
    /// </summary>
    public void battle_start ()
    {

        app.ui.matching.Show();
	
		bool need_fetch_ai = false;
        if (string.IsNullOrEmpty(vars.ai()))
        {
			need_fetch_ai = true;
        }
        


        // Level-provided opponent details win, and then friend details are neither shown nor force
        // a fetch.
        if (!string.IsNullOrEmpty(level.ai_battle_username) && !string.IsNullOrEmpty(level.ai_battle_userimage))
        {           
            app.ui.matching.set_ai_user(level.ai_battle_username, level.ai_battle_userimage);
        }
        else if (battle_friend_type == "facebook") {
            app.ui.matching.set_facebook_friend(battle_friend_val);
            need_fetch_ai = true;
        }
        else if (battle_friend_type == "opptoken") {
            app.ui.matching.set_opptoken_friend(battle_friend_val);
            need_fetch_ai = true;
        }

		if (need_fetch_ai)
		{
            var data = new Dictionary<string, string>();
            data.Add("action", "battle.prepare");
            data.Add("level_id", level.meta_level_id);

            // The friend's value is sent under the key of its type.
            if (battle_friend_type == "facebook") {
                data.Add("facebook", battle_friend_val);
            }
            
            if (battle_friend_type == "opptoken") {
                data.Add("opptoken", battle_friend_val);
            }
            
            app.call(data, prepare_callback, null);
		}
        else
        {
            connect_to_server();
        }

    }


    /// <summary>
    /// Reports the result once: computer games use tcp_ai_ended because stopped is already set;
    /// network games skip when already stopped, e.g. after user.left reported.
    /// </summary>
    public void end_game (bool win) {

        Debug.Log("end_game");
        
        if (!is_multiplayer) { return; }

        if (tcp_ai) { if (tcp_ai_ended) { return; } tcp_ai_ended = true; }
        else { if (stopped) { return; } }

        stopped = true;
        disconnect_from_server();

        var data = new Dictionary<string, string>();
        data.Add("action", "battle.report");
        data.Add("level_id", level.meta_level_id);
        data.Add("me", win ? "win" : "lose");

        // Present only when start_with_ai took a computer opponent.
        if (!string.IsNullOrEmpty(aitoken)) {
            data.Add("aitoken", aitoken);
        }
        
        app.call(data, report_callback, null);

    }


	/// <summary>
	/// Sends a local log line as a "message" envelope for the opponent's tcp_recive to replay; it
	/// is dropped when offline.
	/// </summary>
	public void send_log (string log) {
        if (!is_multiplayer) { return; }
        Debug.Log("log send - " + log);
        
        var x = new game_battle_type_data();
        x.type = "message";
        x.data = log;
        tcp_send(JsonUtility.ToJson(x));
    }
	

}
