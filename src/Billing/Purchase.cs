/*
 * Holds a signed license record: the raw JSON text and its signature. The JSON is parsed into
 * typed fields only when Details is first read, and the result is then cached.
 */
using System;
using Newtonsoft.Json.Linq;
using Paprika.Utils;

namespace Paprika.Billing
{
    public class Purchase
    {
        private PurchaseDetails _details;

        public string Data { get; set; }
        public string Signature { get; set; }

        public PurchaseDetails Details
        {
            get
            {
                // Parsed only once, so a later change to Data does not update the cached details.
                if (_details == null)
                {
                    _details = new PurchaseDetails(this.Data);
                }
                return _details;
            }
        }
    }

    public class PurchaseDetails
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string ProductId { get; set; }
        public DateTime? PurchaseDate { get; set; }
        public bool Disabled { get; set; }
        public bool Refunded { get; set; }
        public string InstallUid { get; set; }
        public int Algorithm { get; set; }

        /// <summary>
        /// Reads each field by its snake_case JSON key. The explicit casts on disabled, refunded
        /// and algorithm throw if the key is missing or null, while missing string fields come back
        /// as null.
        /// </summary>
        public PurchaseDetails(string json)
        {
            JObject o = JObject.Parse(json);
            Key = (string)o["key"];
            Name = (string)o["name"];
            Email = (string)o["email"];
            ProductId = (string)o["product_id"];
            PurchaseDate = DateUtil.FromString((string)o["purchase_date"]);
            Disabled = (bool)o["disabled"];
            Refunded = (bool)o["refunded"];
            InstallUid = (string)o["install_uid"];
            Algorithm = (int)o["algorithm"];
        }
    }
}
