// Stand-in for the Kömür ERP server: the coal reports (v10_report) computed from the stored shipments, products and stock moves.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ErpServer
{
    public sealed partial class Erp
    {
        /// <summary>The shipment's cost at its product's buy price, or null when the product has none.</summary>
        static decimal? ShipmentCost(Ctx c, Dictionary<string, object> s) { var product = Find(c, "products", I(s, "product_id")); decimal price = N(product, "buy_price"); return price > 0 ? FromTons(product, N(s, "quantity_ton")) * price : (decimal?)null; }
        static decimal? ShipmentProfit(Ctx c, Dictionary<string, object> s) { var cost = ShipmentCost(c, s); return cost == null ? null : N(s, "sale_subtotal") - cost - N(s, "freight_amount"); }

        static Dictionary<string, object> SalesGroup(Ctx c, string name, List<Dictionary<string, object>> group)
        {
            var profits = group.Select(s => ShipmentProfit(c, s)).ToList();
            return Obj("name", name, "trips", group.Count, "ton", group.Sum(s => N(s, "quantity_ton")), "sales", group.Sum(s => N(s, "sale_subtotal")), "freight", group.Sum(s => N(s, "freight_amount")),
                "known_profit", profits.Where(p => p != null).Sum(p => p.Value), "unknown_cost_trips", profits.Count(p => p == null));
        }

        [Act("v10_report")]
        static object Report(Ctx c)
        {
            string from = S(c.Body, "from"), to = S(c.Body, "to");
            if (from.Length > 0 && to.Length > 0 && string.CompareOrdinal(from, to) > 0) throw new ErpError("Tarih aralığı geçersiz: başlangıç, bitişten sonra olamaz.");
            var shipments = RowsOf(c, "shipments").Where(s => Live(s) && (from.Length == 0 || string.CompareOrdinal(S(s, "shipment_date"), from) >= 0) && (to.Length == 0 || string.CompareOrdinal(S(s, "shipment_date"), to) <= 0))
                .OrderBy(s => S(s, "shipment_date")).ThenBy(s => I(s, "id")).ToList();
            var total = SalesGroup(c, "", shipments);
            int unknown = I(total, "unknown_cost_trips");
            var summary = Obj("ton", total["ton"], "sales_ex_vat", total["sales"], "profit_incl_freight", total["known_profit"], "unknown_cost_trips", unknown, "profit_reliable", unknown == 0);
            var products = shipments.GroupBy(s => NameOf(c, "products", Get(s, "product_id"))).Select(g => SalesGroup(c, g.Key.Length == 0 ? "Ürün belirtilmemiş" : g.Key, g.ToList())).OrderByDescending(r => N(r, "ton")).ThenBy(r => S(r, "name")).ToList();
            var months = shipments.GroupBy(s => S(s, "shipment_date").Substring(0, Math.Min(7, S(s, "shipment_date").Length))).OrderBy(g => g.Key).Select(g => SalesGroup(c, g.Key, g.ToList())).ToList();
            foreach (var s in shipments) { var profit = ShipmentProfit(c, s); s["cost_state"] = profit == null ? "Maliyet eksik" : "Maliyet kayıtlı"; s["profit"] = profit == null ? "—" : profit.Value.ToString("N2", Turkish); }
            var stock = c.Tenant["products"].Where(p => I(p, "active") == 1).OrderBy(p => S(p, "name")).Select(p =>
            {
                decimal qty = Stock(c, I(p, "id")), cost = qty * N(p, "buy_price"), sales = qty * N(p, "sell_price");
                return Obj("id", p["id"], "name", S(p, "name"), "unit", S(p, "unit"), "current_stock", qty, "buy_price", N(p, "buy_price"), "sell_price", N(p, "sell_price"), "min_stock", N(p, "min_stock"),
                    "cost_value", cost, "potential_sales", sales, "potential_diff", sales - cost);
            }).ToList();
            var stockSummary = Obj("ton_stock", stock.Where(InTons).Sum(p => N(p, "current_stock")), "cost_value", stock.Sum(p => N(p, "cost_value")), "potential_sales", stock.Sum(p => N(p, "potential_sales")),
                "critical_count", stock.Count(p => N(p, "current_stock") < N(p, "min_stock")));
            var warehouses = c.Tenant["warehouses"].Where(w => I(w, "active") == 1).OrderBy(w => S(w, "name")).SelectMany(w => stock.Select(p => Obj("warehouse_id", w["id"], "warehouse_name", S(w, "name"), "product_id", p["id"],
                "product_name", S(p, "name"), "unit", S(p, "unit"), "qty", Stock(c, I(p, "id"), I(w, "id"))))).Where(r => N(r, "qty") != 0).ToList();
            return Obj("data", Obj("from", from, "to", to, "summary", summary, "stock_summary", stockSummary, "sales_products", products, "sales_months", months, "shipments", shipments, "stock", stock, "warehouses", warehouses));
        }
    }
}
