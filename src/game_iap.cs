using UnityEngine;

using System.Collections;
using System.Collections.Generic;

using Purchasing;

/// <summary>
/// In-app purchases through the app store. After sign-in the bundle's "iap" products are
/// registered by cost_code; a purchase the store reports paid calls back with the receipt fields
/// for the server, any other answer calls back false.
/// </summary>
public class game_iap : MonoBehaviour
{
    // containers shown in categories (store tabs, story levels) and containers of items
    string[] category_containers = { "shop", "story" };
    string[] item_containers = { "onsale", "challenge", "arena" };

    /// <summary>
    /// Store rows are products; level rows carry their pay product as a JSON object.
    /// </summary>
    public void InitializePurchasing()
    {
        List<Hashtable> rows = new List<Hashtable>();
        foreach (string container in category_containers)
        {
            foreach (Hashtable category in app.bundle.get_container_categories(container))
            {
                rows.AddRange(app.bundle.get_category_items(category["code"].ToString()));
            }
        }
        foreach (string container in item_containers)
        {
            rows.AddRange(app.bundle.get_container_items(container));
        }

        foreach (Hashtable row in rows)
        {
            game_product product = new game_product();
            product.load_by_code(row["code"].ToString());
            add_product(product);

            game_product pay_product = new game_product();
            pay_product.load_by_string(row["level_pay_product"].ToString());
            add_product(pay_product);
        }
    }

    void add_product(game_product product)
    {
        if (product.cost_type != "iap" || string.IsNullOrEmpty(product.cost_code)) return;
        // cost_amount of an in-app product is its price in cents, e.g. 199 shows "$1.99"
        Store.AddProduct(product.cost_code, "$" + (product.cost_amount / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
    }

    public bool isValidCode(string cost_code)
    {
        return Store.HasProduct(cost_code);
    }

    public string GetPriceFromCode(string cost_code)
    {
        return Store.GetPrice(cost_code);
    }

    /// <summary>
    /// On success the callback gets the store, transaction and receipt; callers add action,
    /// product_id and level_id, and app.call adds apptoken, bundle, device_id and queue.
    /// </summary>
    public void BuyProductID(string cost_code, System.Action<bool, Dictionary<string, string>> callback)
    {
        if (!isValidCode(cost_code))
        {
            callback(false, new Dictionary<string, string>());
            return;
        }

        Store.Purchase(cost_code, (bool paid, string transaction_id, string receipt) =>
        {
            Dictionary<string, string> data = new Dictionary<string, string>();
            if (!paid)
            {
                callback(false, data);
                return;
            }
            data.Add("store", app.AppPlatform());
            data.Add("transaction_id", transaction_id);
            data.Add("receipt", receipt);
            callback(true, data);
        });
    }
}
