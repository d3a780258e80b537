// Stands in for the app store's billing service (in-app purchases). It answers every purchase unpaid;
// only a test's own call sets test_pays to make it pay.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Purchasing
{
    public static class Store
    {
        /// Set only by a test: purchases are then paid. Nothing in a start, a setting or the host sets it.
        public static bool test_pays;

        static readonly Dictionary<string, string> prices = new Dictionary<string, string>();

        /// Registers a product id with its price text.
        public static void AddProduct(string id, string price) { prices[id] = price; }

        public static bool HasProduct(string id) { return id != null && prices.ContainsKey(id); }

        /// The price text of a known product, "" for an unknown one.
        public static string GetPrice(string id) { string price; return id != null && prices.TryGetValue(id, out price) ? price : ""; }

        /// Answers on a later frame: done(paid, transaction id, receipt); unpaid gives nulls.
        public static void Purchase(string id, Action<bool, string, string> done)
        {
            bool paid = test_pays && HasProduct(id);
            string transaction = paid ? "tx-" + Guid.NewGuid().ToString("N") : null;
            string receipt = paid ? "{\"product\":\"" + id + "\",\"transaction\":\"" + transaction + "\",\"price\":\"" + prices[id] + "\"}" : null;
            Engine.Post(() => done(paid, transaction, receipt));
        }
    }
}
