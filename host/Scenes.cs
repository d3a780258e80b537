// The start's scene set-ups: what Unity's scenes and prefabs hold for the game, built as GameObjects with
// blank art (the engine's fill call gives every still-empty field of Unity's own types a blank object).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Boomlagoon.JSON;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class Scenes
{
    public static string DataDir;

    /// <summary>
    /// Settings (server address, PlayerPrefs folder, data folder) and every scene's set-up.
    /// </summary>
    public static void Setup(string server, string prefs, string data)
    {
        DataDir = data;
        // The folder must exist before the engine is pointed at it, so that PlayerPrefs writes
        // find it; CreateDirectory leaves an existing folder as it is.
        Directory.CreateDirectory(prefs);
        Engine.PersistentDataPath = prefs;
        // Requests the game makes to these host names go to the given server address; all three
        // map to that same address.
        Engine.HostMap["game.example"] = server;
        Engine.HostMap["games.example"] = server;
        Engine.HostMap["graph.facebook.com"] = server;  // Facebook profile pictures: blank art from the server stand-in
        // Each registered set-up is a factory the engine runs when that scene loads. Splash, main
        // and testwww get only one component on a new root object.
        Engine.RegisterScene("scene_splash", () => new GameObject("splash").AddComponent<game_splash>());
        Engine.RegisterScene("scene_app", App);
        Engine.RegisterScene("scene_main", () => new GameObject("main").AddComponent<game_main>());
        // scene_level has an empty set-up: loading it adds no objects.
        Engine.RegisterScene("scene_level", () => { });
        Engine.RegisterScene("scene_editor", Editor);
        Engine.RegisterScene("scene_greenroom", GreenRoom);
        Engine.RegisterScene("scene_trailer", Trailer);
        Engine.RegisterScene("scene_testwww", () => new GameObject("testwww").AddComponent<testwww>());
    }

    /// <summary>
    /// scene_editor: every unit with a row (a Text and a Dropdown) per prop key.
    /// </summary>
    static void Editor()
    {
        var root = new GameObject("editor");
        // The root starts inactive so that, as in Unity, the components' Awake and OnEnable wait
        // until every field below is set and the fill call has run; the last line turns it on.
        root.SetActive(false);
        var e = root.AddComponent<game_editor>();
        e.units_container = Child(root.transform, "units");
        // One unit prefab per Units entry under "units", each kept by its unit_custom component
        // rather than its game_entity.
        e.units = Units.Select(u => Unit(e.units_container, u.Key, u.Value).GetComponent<unit_custom>()).ToArray();
        // Only the first unit stays shown; the rest start hidden.
        foreach (var u in e.units.Skip(1)) u.gameObject.SetActive(false);
        e.units2 = new unit_custom[0];
        // a dropdown shows its choice in its caption; a change calls the editor, as the scene wires it
        e.units_ddl = Choice(root.transform, "units_ddl", e.button_select);
        // Thirteen rows, "props/prop0" to "props/prop12". The "props" object is made by the first
        // row's path and found by name for the others, so all rows share it. Each row's Dropdown
        // calls prop_change on a change.
        e.props = Enumerable.Range(0, 13).Select(i =>
        {
            var row = Go(root.transform, "props/prop" + i);
            Add<Text>(row.transform, "Text");
            Choice(row.transform, "Dropdown", e.prop_change);
            return row;
        }).ToArray();
        // Each label sits at buttons/<name>/label; the path makes the button objects, which get no
        // component but the label's Text.
        foreach (var (b, text) in new[] { ("button_random", "RANDOM"), ("button_reset", "RESET"), ("button_weapon", "WEAPON"), ("button_save", "SAVE") })
            Add<Text>(root.transform, "buttons/" + b + "/label").text = text;
        // The saving overlay gets its text, then is hidden until a save shows it.
        e.loading = Go(root.transform, "loading");
        Add<Text>(e.loading.transform, "label").text = "SAVING...";
        e.loading.SetActive(false);
        // Fill runs while the root is still inactive, so the blank objects are in place before any
        // component here wakes.
        Engine.Fill(root);
        root.SetActive(true);
    }

    /// <summary>
    /// scene_greenroom: the green room's cameras and actors.
    /// </summary>
    static void GreenRoom()
    {
        var root = new GameObject("greenroom");
        // Inactive for the same reason as the editor's root: nothing wakes before Fill.
        root.SetActive(false);
        var g = root.AddComponent<green_room>();
        // Each actor pairs a unit prefab under the root with a look in the '_'-separated form of
        // data/ models, without the prefab name in front.
        g.actors = new[] { ("Soldier", "HeadUnequipped_black_BodyUnequipped_blue_none_Handgun"),
            ("Militia", "Head1_green_Body1_green_Legs1_green_none_green_none_green_none_green_knife1"), ("ZombieMale", "Head1_Body1_Legs1_none") }
            .Select(a => new green_room.green_room_actor { entity = Unit(root.transform, a.Item1, Units[a.Item1]), props = a.Item2 }).ToArray();
        Engine.Fill(root);
        // This must come after Fill: only the fill call gives VideoCamera an object, so before it
        // the field is still null.
        g.VideoCamera.gameObject.SetActive(false);  // the picture camera starts live
        root.SetActive(true);
    }

    /// <summary>
    /// scene_trailer: the trailer's clips and actors.
    /// </summary>
    static void Trailer()
    {
        var root = new GameObject("trailer");
        root.SetActive(false);
        root.AddComponent<trailer_fade>();
        var t = root.AddComponent<trailer_video>();
        // Each actor gets its own parent because both are named "Soldier": under one parent, Child
        // would find the first by name and the second Unit call would reuse that object.
        t.actor1 = Unit(Child(root.transform, "actor1"), "Soldier", Units["Soldier"]);
        t.actor2 = Unit(Child(root.transform, "actor2"), "Soldier", Units["Soldier"]);
        // clip1 to clip3, each with a 0.5 delay and duration 1; start is 0.5 × (i − 1), so 0, 0.5
        // and 1.0 for i = 1, 2 and 3.
        t.videos = Enumerable.Range(1, 3).Select(i => new trailer_video.trailer_video_source {
            player = Clip(root.transform, "clip" + i), delay = 0.5f, start = 0.5f * (i - 1), duration = 1 }).ToArray();
        Engine.Fill(root);
        root.SetActive(true);
    }

    // A child GameObject under parent (a path "a/b" makes each step), with T on the last one.
    static T Add<T>(Transform parent, string path) where T : Component
    {
        var t = Child(parent, path);
        // A T already on the object is reused, so two Add calls with the same path give the same
        // component, not a second one.
        return t.GetComponent<T>() ?? t.gameObject.AddComponent<T>();
    }

    static Transform Child(Transform parent, string path)
    {
        // Each step is looked up by name among the current object's direct children and made only
        // if none has that name; the next step goes under the found or new one. With a null
        // parent, the first step always makes a new root object.
        foreach (var name in path.Split('/'))
        {
            var found = parent == null ? null : parent.Find(name);
            if (found == null)
            {
                found = new GameObject(name).transform;
                // false keeps the new child's local position, rotation and scale as they are
                // rather than keeping its world placement.
                if (parent != null) found.SetParent(parent, false);
            }
            parent = found;
        }
        return parent;
    }

    static GameObject Go(Transform parent, string path) => Child(parent, path).gameObject;

    // Where a prefab keeps a component's fields: each path runs from the component down, a step naming
    // one of its fields makes (or takes) that field's object, e.g. "rend/items_container" puts the
    // list inside the window that Hide turns off. The fill call would put them straight under it.
    static void At(Component c, params string[] paths)
    {
        foreach (var path in paths)
        {
            // Every path starts again at the component's own transform.
            var parent = c.transform;
            foreach (var name in path.Split('/'))
            {
                // The field is looked up on the component's type at every step, not on the
                // previous step's object. A later step such as "items_container" is only set if
                // the component itself has a public field of that name; a name that is no field
                // just makes a plain child.
                var f = c.GetType().GetField(name);
                var cur = f?.GetValue(c) as UnityEngine.Object;
                // A field that is already set is followed to its object and nothing is made;
                // otherwise a child with the step's name is found or made under the current
                // object.
                var t = cur != null ? (cur is GameObject g ? g.transform : ((Component)cur).transform) : Child(parent, name);
                if (f != null && cur == null)
                    f.SetValue(c, f.FieldType == typeof(GameObject) ? t.gameObject : f.FieldType == typeof(Transform) ? t : t.GetComponent(f.FieldType) ?? t.gameObject.AddComponent(f.FieldType));
                parent = t;
            }
        }
    }

    // The fixed words a prefab shows on a button or mark ("button_play=PLAY"), as a Text inside it.
    static void Labels(Component c, params string[] pairs)
    {
        foreach (var pair in pairs)
        {
            // "button_play=PLAY" gives kv[0] "button_play" (the field) and kv[1] "PLAY" (the
            // words).
            var kv = pair.Split('=');
            // At makes or takes the field's object first, so the GetValue below reads a set field.
            At(c, kv[0]);
            var v = c.GetType().GetField(kv[0]).GetValue(c);
            // The words go in a child Text named "label" under the field's object, whatever the
            // field's own type.
            Add<Text>(v is GameObject g ? g.transform : ((Component)v).transform, "label").text = kv[1];
        }
    }

    /// <summary>
    /// scene_app: the app object and all it holds, kept across scenes by app.Awake.
    /// </summary>
    static void App()
    {
        var root = new GameObject("app");
        // Inactive until the end, as in the other set-ups, so app and its parts wake only once all
        // fields are set and filled.
        root.SetActive(false);
        var r = root.transform;
        var a = root.AddComponent<app>();
        root.AddComponent<game_cache>();
        var ui = root.AddComponent<game_ui>();
        root.AddComponent<game_iap>();
        var bundle = root.AddComponent<game_bundle>();
        root.AddComponent<game_hero>();
        root.AddComponent<game_facebook>();
        root.AddComponent<game_remote_log>();
        // The app's local bundle is packed from the same data/bundle.json that Bundle() reads
        // below.
        bundle.LocalBundle = new TextAsset(Server.Bundle.Pack(Path.Combine(DataDir, "bundle.json")));
        // An EventSystem under the app root, for UI input.
        Add<EventSystem>(r, "EventSystem");

        // prefabs and templates: assets, not shown
        var prefabs = Go(r, "prefabs");
        // Templates go under this inactive holder, so they neither wake nor show.
        prefabs.SetActive(false);
        var p = prefabs.transform;
        // One product value template is shared by store items, the product window, daily bonus
        // days, wheel slices, the level dialog and the level.
        var value = Add<game_product_value>(p, "product_value").gameObject;
        value.AddComponent<Billboard>();
        var pv = value.GetComponent<game_product_value>();
        foreach (var k in new[] { "cash", "gold", "stars", "spins", "booster_duplicator", "booster_medibomber", "booster_terminator",
            "booster_exterminator", "booster_groundster", "booster_snatcher", "hero_health", "hero_move", "hero_attack", "hero_skin", "hero_weapon" })
        {
            // For each kind k, only the text_k and image_k fields that game_product_value declares
            // are made, each inside a container_k child, e.g. "container_cash/text_cash". The cast
            // on the next line needs container_k set by At, so each k listed must have at least
            // one of those two fields.
            At(pv, new[] { "text_", "image_" }.Where(x => typeof(game_product_value).GetField(x + k) != null).Select(x => "container_" + k + "/" + x + k).ToArray());
            ((GameObject)typeof(game_product_value).GetField("container_" + k).GetValue(pv)).AddComponent<CanvasGroup>();
        }

        var cam = Add<game_camera>(r, "GameCamera");
        cam.CameraPlayer = Add<Camera>(cam.transform, "CameraPlayer");
        // Tagged "MainCamera" so that Camera.main finds it, as Program's tapworld command needs.
        cam.CameraPlayer.gameObject.tag = "MainCamera";
        a.GameCamera = cam;
        a.audioRef = Add<game_audio_manager>(r, "audio");
        a.screenshootRef = Screenshot(r, p);
        a.prefab_level = Level(p, value);
        // This is made before the canvas: the later Add<Canvas> on "GameCanvas" finds this same
        // object by name and puts the Canvas on it, so the admin log ends up inside the canvas.
        a.AdminLogObject = Go(r, "GameCanvas/AdminLog");
        a.AdminLogText = Add<Text>(a.AdminLogObject.transform, "Text");

        // the canvas and its panels
        var canvas = Add<Canvas>(r, "GameCanvas").transform;
        ui.GameCanvas = canvas.gameObject;
        ui.ui_canvas_group = canvas.gameObject.AddComponent<CanvasGroup>();  // admin key U fades the whole UI
        ui.LobbyContainer = Go(canvas, "LobbyContainer");
        // The lobby panel is a child of the lobby container; the banners, daily bonus, wheel and
        // level manager all go under it.
        ui.LobbyPanel = Go(canvas, "LobbyContainer/LobbyPanel");
        var lobby = ui.LobbyPanel.transform;

        ui.store = Add<game_store>(canvas, "store");
        // Templates go under the inactive prefabs holder; live panels go under the canvas.
        ui.store.category_template = Add<game_product_category>(p, "store_category").gameObject;
        var item = Add<game_product_item>(p, "store_item");
        item.product_value_prefab = value;
        // Each first step is a field of game_product_item, so buy_button, ribbon,
        // enddate_container and locked are set, and each text is placed inside its object.
        At(item, "buy_button/buy_text", "ribbon/ribbon_text", "enddate_container/enddate_text", "locked/locked_level");
        Labels(item, "locked=LOCKED");
        ui.store.item_template = item.gameObject;

        ui.miniloader = Add<game_ui_miniloader>(canvas, "miniloader");
        ui.minierror = Add<game_ui_minierror>(canvas, "minierror");
        ui.mainmenu = Add<game_ui_mainmenu>(canvas, "mainmenu");
        ui.login = Add<game_ui_login>(canvas, "login");
        ui.loader = Add<game_ui_loader>(canvas, "loader");
        ui.matching = Add<game_ui_matching>(canvas, "matching");
        // The matching panel's two fields get a Text child each with the words shown.
        Labels(ui.matching, "button_other=OTHER OPPONENT", "text_another=WAITING FOR ANOTHER PLAYER");
        ui.friends = Add<game_ui_friends_popup>(canvas, "friends");
        var friend = Add<game_ui_friends_item>(p, "friend_item");
        // The template points back to the popup that owns it; the chat item below does the same.
        friend.manager = ui.friends;
        ui.friends.item_template = friend.gameObject;

        ui.chat = Add<game_ui_chat>(canvas, "chat");
        var chat_item = Add<game_ui_chat_item>(p, "chat_item");
        chat_item.manager = ui.chat;
        ui.chat.ItemTemplate = chat_item.gameObject;

        ui.product_window = Add<game_product_window>(canvas, "product_window");
        ui.product_window.product_value_prefab = value;
        // An AudioSource on the product window.
        ui.product_window.gameObject.AddComponent<AudioSource>();
        Add<Text>(ui.product_window.transform, "title").text = "YOU GOT";
        ui.product_banners = Add<game_product_banner>(lobby, "product_banners");
        ui.product_banners.banner = Add<game_product_banner_item>(ui.product_banners.transform, "banner");
        ui.level_banners = Add<game_level_banner>(lobby, "level_banners");
        ui.level_banners.banner = Add<game_level_banner_item>(ui.level_banners.transform, "banner");

        // The daily bonus, wheel and level manager go under the lobby panel, unlike the store and
        // dialogs, which sit straight on the canvas.
        ui.daily_bouns = Add<game_daily_bouns>(lobby, "daily_bouns");
        Add<Text>(ui.daily_bouns.transform, "label").text = "DAILY BONUS";
        At(ui.daily_bouns, "rend/items_container");
        var day = Add<game_daily_bouns_item>(p, "day_item");
        day.product_value_prefab = value;
        At(day, "ribbon/ribbon_text");
        Labels(day, "GetItTomorrow=GET IT TOMORROW", "RewardRecived=RECEIVED", "ButtonClaim=CLAIM", "locked=LOCKED");
        ui.daily_bouns.item_template = day.gameObject;

        ui.spin_the_wheel = Add<game_spin_the_wheel>(lobby, "spin_the_wheel");
        Add<Text>(ui.spin_the_wheel.transform, "label").text = "SPIN THE WHEEL";
        // All three are placed inside rend, so hiding rend further down hides them with it.
        At(ui.spin_the_wheel, "rend/slice_container", "rend/spins_amount", "rend/button_spin_object");
        Labels(ui.spin_the_wheel, "button_spin_object=SPIN");
        var slice = Add<game_spin_the_wheel_item>(p, "wheel_slice");
        slice.product_value_prefab = value;
        ui.spin_the_wheel.slice_template = slice.gameObject;

        var levels = ui.level_manager = Add<game_level_manager>(lobby, "level_manager");
        levels.template_category = Add<game_level_category>(p, "level_category");
        levels.template_item = Add<game_level_item>(p, "level_item");
        // The two categories share one "categories" parent, made by the first path and found by
        // the second.
        levels.arena = Add<game_level_category>(levels.transform, "categories/arena");
        levels.arena.container_code = "arena";
        levels.challenge = Add<game_level_category>(levels.transform, "categories/challenge");
        levels.challenge.container_code = "challenge";
        // categories_container is that shared "categories" object, taken as arena's parent.
        levels.categories_container = levels.arena.transform.parent.gameObject;
        // The no text is placed inside no_container on the item template.
        At(levels.template_item, "no_container/no");
        Labels(levels.template_item, "button_play=PLAY", "button_done=DONE", "locked=LOCKED");
        Labels(levels, "button_multiplayer=MULTIPLAYER");
        At(levels.arena, "category_name");
        // Set after At, so category_name already has its Text.
        levels.arena.category_name.text = "ARENA";
        At(levels.challenge, "category_name");
        levels.challenge.category_name.text = "WEEKLY CHALLENGES";

        var dialog = ui.level_dialog = Add<game_level_dialog>(canvas, "level_dialog");
        dialog.product_value_prefab = value;
        At(dialog, "btn_play/buy_text", "locked/locked_text", "locked/locked_no");
        // Set after At has given locked_text its Text inside locked.
        dialog.locked_text.text = "REACH CAMPAIGN LEVEL";
        Labels(dialog, "to_win_title=TO WIN", "win_text=YOU WIN", "lose_text=YOU LOSE", "btn_retry=RETRY", "btn_give_up=GIVE UP",
            "btn_continue=CONTINUE", "btn_cancel=CANCEL", "btn_close=CLOSE", "btn_close2=CLOSE", "locked=LOCKED");
        var message = ui.message = Add<game_message>(canvas, "message");
        // The message's body parts all sit inside rend, so hiding rend hides the whole message;
        // the action button holds its text and four currency icons.
        At(message, "rend/content_body/user_image", "rend/content_body/user_name", "rend/content_body/message_image", "rend/content_body/message_body",
            "rend/message_facebook_button", "rend/message_action_button/buy_text", "rend/message_action_button/buy_icon_cash",
            "rend/message_action_button/buy_icon_gold", "rend/message_action_button/buy_icon_stars", "rend/message_action_button/buy_icon_spins");
        Labels(message, "message_facebook_button=CONNECT WITH FACEBOOK");

        var audio = a.audioRef;
        foreach (var (b, text) in new[] { ("button_audio_1", "SOUND ON"), ("button_audio_2", "MUSIC OFF"), ("button_audio_3", "SOUND OFF") })
        {
            var go = Go(canvas, "audio_buttons/" + b);
            // The field is looked up by the button's name, so each name here must be a public
            // GameObject field of game_audio_manager.
            typeof(game_audio_manager).GetField(b).SetValue(audio, go);
            Add<Text>(go.transform, "label").text = text;
        }
        ui.profile_player_username = Add<Text>(canvas, "profile/profile_player_username");
        ui.profile_player_image = Add<RawImage>(canvas, "profile/profile_player_image");

        // the balance bar stays up in levels too (a win's reward counts up there)
        ui.counter_cash = Add<game_ui_counter>(canvas, "counters/counter_cash");
        ui.counter_gold = Add<game_ui_counter>(canvas, "counters/counter_gold");
        ui.counter_stars = Add<game_ui_counter>(canvas, "counters/counter_stars");
        // The booster buttons go under a shared "boosters" child of the canvas.
        Boosters(ui, Child(canvas, "boosters"));

        ui.PopupMissionObjectives = Add<CanvasGroup>(canvas, "PopupMissionObjectives");
        // The rule template is reached through a deep path; its children Text, Preview, completed
        // and kill_all are made below.
        var rule = Add<game_vals>(ui.PopupMissionObjectives.transform, "container/Content/ViewPort/Content/RuleTemplate").transform;
        Add<Text>(rule, "Text");
        Add<Image>(rule, "Preview");
        Go(rule, "completed");
        Go(rule, "kill_all");
        ui.PopupEntityProfile = Add<CanvasGroup>(canvas, "PopupEntityProfile");
        var profile = ui.PopupEntityProfile.transform;
        // Both images are placed under container/Content/Character Preview.
        foreach (var i in new[] { "Character Preview/image_entity", "Character Preview/image_outline" })
            Add<Image>(profile, "container/Content/" + i);
        // Each stat text keeps the full path under container/Content, e.g. "Stats Weapon/Stat
        // Grid/Stat 2/text_weapon_force".
        foreach (var t in new[] { "text_player_name", "text_entity_name", "text_weapon_name", "Stats Entity/Stat Grid/Stat 1/text_health",
            "Stats Entity/Stat Grid/Stat 3/text_speed", "Stats Entity/Stat Grid/Stat 4/text_attck_speed", "Stats Weapon/Stat Grid/Stat 1/text_weapon_range",
            "Stats Weapon/Stat Grid/Stat 2/text_weapon_force", "Stats Weapon/Stat Grid/Stat 3/text_weapon_radius" })
            Add<Text>(profile, "container/Content/" + t);

        // the windows the scene keeps hidden until they are shown
        foreach (var go in new[] { ui.store.gameObject, ui.product_window.gameObject, dialog.gameObject, ui.daily_bouns.rend.gameObject,
            ui.spin_the_wheel.rend.gameObject, message.rend.gameObject })
            go.SetActive(false);

        // a panel's own CanvasGroup sits on the panel, so that its texts fade with it
        foreach (var c in root.GetComponentsInChildren<MonoBehaviour>(true))
            foreach (var f in new[] { "rend", "wrapper" }.Select(n => c.GetType().GetField(n)))
                if (f != null && f.FieldType == typeof(CanvasGroup) && f.GetValue(c) == null) f.SetValue(c, c.GetComponent<CanvasGroup>() ?? c.gameObject.AddComponent<CanvasGroup>());
        // Fill comes after the hiding and the CanvasGroup fields, with the root still inactive.
        Engine.Fill(root);
        // Activating the root last is when app and its parts wake.
        root.SetActive(true);
    }

    static Dropdown Choice(Transform parent, string path, Action changed)
    {
        // Add reuses a Dropdown already at that path.
        var d = Add<Dropdown>(parent, path);
        // The caption is a child Text named "Label".
        d.captionText = Add<Text>(d.transform, "Label");
        // The new index is dropped, so changed runs with no argument on every value change.
        d.onValueChanged.AddListener(_ => changed());
        return d;
    }

    static UnityEngine.Video.VideoPlayer Clip(Transform parent, string name)
    {
        var v = Add<UnityEngine.Video.VideoPlayer>(parent, name);
        // No clip starts by itself when the root activates.
        v.playOnAwake = false;
        // Each blank clip takes its player's name and a length of 2 seconds.
        v.clip = new UnityEngine.Video.VideoClip { name = name, length = 2 };
        return v;
    }

    /// <summary>
    /// The six booster buttons, with what each effect needs.
    /// </summary>
    static void Boosters(game_ui ui, Transform parent)
    {
        // Each tuple holds name, tile selection, force min, force max and explode radius:
        // medibomber and exterminator work on all grids with force 2 to 4 and radius 1, and
        // terminator on tiles with a unit with force 5 to 8.
        foreach (var (name, select, min, max, radius) in new[] {
            ("duplicator", game_booster.select_type.only_with_entity, 0, 0, 0), ("medibomber", game_booster.select_type.all_grids, 2, 4, 1),
            ("terminator", game_booster.select_type.only_with_entity, 5, 8, 0), ("exterminator", game_booster.select_type.all_grids, 2, 4, 1),
            ("groundster", game_booster.select_type.only_without_entity, 0, 0, 0), ("snatcher", game_booster.select_type.only_with_entity, 0, 0, 0) })
        {
            var b = Add<game_booster>(parent, name);
            b.booster_name = name;
            // The selection is stored as the enum's int value.
            b.tile_select = (int)select;
            b.booster_force_min = min;
            b.booster_force_max = max;
            b.booster_explode_radius = radius;
            // Boosters are appended in the order listed above.
            ui.boosters.Add(b);
        }
        // If the list held none before, index 4 is the fifth one appended, groundster; its model
        // string is a unit prefab name joined to a look by '_'.
        ui.boosters[4].booster_entity_model = "Soldier_HeadUnequipped_black_BodyUnequipped_blue_none_AssaultRifle1";
    }

    /// <summary>
    /// game_screenshoot with its cameras and the models it finds by name.
    /// </summary>
    static game_screenshoot Screenshot(Transform r, Transform prefabs)
    {
        var s = Add<game_screenshoot>(r, "screenshot");
        var t = s.transform;
        // One of each unit, pickup, weapon and prop is made under the screenshot object by the
        // same builders the level uses.
        s.entites = Units.Select(u => Unit(t, u.Key, u.Value)).ToArray();
        s.pickups = Pickups.Select(n => Pickup(t, n)).ToArray();
        s.models = Weapons.Select(n => Weapon(t, n).gameObject).ToArray();
        s.props = Props.Select(n => Prop(t, n).gameObject).ToArray();
        // A single plain wall object.
        s.walls = new[] { Go(t, "wall") };
        return s;
    }

    // the unit prefabs: name → its unit_custom class (a prefab name has no '_')
    static readonly Dictionary<string, Type> Units = new Dictionary<string, Type> {
        { "Soldier", typeof(unit_custom_soldier) }, { "Militia", typeof(unit_custom_militia) }, { "Civilian", typeof(unit_custom_civilian) },
        { "ZombieMale", typeof(unit_custom_zombie_male) }, { "ZombieFemale", typeof(unit_custom_zombie_female) },
        { "ZombieHulk", typeof(unit_custom_zombie_hulk) }, { "ZombieTank", typeof(unit_custom_zombie_tank) },
        { "APC4x4", typeof(unit_custom_APC4x4) }, { "HeavyTank", typeof(unit_custom_HeavyTank) },
        { "LightTank", typeof(unit_custom_LightTank) }, { "MissileLauncher", typeof(unit_custom_MissileLauncher) } };
    /// <summary>
    /// These weapon names are also added to every unit's obj_weapon list in Unit.
    /// </summary>
    static readonly string[] Weapons = { "Handgun", "AssaultRifle1", "RocketLauncher", "knife1", "Medigun" };
    /// <summary>
    /// The pickup_model values of data/, plus "health".
    /// </summary>
    static string[] Pickups => Names("pickup_model", "health");
    /// <summary>
    /// The "unit" values of data/ plus "rock", minus the four names listed.
    /// </summary>
    static string[] Props => Names("unit", "rock").Except(new[] { "Player", "Enemy", "Civilian", "PickupItem" }).ToArray();
    /// <summary>
    /// The sorted order from Names is the overlap priority Level gives each ground.
    /// </summary>
    static string[] Grounds => Names("ground", "grass");

    // Every value that data/ gives a key (e.g. "ground"), so that the prefabs named by the data exist.
    static string[] Names(string key, string fallback)
    {
        // The SortedSet drops repeats and sorts with the default string comparer; the fallback is
        // always in it, even if data/ has no such key.
        var found = new SortedSet<string> { fallback };
        // Only quoted values with no '_' or '"' match: "ground": "grass" gives grass, while a
        // '_'-joined model string is not taken.
        foreach (var m in System.Text.RegularExpressions.Regex.Matches(Bundle(), "\"" + key + "\"\\s*:\\s*\"([^\"_]+)\""))
            found.Add(((System.Text.RegularExpressions.Match)m).Groups[1].Value);
        return found.ToArray();
    }

    // the looks the trailer dresses its actors in, besides those of data/
    const string TrailerLooks = "\"Soldier_HeadScout_brown_BodyGunner_brown_Flammer_Flamethrower\" \"Soldier_HeadBeret_blue_BodyMedic_blue_none_AssaultRifle1\"";
    static string bundle_text;
    /// <summary>
    /// Read once on first use and kept for later calls; DataDir must already be set.
    /// </summary>
    static string Bundle() => bundle_text ??= File.ReadAllText(Path.Combine(DataDir, "bundle.json"));

    // The values that data/ models use for each key of a unit (prop key order of its class), after one
    // default named by the key ("mesh_head" → "Head1"; a value never holds '_', the model separator).
    static List<string> Values(string prefab, string key, int index)
    {
        // "mesh_head" gives the word "head" and the default "Head1"; a key with no '_' uses the
        // whole key, since IndexOf returns -1.
        var word = key.Substring(key.IndexOf('_') + 1);
        var vals = new List<string> { char.ToUpper(word[0]) + word.Substring(1) + "1" };
        // Scans the bundle text and the trailer looks for quoted strings that start with the
        // prefab name and '_'.
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(Bundle() + TrailerLooks, "\"(" + prefab + "_[A-Za-z0-9_]+)\""))
        {
            var parts = m.Groups[1].Value.Split('_');
            // parts[0] is the prefab name, so key index i reads parts[i + 1]: in
            // "Soldier_HeadUnequipped_black_..." index 0 gives "HeadUnequipped". "none", repeats
            // and strings too short for the index are skipped.
            if (index + 1 < parts.Length && parts[index + 1] != "none" && !vals.Contains(parts[index + 1])) vals.Add(parts[index + 1]);
        }
        return vals;
    }

    // blank art: a renderer (a mesh to draw), a named texture
    static MeshRenderer Mesh(Transform parent, string path) => Add<MeshRenderer>(parent, path);
    /// <summary>
    /// A 16 × 16 texture with only a name.
    /// </summary>
    static Texture2D Tex(string name) => new Texture2D(16, 16) { name = name };

    /// <summary>
    /// A unit prefab: game_entity with its hud (speech bubble, health bar), the unit_custom class with one
    /// child renderer, object or material per prop value, weapon objects with game_weapon (a vehicle fires
    /// its cannon, the civilian has none), an Animator, an AudioSource and FadeObjectInOut.
    /// </summary>
    static game_entity Unit(Transform parent, string name, Type type)
    {
        var go = Go(parent, name);
        go.AddComponent<AudioSource>();
        // Added by Type, so the component is the concrete class given in Units.
        var custom = (unit_custom)go.AddComponent(type);
        // The Animator sits on a "model" child; every look object is made under it.
        custom.ani = Add<Animator>(go.transform, "model");
        var model = custom.ani.transform;
        // The key order matters: Values reads key i from part i + 1 of each model string.
        var keys = custom.get_keys();
        for (int i = 0; i < keys.Length; i++)
        {
            var field = type.GetField(keys[i]);
            // A key with no field of the same name on the class gets no objects.
            if (field == null) continue;
            var weapon = keys[i] == "obj_weapon";
            // Union keeps first-seen order and drops repeats: the data's weapons come first, then
            // those of Weapons not yet listed.
            var names = Values(name, keys[i], i).Union(weapon ? Weapons : new string[0]).ToList();
            // Drops the default Values put first ("Weapon1" for "obj_weapon").
            if (weapon) names.RemoveAt(0);
            // The field is an array; its element type decides what is made for each value.
            var el = field.FieldType.GetElementType();
            var arr = Array.CreateInstance(el, names.Count);
            for (int j = 0; j < names.Count; j++)
            {
                // A Material field gets a Standard-shader material per value, a weapon key
                // game_weapon objects under model/hand, a GameObject field a Body, and any other a
                // MeshRenderer at model/<key>/<value>.
                object v = el == typeof(Material) ? new Material(Shader.Find("Standard")) { name = names[j] }
                    : weapon ? Weapon(Child(model, "hand"), names[j]).gameObject
                    : el == typeof(GameObject) ? Body(model, keys[i] + "/" + names[j])
                    : Mesh(model, keys[i] + "/" + names[j]);
                arr.SetValue(v, j);
            }
            field.SetValue(custom, arr);
        }
        if (type.GetField("turret") != null) custom.weapon = Weapon(model, "cannon");  // a vehicle (it has a turret)
        var die = type.GetField("effect_die");
        if (die != null)
        {
            // The death effect is an inactive child of the model.
            die.SetValue(custom, Go(model, "effect_die"));
            ((GameObject)die.GetValue(custom)).SetActive(false);
        }
        go.AddComponent<FadeObjectInOut>();
        var e = go.AddComponent<game_entity>();
        // Both title and prefab_name take the prefab name, e.g. "Soldier".
        e.title = e.prefab_name = name;
        e.hud = Add<game_entity_hud>(go.transform, "hud");
        // The bubble text goes inside SpeakBubble and the fill inside HealthBar, as fields of
        // game_entity_hud.
        At(e.hud, "SpeakBubble/SpeakBuubleText", "HealthBar/HealthBarFill");
        // A straight curve from (0, 0) to (1, 1).
        e.elevate_curve = AnimationCurve.Linear(0, 0, 1, 1);
        return e;
    }

    // a whole-body look (a civilian): its own animator and mesh
    static GameObject Body(Transform parent, string path)
    {
        var b = Go(parent, path);
        // A whole-body look gets its own Animator, apart from the unit's.
        b.AddComponent<Animator>();
        Mesh(b.transform, "mesh");
        return b;
    }

    static game_weapon Weapon(Transform parent, string name)
    {
        var w = Add<game_weapon>(parent, name);
        // The weapon's title is its object name, e.g. "Handgun".
        w.title = name;
        Mesh(w.transform, "mesh");
        w.effect = Go(w.transform, "effect");
        // The weapon's effect starts hidden.
        w.effect.SetActive(false);
        return w;
    }

    static game_pickup Pickup(Transform parent, string name)
    {
        var pk = Add<game_pickup>(parent, name);
        pk.prefab_name = name;
        // 22050 samples at 44100 Hz on one channel: a half-second blank clip.
        pk.gameObject.AddComponent<AudioSource>().clip = AudioClip.Create("take", 22050, 1, 44100, false);
        pk.model = Go(pk.transform, "model");
        Mesh(pk.model.transform, "mesh");
        pk.take_effect = Go(pk.transform, "take_effect");
        pk.take_effect.SetActive(false);
        // The same straight curve the units use.
        pk.elevate_curve = AnimationCurve.Linear(0, 0, 1, 1);
        pk.SpinAndBounce = true;
        return pk;
    }

    static game_unit Prop(Transform parent, string name)
    {
        // A prop is a game_unit with one mesh child named "model".
        var u = Add<game_unit>(parent, name);
        Mesh(u.transform, "model");
        return u;
    }

    // a ground: its texture variant and the overlap it lays on lower neighbours, named by the ground
    static GameObject Ground(Transform parent, string name, int priority)
    {
        // Each ground's priority is its position in the sorted Grounds list.
        var g = Add<ground_base>(parent, name);
        g.textures = new[] { Tex(name) };  // init() picks its texture from these by the seed
        g.texOverlap = Tex(name + "-overlap");
        g.overlap_priority = priority;
        Mesh(g.transform, "plane");
        return g.gameObject;
    }

    /// <summary>
    /// app.prefab_level: game_level, game_log_manager and game_battle on one object, with its canvas and unit
    /// buttons, the containers (made by the fill call), the board collider, and the prefabs of tiles (13
    /// markers, a rescue mark, a click sound), the frame, grounds, props, pickups and units.
    /// </summary>
    static GameObject Level(Transform prefabs, GameObject value)
    {
        // The level template lives under the inactive prefabs holder; its log and battle
        // components share its object.
        var lv = Add<game_level>(prefabs, "level");
        var t = lv.transform;
        lv.log = lv.gameObject.AddComponent<game_log_manager>();
        lv.battle = lv.gameObject.AddComponent<game_battle>();
        lv.level_canvas = Add<Canvas>(t, "level_canvas");
        lv.product_value_prefab = value;
        var buttons = new[] { "skip", "chat", "info", "move", "melee", "bullet", "missile", "heal" };
        // Eight buttons, each made inside level_canvas/unit_buttons and set on its field, e.g.
        // unit_button_move.
        At(lv, buttons.Select(b => "level_canvas/unit_buttons/unit_button_" + b).ToArray());
        // At inside Labels finds these fields already set and only adds the Text, e.g.
        // "unit_button_move=MOVE" gives "MOVE".
        Labels(lv, buttons.Select(b => "unit_button_" + b + "=" + b.ToUpper()).ToArray());
        // The board collider is a plain child with a box renderer.
        lv.level_collider = Child(t, "level_collider");
        Mesh(lv.level_collider, "box");
        var assets = Go(prefabs, "level_assets").transform;

        var tile = Add<game_tile>(assets, "tile");
        tile.gameObject.AddComponent<AudioSource>();
        // 4410 samples at 44100 Hz: a blank click a tenth of a second long.
        tile.sound_click = AudioClip.Create("click", 4410, 1, 44100, false);
        // Every public game_tile field whose name starts with square_ or trig_ gets its own hidden
        // mark child named after the field, with a quad renderer.
        foreach (var f in typeof(game_tile).GetFields().Where(f => f.Name.StartsWith("square_") || f.Name.StartsWith("trig_")))
        {
            var mark = Go(tile.transform, f.Name);
            Mesh(mark.transform, "quad");
            mark.SetActive(false);
            f.SetValue(tile, mark);
        }
        var rescue = Add<FadeObjectInOut>(assets, "rescue");
        Mesh(rescue.transform, "model");
        tile.rescue_prefab = rescue.gameObject;
        lv.prefab_tile = tile.gameObject;
        lv.prefab_tile_frame = Go(assets, "tile_frame");
        Mesh(lv.prefab_tile_frame.transform, "mesh");
        // Each list goes under its own child of level_assets. Grounds pass their sorted position
        // as priority: the first name gets 0, the next 1.
        lv.prefab_ground = Grounds.Select((n, i) => Ground(Child(assets, "grounds"), n, i)).ToArray();
        lv.prefab_props = Props.Select(n => Prop(Child(assets, "props"), n).gameObject).ToArray();
        lv.prefab_pickups = Pickups.Select(n => Pickup(Child(assets, "pickups"), n).gameObject).ToArray();
        // These units are separate objects from the screenshot's, built the same way under
        // level_assets/units.
        lv.prefab_entities = Units.Select(u => Unit(Child(assets, "units"), u.Key, u.Value).gameObject).ToArray();
        // the soldier prefab's own stats, a rifleman's (a groundster's unit keeps them; level tiles set their own)
        var s = lv.prefab_entities.First(g => g.name == "Soldier").GetComponent<game_entity>();
        (s.entity_health, s.entity_health_full, s.entity_move_range, s.entity_move_range_with_weapon) = (10, 10, 3, 1);
        (s.entity_weapon_type, s.entity_weapon_range_min, s.entity_weapon_range_max, s.entity_weapon_force_min, s.entity_weapon_force_max) = ("bullet", 1, 4, 2, 4);
        // app.prefab_level takes the level's GameObject, not its game_level component.
        return lv.gameObject;
    }
}
