/*
 * Reply of the promo code check: a validity flag and the expiry that PurchaseService stores.
 */
using Newtonsoft.Json;
using System;

namespace AlviRel.Data.API.Model
{
    public class CheckPromoCodeResponse : Response
    {
        [JsonProperty("is_valid")]
        public bool IsValid { get; set; }
        [JsonProperty("expires")]
        public DateTime Expires { get; set; }
    }
}
