// Stand-in for the Kömür ERP server: a product's stock by warehouse and its movements (StockForm), stock count,
// manual in/out and transfers between warehouses (StockForm, MainForm.SpecialAsync). Stock is the sum of stock_moves.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ErpServer
{
    public sealed partial class Erp
    {
        // The record a move of a document stands for, as DossierForm opens it: purchases are invoices of kind purchase.
        static readonly Dictionary<string, string[]> MoveSources = new Dictionary<string, string[]> { ["purchase"] = new[] { "invoice", "invoices", "number" }, ["invoice"] = new[] { "invoice", "invoices", "number" }, ["shipment"] = new[] { "shipment", "shipments", "shipment_no" } };

        [Act("v10_stock_detail")]
        static object StockDetail(Ctx c)
        {
            var product = Need(c, "products", I(c.Body, "product_id")); int productId = I(product, "id"), warehouseId = I(c.Body, "warehouse_id");
            var (from, to) = Range(c);
            var moves = c.Tenant["stock_moves"].Where(m => I(m, "product_id") == productId).ToList();
            var balances = c.Tenant["warehouses"].Where(w => I(w, "active") == 1 || moves.Any(m => I(m, "warehouse_id") == I(w, "id")))
                .Select(w => Obj("id", I(w, "id"), "name", S(w, "name"), "quantity", Stock(c, productId, I(w, "id")), "active", I(w, "active"))).ToList();
            if (moves.Any(m => Find(c, "warehouses", I(m, "warehouse_id")) == null)) balances.Add(Obj("id", 0, "name", "Depo atanmamış", "quantity", Stock(c, productId) - balances.Sum(b => N(b, "quantity")), "active", 1));
            var list = moves.Where(m => InRange(S(m, "move_date"), from, to) && (warehouseId == 0 || I(m, "warehouse_id") == warehouseId) && (I(c.Body, "include_history") == 1 || I(m, "stock_effect") == 1))
                .OrderByDescending(m => S(m, "move_date")).ThenByDescending(m => I(m, "id")).ToList();
            int offset = Math.Max(0, I(c.Body, "offset"));
            var movements = list.Skip(offset).Take(100).Select(m =>
            {
                string[] source; MoveSources.TryGetValue(S(m, "source_type"), out source);
                var document = source == null ? null : Find(c, source[1], I(m, "source_id"));
                var row = Obj("id", I(m, "id"), "move_date", S(m, "move_date"), "warehouse_id", I(m, "warehouse_id"), "warehouse_name", NameOf(c, "warehouses", m["warehouse_id"]), "direction", S(m, "direction"), "quantity", N(m, "quantity"),
                    "source_type", S(m, "source_type"), "stock_effect", I(m, "stock_effect"), "document_no", Has(m, "document_no") || document == null ? S(m, "document_no") : S(document, source[2]),
                    "contact_name", NameOf(c, "contacts", I(m, "contact_id") > 0 || document == null ? Get(m, "contact_id") : Get(document, "contact_id")), "description", S(m, "reason"));
                if (document != null) { row["_target_entity"] = source[0]; row["_target_id"] = I(document, "id"); }
                return row;
            }).ToList();
            return Obj("data", Obj("product", Obj("name", S(product, "name"), "unit", S(product, "unit"), "current_stock", Stock(c, productId), "min_stock", N(product, "min_stock"), "track_stock", I(product, "track_stock")),
                "balances", balances, "movements", movements, "total", list.Count));
        }

        /// <summary>Records one move of a stock operation (no document behind it).</summary>
        static Dictionary<string, object> Move(Ctx c, string sourceType, int productId, int warehouseId, string direction, decimal quantity, string reason, string date)
        {
            return Add(c, "stock_moves", Obj("product_id", productId, "warehouse_id", warehouseId, "move_date", date, "direction", direction, "quantity", quantity, "source_type", sourceType, "source_id", 0, "stock_effect", 1, "reason", reason, "document_no", "", "contact_id", 0));
        }

        /// <summary>The product, warehouse, reason and date of a stock operation, checked.</summary>
        static (Dictionary<string, object> product, Dictionary<string, object> warehouse, string reason, string date) StockArgs(Ctx c, string warehouseKey)
        {
            var data = c.Data;
            var product = Find(c, "products", I(data, "product_id")) ?? throw new ErpError("Kömür / ürün seçin.");
            var warehouse = Find(c, "warehouses", Has(data, warehouseKey) ? I(data, warehouseKey) : I(data, "warehouse_id")) ?? throw new ErpError("Depo seçin.");
            string reason = S(data, "reason").Trim();
            if (reason.Length == 0) throw new ErpError("İşlem gerekçesi zorunludur.");
            return (product, warehouse, reason, Has(data, "move_date") ? S(data, "move_date") : Today());
        }

        static string Qty(decimal q, Dictionary<string, object> product) { return q.ToString("0.###", Turkish) + (Has(product, "unit") ? " " + S(product, "unit") : ""); }

        static void Enough(Ctx c, Dictionary<string, object> product, Dictionary<string, object> warehouse, decimal quantity)
        {
            decimal have = Stock(c, I(product, "id"), I(warehouse, "id"));
            if (have - quantity < 0) throw new ErpError("Yetersiz stok: " + S(warehouse, "name") + " deposunda " + Qty(have, product) + " var; " + Qty(quantity, product) + " düşülemez. Stok sıfırın altına inemez.");
        }

        [Act("v10_stock_count")]
        static object StockCount(Ctx c)
        {
            var (product, warehouse, reason, date) = StockArgs(c, "warehouse_id");
            if (!Has(c.Data, "counted_quantity") || N(c.Data, "counted_quantity") < 0) throw new ErpError("Sayılan miktar sıfır veya daha büyük olmalı.");
            decimal counted = N(c.Data, "counted_quantity"), current = Stock(c, I(product, "id"), I(warehouse, "id")), diff = counted - current;
            if (diff == 0) throw new ErpError("Sayılan miktar mevcut bakiyeyle aynı (" + Qty(current, product) + "); kaydedilecek fark yok.");
            Move(c, "stock_count", I(product, "id"), I(warehouse, "id"), diff > 0 ? "in" : "out", Math.Abs(diff), reason, date);
            Audit(c, "update", "product", I(product, "id"), "Stok sayımı · " + S(warehouse, "name") + ": " + Qty(current, product) + " → " + Qty(counted, product) + " (fark " + (diff > 0 ? "+" : "") + diff.ToString("0.###", Turkish) + ") · " + reason);
            return Obj();
        }

        [Act("v10_stock_adjust")]
        static object StockAdjust(Ctx c)
        {
            var (product, warehouse, reason, date) = StockArgs(c, "warehouse_id");
            string direction = S(c.Data, "direction"); decimal quantity = N(c.Data, "quantity");
            if (direction != "in" && direction != "out") throw new ErpError("Giriş veya çıkış seçin.");
            if (quantity <= 0) throw new ErpError("Miktar sıfırdan büyük olmalı.");
            if (direction == "out") Enough(c, product, warehouse, quantity);
            Move(c, "adjustment", I(product, "id"), I(warehouse, "id"), direction, quantity, reason, date);
            Audit(c, "update", "product", I(product, "id"), (direction == "in" ? "Manuel stok girişi · " : "Manuel stok çıkışı · ") + S(warehouse, "name") + ": " + Qty(quantity, product) + " · " + reason);
            return Obj();
        }

        [Act("v10_stock_transfer")]
        static object StockTransfer(Ctx c)
        {
            var (product, source, reason, date) = StockArgs(c, "from_warehouse_id");
            var target = Find(c, "warehouses", I(c.Data, "to_warehouse_id")) ?? throw new ErpError("Hedef depoyu seçin.");
            if (I(target, "id") == I(source, "id")) throw new ErpError("Kaynak ve hedef depo aynı olamaz.");
            decimal quantity = N(c.Data, "quantity");
            if (quantity <= 0) throw new ErpError("Miktar sıfırdan büyük olmalı.");
            Enough(c, product, source, quantity);
            string note = reason + " (" + S(source, "name") + " → " + S(target, "name") + ")";
            Move(c, "transfer", I(product, "id"), I(source, "id"), "out", quantity, note, date);
            Move(c, "transfer", I(product, "id"), I(target, "id"), "in", quantity, note, date);
            Audit(c, "transfer", "product", I(product, "id"), "Depo transferi · " + S(source, "name") + " → " + S(target, "name") + ": " + Qty(quantity, product) + " · " + reason);
            return Obj();
        }
    }
}
