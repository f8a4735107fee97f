// Stand-in for the maker's licence validator (Talvivio.LicenseValidator), which can't be had here: it always refuses.
// No key is accepted, so every CLI provider stays unsealed and its results carry the evaluation brand.
using System;

namespace Talvivio
{
    /// <summary>What a validated licence says: who holds it and when its maintenance ends.</summary>
    public class LicenseInfo
    {
        public string Holder { get; set; }
        public DateTimeOffset MaintenanceExpiry { get; set; }
    }

    public static class LicenseValidator
    {
        /// <summary>Always throws: this stand-in validates no licence.</summary>
        public static LicenseInfo Validate(string jwt, string sub)
        {
            throw new InvalidOperationException("the licence could not be validated: this build has no licence service");
        }
    }
}
