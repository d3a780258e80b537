/*
 * Tests in-app purchases on an app object built by hand: its cache, iap, bundle, facebook and
 * remote log components, plus a disabled app component, with UI panels from TestLevel. The
 * constructor loads a local packed bundle that holds two iap products and then calls
 * InitializePurchasing, so every test starts with the store knowing both codes and with
 * Store.test_pays false. One test checks prices and codes and that an unpaid purchase ends in
 * minierror. The other sets test_pays, serves HTTP on a local port and checks the buy.product
 * post. Dispose ends the test level.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Boomlagoon.JSON;
using Purchasing;
using UnityEngine;
using Xunit;

// In-app purchases (issue 8): the bundle's iap products registered with the store stand-in, its unpaid
// answer ending in the buyer's error path, and a paid answer (set by the test) posting the receipt.
public class IapTests : IDisposable
{
	/// <summary>
	/// A bundle row is itself packed JSON placed as a quoted string inside the packed outer bundle.
	/// </summary>
	static string Row(string json) => "\"" + helper.packdata(json) + "\"";

	// The app object as the scene holds it, without its Start (no sign-in): the test does that part.
	public IapTests()
	{
		TestLevel.Blank();
		// Purchases start unpaid, so a test that wants a paid answer has to set it.
		Store.test_pays = false;

		var root = new GameObject("app");
		root.AddComponent<game_cache>();
		root.AddComponent<game_iap>();
		root.AddComponent<game_bundle>();
		root.AddComponent<game_facebook>();
		root.AddComponent<game_remote_log>();
		root.AddComponent<app>().enabled = false;
		app.ui = TestLevel.Panel<game_ui>("ui");
		app.ui.loader = TestLevel.Panel<game_ui_loader>("loader");
		app.ui.miniloader = TestLevel.Panel<game_ui_miniloader>("miniloader");
		app.ui.minierror = TestLevel.Panel<game_ui_minierror>("minierror");
		// The error panel starts hidden, so its becoming active later shows the error path ran.
		app.ui.minierror.gameObject.SetActive(false);

		// The level pass is a raw JSON object nested in the arena row's level_pay_product field,
		// not a packed row of its own.
		string pass = "{\"id\":6,\"code\":\"product-6\",\"cost_type\":\"iap\",\"cost_code\":\"level_pass\",\"cost_amount\":99,\"platform_android\":1}";
		// Shop container, then the gold category, then product-5 (cost 199 under gold_pack); the
		// arena container lists level-3 carrying the pass.
		app.bundle.LocalBundle = new TextAsset(helper.packdata("{\"version\":1,"
			+ "\"container-shop\":" + Row("{\"name\":\"Shop\",\"rows\":[{\"no\":1,\"code\":\"category-gold\",\"name\":\"GOLD\"}]}") + ","
			+ "\"category-gold\":" + Row("{\"name\":\"GOLD\",\"items\":[{\"no\":1,\"code\":\"product-5\"}]}") + ","
			+ "\"product-5\":" + Row("{\"id\":5,\"code\":\"product-5\",\"name\":\"Gold pack\",\"cost_type\":\"iap\",\"cost_code\":\"gold_pack\",\"cost_amount\":199,\"value_gold\":100,\"platform_android\":1}") + ","
			+ "\"container-arena\":" + Row("{\"name\":\"Arena\",\"items\":[{\"no\":1,\"code\":\"level-3\",\"level_pay_product\":" + pass + "}]}")
			+ "}"));
		// Payments must be on before purchasing is initialized so the bundle's products get
		// registered.
		app.payments = true;
		app.iap.InitializePurchasing();
	}

	public void Dispose() => TestLevel.End();

	[Fact]
	public void Store_knows_the_bundle_products_and_an_unpaid_answer_ends_in_the_error()
	{
		// cost_amount is shown as cents: 199 becomes "$1.99", and 99 below becomes "$0.99".
		Assert.Equal("$1.99", app.iap.GetPriceFromCode("gold_pack"));
		// The pass code is valid even though it appears only inside a level row.
		Assert.True(app.iap.isValidCode("level_pass"));
		Assert.Equal("$0.99", app.iap.GetPriceFromCode("level_pass"));
		Assert.False(app.iap.isValidCode("unknown"));

		var product = new game_product();
		product.load_by_id("5");
		// buy returns true once the purchase starts; the error comes later, so the test waits for
		// it.
		Assert.True(product.buy());
		TestLevel.Until(() => app.ui.minierror.gameObject.activeSelf);
		Assert.Equal("Ooops! Something went wrong!", app.ui.minierror.text.text);
	}

	[Fact]
	public void A_paid_answer_posts_the_receipt_with_buy_product()
	{
		// Binding a TcpListener to port 0 lets the OS pick a free port, which is read and then
		// reused for the HttpListener.
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		var server = new HttpListener();
		server.Prefixes.Add("http://127.0.0.1:" + port + "/");
		server.Start();
		var posts = new List<string>();
		// A background loop answers each request until the listener stops; when GetContext throws,
		// the loop ends.
		Task.Run(() =>
		{
			while (server.IsListening)
			{
				HttpListenerContext ctx;
				try { ctx = server.GetContext(); } catch { return; }
				string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
				// The data field is taken from either body shape: in multipart, the text after the
				// part's headers up to the next boundary; in a form post, the URL-decoded value of
				// data=.
				string data = ctx.Request.ContentType.StartsWith("multipart")
					? Regex.Match(body, "name=\"?data\"?\\r\\n(?:[^\\r\\n]+\\r\\n)*\\r\\n(.*?)\\r\\n--", RegexOptions.Singleline).Groups[1].Value
					: WebUtility.UrlDecode(Regex.Match(body, "(?:^|&)data=([^&]*)").Groups[1].Value);
				// The list is shared with the test thread, so it is locked.
				lock (posts) posts.Add(helper.unpackdata(data));
				// Every request is answered with packed "{}".
				byte[] reply = System.Text.Encoding.ASCII.GetBytes(helper.packdata("{}"));
				ctx.Response.OutputStream.Write(reply, 0, reply.Length);
				ctx.Response.Close();
			}
		});
		// The game's host name is mapped to the local listener, so the post comes here.
		Engine.HostMap["game.example"] = "http://127.0.0.1:" + port;
		try
		{
			Store.test_pays = true;
			var product = new game_product();
			product.load_by_id("5");
			Assert.True(product.buy());
			TestLevel.Until(() => { lock (posts) return posts.Count > 0; });

			JSONObject post = JSONObject.Parse(posts[0]);
			Assert.Equal("buy.product", post.GetString("action"));
			Assert.Equal("5", post.GetString("product_id"));
			Assert.Equal("android", post.GetString("store"));
			Assert.False(string.IsNullOrEmpty(post.GetString("transaction_id")));
			// The receipt arrives escaped; unescaped, it must name the product's store code.
			Assert.Contains("gold_pack", helper.json_unescape(post.GetString("receipt")));
			Assert.True(post.ContainsKey("apptoken"));
		}
		finally
		{
			// Reset in finally, so a failed assertion cannot leave purchases paid for later tests.
			Store.test_pays = false;
			server.Stop();
		}
	}
}
