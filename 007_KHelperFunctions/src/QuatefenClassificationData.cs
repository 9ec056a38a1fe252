/*
 * Holds one classification record as plain settable properties with no logic or checks. The
 * countries list stays null until it is assigned, and isDefault is the only bool, with several
 * other values kept as ints.
 */
using System.Collections.Generic;

namespace KHelperFunctions
{
    /// <summary>
    /// One DRM classification of a corporate (corporate_configurations.classification).
    /// </summary>
    public class QuatefenClassificationData
    {
        public int index { get; set; }
        public long id { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public bool isDefault { get; set; }
        public int isInternal { get; set; }
        public int fe { get; set; }
        public int allow_down { get; set; }
        public int a_e { get; set; }
        public int a_p { get; set; }
        public int a_s { get; set; }
        public int a_c { get; set; }
        public int a_w { get; set; }
        public int Revocable { get; set; }
        public List<string> countries { get; set; }
        public string Iprange { get; set; }
        public string TimeValidity { get; set; }
        public string OfflineAccess { get; set; }
    }
}
