using System.Configuration;

namespace Misadex.DataConn
{
    /// <summary>
    /// The main database: the Misadex_* and EW$* tables. Read from the program's config.
    /// </summary>
    public static class Connection
    {
        public static string DBConnectString { get { return ConfigurationManager.ConnectionStrings["Misadex"].ConnectionString; } }
    }
}
