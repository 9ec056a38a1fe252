using System.Collections.Generic;
using KSecure;

namespace DaldeRen
{
    /// <summary>
    /// One identity of the signed-in user: its settings and keys, its groups and its public key.
    /// </summary>
    public class QuatefenIdentityContainer
    {
        public QuatefenSettings quatefenSettings;
        public List<GroupInfo> listGroups;
        public PublicIdentity publicIdentity;
    }

    /// <summary>DRM mode of an identity.</summary>
    public enum eDRMMode
    {
        NONE = 0
    }
}
