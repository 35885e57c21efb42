// Stand-in for the Kömür ERP server: correction requests on shipments and weighings and their review (Düzeltme Onayları).
// A request keeps the old values of the keys it changes and the requested ones; approving writes them into the record and
// recomputes it (tons, totals, its stock move) through ComputeShipment / ComputeWeighing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ErpServer
{
    public sealed partial class Erp
    {
        static readonly string[] CorrectionKeys = { "gross_kg", "tare_kg", "quantity_ton", "notes" };

        static Dictionary<string, object> Corrected(Ctx c, string entity, int id)
        {
            if (entity != "shipment" && entity != "weighing") throw new ErpError("Düzeltme yalnız sevkiyat ve kantar kayıtları için istenebilir.");
            return Need(c, entity + "s", id);
        }

        /// <summary>Applies the values to a copy of the record and recomputes it; a copy without id touches no stock move.</summary>
        static Dictionary<string, object> Recomputed(Ctx c, string entity, Dictionary<string, object> record, Dictionary<string, object> values, bool keepId)
        {
            var copy = new Dictionary<string, object>(record); foreach (var pair in values) copy[pair.Key] = pair.Value;
            if (!keepId) copy["id"] = 0;
            if (entity == "shipment") ComputeShipment(c, copy); else ComputeWeighing(c, copy);
            return copy;
        }

        static bool Same(object a, object b)
        {
            decimal x, y; string p = Convert.ToString(a, CultureInfo.InvariantCulture) ?? "", q = Convert.ToString(b, CultureInfo.InvariantCulture) ?? "";
            if (decimal.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out x) && decimal.TryParse(q, NumberStyles.Float, CultureInfo.InvariantCulture, out y)) return x == y;
            return p.Trim() == q.Trim();
        }

        // tons follow gross and tare: a weighing's or a weighed shipment's quantity_ton is not a field to correct
        [Act("v10_change_request")]
        static object ChangeRequest(Ctx c)
        {
            string entity = S(c.Body, "entity"), reason = S(c.Body, "reason").Trim(); var record = Corrected(c, entity, c.Id);
            if (!Live(record)) throw new ErpError("İptal edilmiş kayıt için düzeltme istenemez.");
            if (reason.Length == 0) throw new ErpError("Düzeltme gerekçesi zorunludur.");
            var payload = Map(Get(c.Body, "payload")).Where(p => CorrectionKeys.Contains(p.Key) && !((entity == "weighing" || N(record, "net_kg") > 0) && p.Key == "quantity_ton") && !Same(Get(record, p.Key), p.Value)).ToDictionary(p => p.Key, p => p.Value is string text ? (object)text.Trim() : p.Value);
            if (payload.Count == 0) throw new ErpError("İstenen değerler kayıttakilerle aynı; düzeltilecek bir alan yok.");
            Recomputed(c, entity, record, payload, false);
            var old = payload.Keys.ToDictionary(k => k, k => Get(record, k));
            var approval = Add(c, "approvals", Obj("entity_type", entity, "entity_id", c.Id, "reason", reason, "old_snapshot_json", Json.Serialize(old), "payload_json", Json.Serialize(payload),
                "status", "pending", "requester_name", c.UserName, "reviewer_name", "", "review_note", "", "reviewed_at", ""));
            Audit(c, "request_edit", entity, c.Id, "Düzeltme talebi #" + I(approval, "id") + ": " + string.Join(", ", payload.Select(p => p.Key + " " + Convert.ToString(old[p.Key], CultureInfo.InvariantCulture) + " → " + Convert.ToString(p.Value, CultureInfo.InvariantCulture))) + " · " + reason);
            return Obj();
        }

        [Act("v10_approval_review")]
        static object ApprovalReview(Ctx c)
        {
            var approval = Need(c, "approvals", c.Id); string decision = S(c.Body, "decision"), entity = S(approval, "entity_type");
            if (S(approval, "status") != "pending") throw new ErpError("Bu talep daha önce incelendi.");
            if (decision != "approve" && decision != "reject") throw new ErpError("Onayla veya Reddet seçin.");
            int id = I(approval, "entity_id");
            if (decision == "approve")
            {
                var record = Corrected(c, entity, id);
                var payload = Map(Json.DeserializeObject(S(approval, "payload_json")));
                var result = Recomputed(c, entity, record, payload, true);
                foreach (var pair in result) record[pair.Key] = pair.Value;
            }
            approval["status"] = decision == "approve" ? "approved" : "rejected"; approval["reviewer_name"] = c.UserName; approval["review_note"] = S(c.Body, "note").Trim(); approval["reviewed_at"] = Now();
            Audit(c, decision, entity, id, "Düzeltme talebi #" + c.Id + (decision == "approve" ? " onaylandı" : " reddedildi") + (Has(approval, "review_note") ? " · " + S(approval, "review_note") : ""));
            return Obj();
        }

        [Rows("approvals")]
        static IEnumerable<Dictionary<string, object>> ApprovalRows(Ctx c) { return c.Tenant["approvals"].AsEnumerable().Reverse().Select(a => new Dictionary<string, object>(a)); }
    }
}
