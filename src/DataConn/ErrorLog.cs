using System;
using System.Data.SqlClient;

namespace Misadex.DataConn
{
    /// <summary>
    /// Writes one row per caught exception to the ErrorLog table of the main database. When that
    /// insert fails as well, the same line goes to standard error.
    /// </summary>
    public static class ErrorLog
    {
        public static void Insert( Exception ex )
        {
            Insert( ex, ex.Source );
        }

        public static void Insert( Exception ex, string source )
        {
            DateTime now = DateTime.Now;
            try
            {
                using ( SqlConnection conn = new SqlConnection( Connection.DBConnectString ) )
                using ( SqlCommand cmd = new SqlCommand( "INSERT INTO ErrorLog (LogTime, Source, Message) VALUES (@LogTime, @Source, @Message)", conn ) )
                {
                    cmd.Parameters.AddWithValue( "@LogTime", now );
                    cmd.Parameters.AddWithValue( "@Source", (object)source ?? DBNull.Value );
                    cmd.Parameters.AddWithValue( "@Message", ex.Message );
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
            catch ( Exception )
            {
                Console.Error.WriteLine( "{0:s} {1}: {2}", now, source, ex.Message );
            }
        }
    }
}
