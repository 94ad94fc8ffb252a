/*
 * Describes one registration a user can perform and writes it as a row of the user state log.
 * Actions chain through NextAction: executing one inserts its row and then executes the next, and
 * ToString joins their descriptions. Every instance gets a new Guid, which alone decides equality.
 */
using System;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.Web;
using Misadex.DataConn;

namespace Misadex.eReg
{
    [Serializable()]
    public class RegAction
    {
        public int UID;
        public int ID;
        public int Value;
        public string Description;
        public RegAction NextAction;
        public Guid Ident;

        // The class holds the actions of users and the methods to save these into the database.
        public RegAction( int UID, int ID, int Value, string Description, RegAction NextAction )
        {
            // A new Guid is made per instance, so two actions built with identical values are
            // still unequal.
            Ident = Guid.NewGuid();
            this.UID = UID;
            this.ID = ID;
            this.Value = Value;
            this.Description = Description;
            this.NextAction = NextAction;
        }

        public void Execute()
        {
            Execute( DateTime.Now );
        }
        public void Execute(string statusText)
        {
            Execute(DateTime.Now, statusText);
        }

        public void Execute( DateTime Spectime )
        {
            Execute(Spectime, string.Empty);
        }
        
        /// <summary>
        /// A SqlException is logged and swallowed, so the next action still runs after a failed
        /// insert.
        /// </summary>
        public void Execute(DateTime SpecTime, string statusText)
        {
            string sqlCmdString =
            @"INSERT INTO Misadex_eReg_UserStateLog (UID, RegAction, RegValue, RegTime, StatusText)
VALUES (@UID, @RegAction, @RegValue, @RegTime, @StatusText)";
            using ( SqlConnection conn = new SqlConnection( Connection.DBConnectString ) )
            {
                using ( SqlCommand cmd = new SqlCommand( sqlCmdString, conn ) )
                {
                    cmd.Parameters.AddWithValue( "@UID", UID );
                    cmd.Parameters.AddWithValue( "@RegAction", ID );
                    cmd.Parameters.AddWithValue( "@RegValue", Value );
                    cmd.Parameters.AddWithValue( "@RegTime", SpecTime );
                    cmd.Parameters.AddWithValue("@StatusText", statusText);
                    try
                    {
                        conn.Open();
                        cmd.ExecuteNonQuery();
                    }
                    catch ( SqlException ex ) { ErrorLog.Insert( ex ); }
                }
            }
            // The follow-up is stamped with the current time rather than SpecTime, but it gets the
            // same status text.
            if ( NextAction != null ) NextAction.Execute(statusText);
        }
        public override string ToString()
        {
            // For a check-in chain built by Employee this gives "Check in Sales; Sales".
            return NextAction == null ? Description : Description + "; " + NextAction.ToString();
        }
        public override int GetHashCode()
        {
            // Hashing uses ID while Equals uses Ident, so different actions with the same ID share
            // a hash bucket but stay unequal.
            return ID;
        }
        public override bool Equals( object obj )
        {
            try
            {
                RegAction act = obj as RegAction;
                return act != null && this.Ident.Equals( act.Ident );
            }
            catch
            {
                throw new Exception( "Class: 'RegAction' cannot be compared with other objects" );
            }
        }
    }
}
