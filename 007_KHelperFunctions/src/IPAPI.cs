using System.Net;
using System.Net.Sockets;

namespace KHelperFunctions
{
    /// <summary>
    /// One permitted IP range of an API group, as set ("from-to"): first and last address as text.
    /// </summary>
    public class IPAPI
    {
        public string ipFrom { get; set; }
        public string ipTo { get; set; }

        public IPAPI(string strFrom, string strTo)
        {
            ipFrom = strFrom;
            ipTo = strTo;
        }
    }

    /// <summary>
    /// An inclusive range of IP addresses of one address family, compared byte by byte.
    /// </summary>
    public class IPAPIAddressRange
    {
        private readonly AddressFamily m_objFamily;
        private readonly byte[] m_bLower;
        private readonly byte[] m_bUpper;

        public IPAPIAddressRange(IPAddress objLower, IPAddress objUpper)
        {
            m_objFamily = objLower.AddressFamily;
            m_bLower = objLower.GetAddressBytes();
            m_bUpper = objUpper.GetAddressBytes();
        }

        public bool IsInRange(IPAddress objAddress)
        {
            if (objAddress.AddressFamily != m_objFamily)
            {
                return false;
            }
            byte[] bAddress = objAddress.GetAddressBytes();
            bool bOnLower = true;
            bool bOnUpper = true;
            for (int n = 0; n < m_bLower.Length && (bOnLower || bOnUpper); n++)
            {
                if ((bOnLower && bAddress[n] < m_bLower[n]) || (bOnUpper && bAddress[n] > m_bUpper[n]))
                {
                    return false;
                }
                bOnLower &= bAddress[n] == m_bLower[n];
                bOnUpper &= bAddress[n] == m_bUpper[n];
            }
            return true;
        }
    }
}
