/*
 * Loads a packed JSON bundle of named rows, unpacks and parses it once into an in-memory
 * dictionary, and answers title and item lookups from it. The text comes from the first source
 * available: the admin testing bundle, the app cache entry for the stored bundle URL, the cache
 * entry named "bundle", or the LocalBundle asset. Each top-level value other than "version" is a
 * packed JSON string of its own, which is unpacked and parsed into a row keyed by its top-level
 * name. The cached flag gates the parse. update_url_loaded and the testing-bundle switch clear it,
 * so the next lookup rebuilds the dictionary from the new source.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using Boomlagoon.JSON;

public class game_bundle : MonoBehaviour {

	/// <summary>
	/// When non-null, this text takes precedence over every other source in get_bundle_text.
	/// </summary>
	private string TestingBundle = null;

	public TextAsset LocalBundle;
	
	/// <summary>
	/// True only while a download started by update_url is in flight; the download callback clears
	/// it again.
	/// </summary>
	public bool progress;

	/// <summary>
	/// Maps each top-level bundle key to its parsed row, or to null when that row could not be
	/// unpacked or parsed.
	/// </summary>
	private Dictionary<string,JSONObject> cache = new Dictionary<string, JSONObject>();

	void Start()
	{
	}

	/// <summary>
	/// The flag is set before parsing begins, so a bundle that fails to load leaves an empty
	/// dictionary and is not retried until something clears the flag.
	/// </summary>
	private bool cached = false;
	/// <summary>
	/// String form of the top-level "version" value; it keeps the previous value if a new bundle
	/// has no "version" key.
	/// </summary>
	private string cache_version ="";

	private void bundle_cache()
	{
		if(cached) return;

		cached = true;
		cache = new Dictionary<string,JSONObject>();

		string data = get_bundle_text();
		if(string.IsNullOrEmpty(data)) return ;

		// The whole bundle is packed, and each row inside it is packed again, which is why rows
		// are unpacked a second time below.
		data = helper.unpackdata(data);
		if(string.IsNullOrEmpty(data)) return ;

		JSONObject r = JSONObject.Parse(data);
		if(r==null) return;

		IEnumerator<KeyValuePair<string,JSONValue>> enumerator = r.GetEnumerator();
		while (enumerator.MoveNext())
		{
			// "version" is metadata rather than a row, so it never appears in the dictionary.
			if (enumerator.Current.Key == "version")
			{
				cache_version = enumerator.Current.Value.ToString();
				continue;
			}

			string rowData = enumerator.Current.Value.Str;	
			// Unreadable rows still get a null entry, so get_row treats them the same as unknown
			// names.
			if(string.IsNullOrEmpty(rowData)) { cache.Add(enumerator.Current.Key,null); continue; }				

			rowData = helper.unpackdata(rowData);
			if(string.IsNullOrEmpty(rowData))  { cache.Add(enumerator.Current.Key,null); continue; }				

			JSONObject rowObject = JSONObject.Parse(rowData);
			if(rowObject==null) { cache.Add(enumerator.Current.Key,null); continue; }

			cache.Add(enumerator.Current.Key,rowObject);
		}

	}

	private string get_bundle_text()
	{
		app.ui.loader.trace("get_bundle_text");

		/// TESTING BUNDLE ///
		if(TestingBundle!=null) return TestingBundle;

		// vars.bundle() holds the URL of the last bundle accepted by update_url_loaded.
		string url = vars.bundle();
		if(!string.IsNullOrEmpty(url))
		{
			if(app.cache.get(url)!=null)
			{
				game_cache_file file = app.cache.get(url);
				if(!file.error()) {
					return file.text();
				}
			}
		}

		// update_url_loaded also stores the accepted bundle text under this fixed key, so this
		// lookup still works when the URL entry is missing or failed.
		string cache_name = "bundle";
		if(app.cache.get(cache_name)!=null)
		{
			game_cache_file file = app.cache.get(cache_name);
			if(!file.error()) {
				return file.text();
			}
		}

		app.ui.loader.trace("get_bundle_text 4");
		// Last resort is the asset shipped with the app.
		return LocalBundle.text;
	}

	/// <summary>
	/// Turning testing on requests the bundle from the server and reloads in the callback. Turning
	/// it off drops the testing text and reloads at once.
	/// </summary>
	public void switch_test_bundle(bool testing)
	{
		if(testing)
		{
			app.ui.miniloader.Show("Downloading testing bundle");

			Dictionary<string,string> data = new Dictionary<string, string>();
			data.Add("action","admin.getTestingBundle");
			app.call(data,switch_test_bundle_done);	
		}
		else
		{
			cached = false;
			TestingBundle = null;
			app.instance.app_reload(false);
		}
	}

	public void switch_test_bundle_done(string str,Hashtable hash)
	{
		app.ui.miniloader.ForceHide();

		JSONObject r = JSONObject.Parse(str);
		
		// Either error flag aborts before TestingBundle is touched or the app reloads.
		if(r.ContainsKey("ConnectionError") && r.GetBoolean("ConnectionError")) { app.ui.minierror.Show("CONNECTION ERROR"); return; }
		if(r.ContainsKey("error") && r.GetBoolean("error")) { app.ui.minierror.Show("Ooops! Something went wrong!"); return; }

		// If the reply lacks this key, TestingBundle keeps its previous value, yet the app still
		// reloads below.
		if(r.ContainsKey("testingbundleText"))
		{
			TestingBundle = r.GetString("testingbundleText");
		}

		cached = false;
		app.instance.app_reload(false);
	}

	public void update_url(string bundle_url)
	{
		progress = false;

		// Only a URL different from the stored one starts a load; the log line reports whether the
		// cache already holds that URL.
		if(!need_update(bundle_url)) return;

		Debug.Log(app.cache.get(bundle_url)!=null ? "loading bundle from CACHE" : "loading bundle from SERVER");
		progress = true;
		app.load(bundle_url,update_url_loaded);
	}

	private void update_url_loaded(game_cache_file file)
	{
		progress = false;
		if(file.error())
		{
			return;
		}

		string data = file.text();
		if(!is_valid(data))
		{
			return;
		}

		// Nothing is stored unless validation passed, so a broken download leaves the previous
		// bundle in use.
		cached = false;

		// The URL must be stored before get_version runs, because that call reparses the bundle
		// and get_bundle_text looks the text up by this URL.
		vars.bundle(file.url);
		vars.bundleversion(get_version());

		// Stored as a locked entry, so size-based cache trimming skips it.
		app.cache.set("bundle",data,true);
	}

	/// <summary>
	/// Accepts text that unpacks and parses with a numeric "version" of at least 1. The int cast
	/// truncates, so 1.9 passes and 0.9 fails.
	/// </summary>
	private bool is_valid(string text)
	{
		if(string.IsNullOrEmpty(text)) return false;

		text = helper.unpackdata(text);
		if(string.IsNullOrEmpty(text)) return false;

		JSONObject r = JSONObject.Parse(text);	
		if(r==null) return false;

		string key = "version";
		if(!r.ContainsKey(key)) return false;
		if((int)r.GetNumber(key)<1) return false;

		return true;
	}

	/// <summary>
	/// Compares URLs only, so a changed bundle published under the same URL is not fetched again.
	/// </summary>
	public bool need_update(string bundle_url)
	{
		string local_bundle_url = vars.bundle();
		if(local_bundle_url==bundle_url) return false;

		return true;
	}

	public string get_version()
	{
		bundle_cache();
		return cache_version;
	}
	
	public JSONObject get_row(string dataName)
	{
		bundle_cache();

		// Returns null both for unknown names and for rows that failed to parse.
		if(cache.ContainsKey(dataName)) return cache[dataName];
		return null;
	}
			
	/// <summary>
	/// Falls back to the given name when the row is missing, has no "name", or has an empty one;
	/// for example, "weapons" with no row returns "weapons".
	/// </summary>
	public string get_category_title(string categoryName)
	{
		string _default = categoryName;

		JSONObject r = get_row(categoryName);
		if(r==null) return _default;
		if(!r.ContainsKey("name")) return _default;
		
		_default = helper.json_string(r,"name");
		if(string.IsNullOrEmpty(_default)) _default = categoryName;
		
		return _default;
	}
	
	public string get_container_title(string containerName)
	{	
		string _default = containerName;
		
		// Container rows live under keys prefixed "container-", so container "shop" reads row
		// "container-shop".
		JSONObject r = get_row("container-"+containerName);
		if(r==null) return _default;
		if(!r.ContainsKey("name")) return _default;
		
		_default = helper.json_string(r,"name");
		if(string.IsNullOrEmpty(_default)) _default = containerName;
		
		return _default;
	}
	
	public List<Hashtable> get_category_items(string categoryCode)
	{
		List<Hashtable> _default = new List<Hashtable>();

		JSONObject r = get_row(categoryCode);
		if(r==null) return _default;
		if(!r.ContainsKey("items")) return _default;
		
		// Entries without "no" are dropped by parse_item, so the list can be shorter than the
		// array.
		JSONArray items = r.GetArray("items");
		for(int i=0;i<items.Length;i++)
		{
			Hashtable itemData = parse_item(items[i].Obj);
			if(itemData!=null) _default.Add(itemData);
		}
		
		return _default;
	}

	public List<Hashtable> get_container_categories(string containerName)
	{
		List<Hashtable> _default = new List<Hashtable>();
		
		string containerId = "container-"+containerName;
		JSONObject r = get_row(containerId);
		if(r==null) return _default;
		if(!r.ContainsKey("rows")) return _default;
		
		// A container's "rows" array lists its categories, each reduced by parse_category.
		JSONArray categories = r.GetArray("rows");
		for(int i=0;i<categories.Length;i++)
		{
			Hashtable categoryData = parse_category(categories[i].Obj);
			if(categoryData!=null) _default.Add(categoryData);
		}
		
		return _default;
	}
	
	public List<Hashtable> get_container_items(string containerName)
	{
		List<Hashtable> _default = new List<Hashtable>();
		
		string containerId = "container-"+containerName;
		JSONObject r = get_row(containerId);
		if(r==null) return _default;
		if(!r.ContainsKey("items")) return _default;
		
		JSONArray categoryItems = r.GetArray("items");
		for(int i=0;i<categoryItems.Length;i++)
		{
			Hashtable itemData = parse_item(categoryItems[i].Obj);
			if(itemData!=null) _default.Add(itemData);
		}
		
		return _default;
	}

	/// <summary>
	/// Only "no" is required; the other fields are copied through helper.json_string whether
	/// present or not.
	/// </summary>
	private Hashtable parse_category(JSONObject data)
	{
		if(!data.ContainsKey("no")) return null;
		Hashtable r = new Hashtable();

		r["no"] = helper.json_string(data,"no");
		r["code"] = helper.json_string(data,"code");
		r["name"] = helper.json_string(data,"name");

		return r;
	}
	
	/// <summary>
	/// Every value is stored as a string, so callers convert numbers and flags themselves.
	/// </summary>
	private Hashtable parse_item(JSONObject data)
	{
		if(!data.ContainsKey("no")) return null;
		Hashtable r = new Hashtable();
		
		r["id"] = helper.json_string(data,"id");
		r["no"] = helper.json_string(data,"no");
		r["code"] = helper.json_string(data,"code");
		r["name"] = helper.json_string(data,"name");
		r["description"] = helper.json_string(data,"description");
		r["image"] = helper.json_string(data,"image");

		r["startdate"] = helper.json_string(data,"startdate");
		r["enddate"] = helper.json_string(data,"enddate");
		r["campaign_level"] = helper.json_string(data,"campaign_level");

		r["level_pay_product"] = helper.json_string(data,"level_pay_product");
		r["level_win_product"] = helper.json_string(data,"level_win_product");
		r["games_limit"] = helper.json_string(data,"games_limit");
		
		r["ribbon"] = helper.json_string(data,"ribbon");

		r["cost_type"] = helper.json_string(data,"cost_type");
		r["cost_amount"] = helper.json_string(data,"cost_amount");
		r["cost_code"] = helper.json_string(data,"cost_code");
		
		r["platform_android"] = helper.json_string(data,"platform_android");
		r["platform_ios"] = helper.json_string(data,"platform_ios");
		r["platform_steam"] = helper.json_string(data,"platform_steam");
		r["platform_pc"] = helper.json_string(data,"platform_pc");
		
		r["value_spins"] = helper.json_string(data,"value_spins");
		r["value_gold"] = helper.json_string(data,"value_gold");
		r["value_cash"] = helper.json_string(data,"value_cash");
		r["value_stars"] = helper.json_string(data,"value_stars");
		r["value_boosters"] = helper.json_string(data,"value_boosters");

		r["value_hero_weapon"] = helper.json_string(data,"value_hero_weapon");
		r["value_hero_model"]  = helper.json_string(data,"value_hero_model");
		r["value_hero_health"] = helper.json_string(data,"value_hero_health");
		r["value_hero_move_range"] = helper.json_string(data,"value_hero_move_range");
		r["value_hero_move_range_with_weapon"] = helper.json_string(data,"value_hero_move_range_with_weapon");
		
		return r;
	}

}
