using System.Collections;
using System.Collections.Generic;
using Boomlagoon.JSON;
using UnityEngine;


/// <summary>
/// One shop item loaded from JSON. is_active decides availability, buy starts payment, and the
/// server's answer drives the UI.
/// </summary>
public class game_product
{
	// all data which player can buy inside game are trafic to the server by this class

	public int product_id = -1;
	public string product_name = "";
	public string product_code = "";
	public string image = "";
	public string description = "";
	public string ribbon = "";
	public string startdate = "";
	public string enddate = "";
	public string cost_type = "";
	public string cost_code = "";
	public bool platform_android = true;
	public bool platform_ios = true;
	public bool platform_steam = true;
	public bool platform_pc = true;

	public int weight = 0;

	// limits
	public int campaign_level = 0;

	// cost
	public int cost_amount = 0;

	// what player will get?
	public int value_spins = 0;
	public int value_gold = 0;
	public int value_cash = 0;
	public int value_stars = 0;
	public Dictionary<string, int> value_boosters = new Dictionary<string, int>();
	public string value_hero_model = "";
	public int value_hero_health = 0; // maximum health
	public int value_hero_move_range = 0; // without weapon
	public int value_hero_move_range_with_weapon = 0; // with weapon
	public string value_hero_weapon_model = "";
	public string value_hero_weapon_type = "";
	public string value_hero_weapon_mode = "";
	public int value_hero_weapon_range_min = 0;
	public int value_hero_weapon_range_max = 0;
	public int value_hero_weapon_force_min = 0;
	public int value_hero_weapon_force_max = 0;
	public int value_hero_weapon_explode_radius = 0;


//' #########################################################
//' <summary>
//' Load product from json data object.
//' </summary>
//'
//' <param name="json">
//' Json object.
//' </param>

	public void load_by_json(JSONObject json)
	{
		if (json == null) {return;}

		// product definition
		this.product_id = helper.json_int(json, "id");
		this.product_name = helper.json_string(json, "name");
		this.product_code = helper.json_string(json, "code");
		this.image = helper.json_string(json, "image");
		this.description = helper.json_string(json, "description");
		this.ribbon = helper.json_string(json, "ribbon");
		this.startdate = helper.json_string(json, "startdate");
		this.enddate = helper.json_string(json, "enddate");
		this.weight = helper.json_int(json, "weight");

		// limits
		this.campaign_level = helper.json_int(json, "campaign_level");

		// cost
		this.cost_type = helper.json_string(json, "cost_type");
		this.cost_amount = helper.json_int(json, "cost_amount");
		this.cost_code = helper.json_string(json, "cost_code");
		this.platform_android = helper.json_bool(json, "platform_android");
		this.platform_ios = helper.json_bool(json, "platform_ios");
		this.platform_steam = helper.json_bool(json, "platform_steam");
		this.platform_pc = helper.json_bool(json, "platform_pc");

		// values
		this.value_spins = helper.json_int(json, "value_spins");
		this.value_gold = helper.json_int(json, "value_gold");
		this.value_cash = helper.json_int(json, "value_cash");
		this.value_stars = helper.json_int(json, "value_stars");
		// value_boosters is not cleared here, so entries accumulate across loads and Add throws
		// ArgumentException on a key already present. Load each instance once.
		if (json.ContainsKey("value_boosters")) {
			JSONObject json_boosters = json.GetObject("value_boosters");
			foreach (KeyValuePair<string, JSONValue> pair in json_boosters) {
				this.value_boosters.Add(pair.Key, helper.json_int(json_boosters, pair.Key));
			}
		}
		this.value_hero_model = helper.json_string(json, "value_hero_model");
		this.value_hero_health = helper.json_int(json, "value_hero_health");
		this.value_hero_move_range = helper.json_int(json, "value_hero_move_range");
		this.value_hero_move_range_with_weapon = helper.json_int(json, "value_hero_move_range_with_weapon");
		// Weapon fields are read only when the nested object exists; otherwise they keep their
		// earlier values.
		if (json.ContainsKey("value_hero_weapon")) {
			JSONObject json_weapon = json.GetObject("value_hero_weapon");
			this.value_hero_weapon_model = helper.json_string(json_weapon, "model");
			this.value_hero_weapon_type = helper.json_string(json_weapon, "type");
			this.value_hero_weapon_mode = helper.json_string(json_weapon, "mode");
			this.value_hero_weapon_range_min = helper.json_int(json_weapon, "range_min");
			this.value_hero_weapon_range_max = helper.json_int(json_weapon, "range_max");
			this.value_hero_weapon_force_min = helper.json_int(json_weapon, "force_min");
			this.value_hero_weapon_force_max = helper.json_int(json_weapon, "force_max");
			this.value_hero_weapon_explode_radius = helper.json_int(json_weapon, "explode_radius");
		}
	}//end load_by_json

//' #########################################################
//' <summary>
//' Load product from json data string.
//' </summary>
//'
//' <param name="product_json">
//' Json data string of this product.
//' </param>

	public void load_by_string(string product_json)
	{
		if (string.IsNullOrEmpty(product_json)) {return;}
		JSONObject json = JSONObject.Parse(product_json);
		if (json == null) {return;}
		this.load_by_json(json);
	}//end load_by_string

//' #########################################################
//' <summary>
//' Load product by known id.
//' </summary>
//'
//' <param name="product_id">
//' Id of this product.
//' </param>

	public void load_by_id(string product_id)
	{
		// Ids are looked up as bundle rows keyed "product-" plus the id, for example "product-12".
		this.load_by_code("product-" + product_id);
	}//end load_by_id

//' #########################################################
//' <summary>
//' Load product by known code.
//' </summary>
//'
//' <param name="product_code">
//' Code of this product.
//' </param>

	public void load_by_code(string product_code)
	{
		JSONObject json = app.bundle.get_row(product_code);
		this.load_by_json(json);
	}//end load_by_code

//' #########################################################
//' <summary>
//' Is product loaded.
//' </summary>
//'
//' <return>
//' True if valid.
//' </return>

	public bool is_valid()
	{
		// product_id starts at -1, so an instance whose JSON was missing stays invalid.
		if (this.product_id > 0) {return true;}
		return false;
	}//end is_valid

//' #########################################################
//' <summary>
//' Is product active.
//' </summary>
//'
//' <param name="include_level_test">
//' Test product campaign level.
//' </param>
//'
//' <return>
//' True if active.
//' </return>

	public bool is_active(bool include_level_test = true)
	{
		if (this.product_id < 1) {return false;} // product not known
		// Ad and store-payment products are hidden when the matching service is off or the store
		// code is unknown.
		if (this.cost_type == "ad" && !app.ads) {return false;} // no ad support
		if (this.cost_type == "iap") {
			if (!app.payments) {return false;} // no payment support
			if (!app.iap.isValidCode(this.cost_code)) {return false;} // not valid iap product code
		}
		// Products above the player's campaign level are hidden. Passing false skips only this
		// test.
		if (include_level_test && this.campaign_level > vars.campaign_level(-1)) {return false;} // wrong campaign level
		if (!this.platform_android && app.AppPlatform() == "android") {return false;} // wrong platform
		if (!this.platform_ios && app.AppPlatform() == "ios") {return false;} // wrong platform
		if (!this.platform_pc && app.AppPlatform() == "pc") {return false;} // wrong platform
		if (!this.platform_steam && app.AppPlatform() == "steam") {return false;} // wrong platform
		// An empty date leaves that side of the window open. A product is active from startdate up
		// to enddate.
		if (!string.IsNullOrEmpty(this.startdate) && vars.datetime(this.startdate) > vars.datetime(null)) {return false;} // not yet active
		if (!string.IsNullOrEmpty(this.enddate) && vars.datetime(this.enddate) < vars.datetime(null)) {return false;} // not active anymore
		return true;
	}//end is_active

//' #########################################################
//' <summary>
//' Consume this product content.
//' One-time effect. Permanent effect are inside check_items().
//' </summary>

	public void consume()
	{
		// The same availability test as buy runs again, so a product that expired or lost its
		// platform since purchase grants nothing.
		if (!this.is_active()) {return;}

		// won't the chips
		if (this.value_cash > 0) {vars.cash(vars.cash(-1) + this.value_cash);}

		// won't the gold
		if (this.value_gold > 0) {vars.gold(vars.gold(-1) + this.value_gold);}

		// won't the stars
		if (this.value_stars > 0) {vars.stars(vars.stars(-1) + this.value_stars);}

		// won't the spins
		if (this.value_spins > 0) {vars.spins(vars.spins(-1) + this.value_spins);}

		// won't boosters
		foreach(KeyValuePair<string, int> pair in this.value_boosters) {
			if (pair.Value > 0) {vars.booster(pair.Key, vars.booster(pair.Key, -1) + pair.Value);}
		}

		if (!string.IsNullOrEmpty(this.value_hero_model)) {
			app.hero.set_skin(this.value_hero_model);
		}

		// A weapon is granted only with model, type and mode all set and a type other than "none".
		if (!string.IsNullOrEmpty(this.value_hero_weapon_model) && !string.IsNullOrEmpty(this.value_hero_weapon_type) && !string.IsNullOrEmpty(this.value_hero_weapon_mode) && this.value_hero_weapon_type != "none") {
			app.hero.set_weapon(this.value_hero_weapon_model, this.value_hero_weapon_type, this.value_hero_weapon_mode, this.value_hero_weapon_range_min, this.value_hero_weapon_range_max, this.value_hero_weapon_force_min, this.value_hero_weapon_force_max, this.value_hero_weapon_explode_radius);
		}

		if (this.value_hero_health > 0) {
			app.hero.set_health(this.value_hero_health);
		}

		// The plain move range feeds set_move_speed and the with-weapon range feeds
		// set_attack_speed.
		if (this.value_hero_move_range > 0) {
			app.hero.set_move_speed(this.value_hero_move_range);
		}

		if (this.value_hero_move_range_with_weapon > 0) {
			app.hero.set_attack_speed(this.value_hero_move_range_with_weapon);
		}
	}//end consume

//' #########################################################
//' <summary>
//' Buy by cash.
//' </summary>
//'
//' <return>
//' True if success.
//' </return>

	bool buy_cash()
	{
		// The local balance check only avoids a pointless request. The server's answer still
		// decides the outcome in buy_server_result.
		if (vars.cash(-1) < this.cost_amount) {
			app.ui.minierror.Show("You need to more cash");
			app.ui.store.ShowOnlyIfHaveActiveItems("shop", "CASH");
			return false;
		}
		this.buy_server();
		return true;
	}//end buy_cash

//' #########################################################
//' <summary>
//' Buy by gold.
//' </summary>
//'
//' <return>
//' True if success.
//' </return>

	bool buy_gold()
	{
		if (vars.gold(-1) < this.cost_amount) {
			app.ui.minierror.Show("You need to more gold");
			app.ui.store.ShowOnlyIfHaveActiveItems("shop", "GOLD");
			return false;
		}
		this.buy_server();
		return true;
	}//end buy_gold

//' #########################################################
//' <summary>
//' Buy by stars.
//' </summary>
//'
//' <return>
//' True if success.
//' </return>

	bool buy_stars()
	{
		if (vars.stars(-1) < this.cost_amount) {
			app.ui.minierror.Show("You need to more stars");
			app.ui.store.ShowOnlyIfHaveActiveItems("shop", "STARS");
			return false;
		}
		this.buy_server();
		return true;
	}//end buy_stars

//' #########################################################
//' <summary>
//' Buy by spins.
//' </summary>
//'
//' <return>
//' True if success.
//' </return>

	bool buy_spins()
	{
		if (vars.spins(-1) < this.cost_amount) {
			app.ui.minierror.Show("You need to more spins");
			app.ui.store.ShowOnlyIfHaveActiveItems("shop", "SPINS");
			return false;
		}
		this.buy_server();
		return true;
	}//end buy_spins



//' #########################################################
//' <summary>
//' Buy by viewing ad.
//' </summary>
//'
//' <return>
//' True if success.
//' </return>

	bool buy_ad()
	{
		if (!app.ads) {
			app.ui.minierror.Show("SORRY, THIS SERVICE IS NOT AVAILABLE AT THE MOMENT");
			return false;
		}

		// True only means the ad was requested. The grant follows in buy_ad_callback after the ad
		// reports success.
		app.ShowRewardedVideo(this.buy_ad_callback);
		return true;
	}//end buy_ad


	public void buy_ad_callback(bool success, string message)
	{
		if (!success) {
			app.ui.minierror.Show("Ooops! Something went wrong!");
			return;
		}

		app.ui.miniloader.Show("Receiving " + this.product_name);

		// send notice about this ad watch to the server
		Dictionary<string, string> parameters = new Dictionary<string, string>();
		parameters.Add("action", "buy.product");
		// The ad result message goes to the server under "ad" along with the product id.
		parameters.Add("ad", message);
		parameters.Add("product_id", this.product_id.ToString());
		app.call(parameters, this.buy_server_result);
	}//end buy_ad_callback

//' #########################################################
//' <summary>
//' Buy by IAP service.
//' </summary>
//'
//' <return>
//' True if success.
//' </return>

	bool buy_iap()
	{
		if (!app.payments) {
			app.ui.minierror.Show("SORRY, THIS SERVICE IS NOT AVAILABLE AT THE MOMENT");
			return false;
		}

		if (!app.iap.isValidCode(this.cost_code)) {
			app.ui.minierror.Show("SORRY, THIS SERVICE IS NOT AVAILABLE AT THE MOMENT");
			return false;
		}

		app.iap.BuyProductID(this.cost_code, this.buy_iap_callback);
		return true;
	}//end buy_iap


	public void buy_iap_callback(bool success, Dictionary<string, string> data)
	{
		if (!success) {
			app.ui.minierror.Show("Ooops! Something went wrong!");
			return;
		}

		app.ui.miniloader.Show("Receiving " + this.product_name);

		// send receipt to the server, for validating purchase
		Dictionary<string, string> parameters = new Dictionary<string, string>();
		// Store data is copied first. If it already holds "action" or "product_id", the Add calls
		// below throw ArgumentException.
		foreach(KeyValuePair<string, string> pair in data) {
			parameters.Add(pair.Key, pair.Value);
		}
		parameters.Add("action", "buy.product");
		parameters.Add("product_id", this.product_id.ToString());
		app.call(parameters, this.buy_server_result);
	}//end buy_iap_callback

//' #########################################################
//' <summary>
//' Buy product, check which buy method is available.
//' </summary>
//'

	public bool buy()
	{
		if (!this.is_active()) {return false;}
		// Logged before the payment method is checked, so it counts attempts, not completed
		// purchases.
		app.LogEvent("ProductBuy", "ProductId", this.product_id.ToString(), 1.0f);
		bool success = false;
		switch (this.cost_type) {
			case "cash":
				success = this.buy_cash();
				break;
			case "gold":
				success = this.buy_gold();
				break;
			case "stars":
				success = this.buy_stars();
				break;
			case "spins":
				success = this.buy_spins();
				break;
			case "ad":
				success = this.buy_ad();
				break;
			case "iap":
				success = this.buy_iap();
				break;
			// An unknown cost_type shows an error and returns false without contacting the server.
			default:
				app.ui.minierror.Show("Invalid payment method");
				break;
		}
		// True means a purchase was started. The result arrives later in buy_server_result.
		return success;
	}//end buy


	void buy_server_result(string str, Hashtable extra)
	{
		bool success = false;
		JSONObject json = JSONObject.Parse(str);
		// Success needs an explicit true "success" key; a missing key counts as failure.
		if (json.ContainsKey("success")) {success = json.GetBoolean("success");}
		if (success) {
			app.ui.miniloader.Hide();
			app.ui.product_window.Show(this.product_code);
			return;
		}

		if (json.ContainsKey("ConnectionError")) {
			if (json.GetBoolean("ConnectionError")) {
				app.ui.miniloader.ForceHide();
				app.ui.minierror.Show("CONNECTION ERROR");
				return;
			}
		}

		app.ui.miniloader.ForceHide();
		// For currency purchases a server refusal is shown as running out of that currency, for
		// example "You've run out of gold".
		if (this.cost_type == "iap" || this.cost_type == "ad") {
			app.ui.minierror.Show("Ooops! Something went wrong!");
		}
		else {
			app.ui.minierror.Show("You've run out of " + this.cost_type);
		}
	}//end buy_server_result

//' #########################################################
//' <summary>
//' Buy by talking with server.
//' </summary>
//'

	void buy_server()
	{
		app.ui.miniloader.Show("Purchasing " + this.product_name);

		// send purchase request to the server
		Dictionary<string, string> parameters = new Dictionary<string, string>();
		parameters.Add("action", "buy.product");
		parameters.Add("product_id", this.product_id.ToString());
		app.call(parameters, this.buy_server_result);
	}//end buy_server


}//end class
