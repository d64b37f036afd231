// Part of the server stand-ins (not an outside API): an account the account server keeps, by the uid of the
// sign-in service's id tokens.
using System.Collections.Generic;

namespace StandIn.Servers
{
    internal sealed class Account
    {
        public string Uid { get; set; }
        public string Email { get; set; }
        public int Slots { get; set; } = 1;
        public long Selected { get; set; }
        public List<Hero> Heroes { get; set; } = new List<Hero>();
        // The client's settings document and when it was saved.
        public string Settings { get; set; }
        public string SettingsSavedAt { get; set; }
        // yyyy-MM-dd on which the account is deleted, or null.
        public string DeletionDate { get; set; }
    }
}
