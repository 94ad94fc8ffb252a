using System.Configuration;

namespace Misadex.DataConn
{
    /// <summary>
    /// The reporting warehouse (Dim*, FactRegTime), the same config entry ERegCache reads.
    /// </summary>
    public static class BIConn
    {
        public static string DBConnectString { get { return ConfigurationManager.ConnectionStrings["Lanmenex_bi"].ConnectionString; } }
    }
}
