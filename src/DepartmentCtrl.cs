/*
 * Wraps a department that must exist in the departments table and lists its users as web list
 * items. The constructor first confirms the ID and only then builds Info, which stays null when no
 * row matches or the query fails. UsersInDept reads Info.ID, so it relies on the constructor
 * having found the department.
 */
using System.Data.SqlClient;
using System.Web.UI.WebControls;
using Misadex.DataConn;

namespace Misadex.eReg
{   
	public class DepartmentCtrl
	{
        private Department _Info;
        public Department Info { get { return _Info; } }
        
        public DepartmentCtrl( int DeptID )
		{
            string sqlcmdString = @"SELECT TOP 1 DeptID FROM Misadex_eReg_departments WHERE DeptID=@DeptID";
            using ( SqlConnection conn = new SqlConnection( Connection.DBConnectString ) )
            {
                using ( SqlCommand cmd = new SqlCommand( sqlcmdString, conn ) )
                {
                    cmd.Parameters.AddWithValue( "@DeptID", DeptID );
                    try
                    {
                        conn.Open();
                        SqlDataReader rdr = cmd.ExecuteReader( System.Data.CommandBehavior.SingleRow );
                        if ( rdr.Read() )
                        {
                            _Info = new Department( (int)rdr["DeptID"] );
                        }
                    }
                    catch ( SqlException ex ) { ErrorLog.Insert( ex ); }
                }
            }
		}
        public ListItem[] UsersInDept( UserDescription Desc )
        {
            ListItemCollection coll = new ListItemCollection();
            // Sql is what goes into the select list and Field is the column name read back. They
            // differ only for FullName, where an aliased expression is selected and read as
            // FullName.
            string descField = new UserDescriptionConv( Desc ).Field;
            string descSql = new UserDescriptionConv( Desc ).Sql;
            string sqlcmdString = string.Format
                (
                    "SELECT {0}, WindowsUser FROM Misadex_Users u INNER JOIN Misadex_eReg_UserState s ON u.UID = s.UID WHERE DeptID=@DeptID", 
                           descSql
                );
            using (SqlConnection conn = new SqlConnection( Connection.DBConnectString ))
            {
                using (SqlCommand cmd = new SqlCommand( sqlcmdString, conn ))
                {
                    cmd.Parameters.AddWithValue( "@DeptID", Info.ID );
                    try
                    {
                        conn.Open();
                        SqlDataReader rdr = cmd.ExecuteReader();
                        while ( rdr.Read() )
                        {
                            // Each item shows the chosen description as its text and carries the
                            // Windows user name as its value.
                            coll.Add( new ListItem( (string)rdr[descField], (string)rdr["WindowsUser"] ) );
                        }
                    }
                    catch ( SqlException ex ) { ErrorLog.Insert( ex ); }
                }
            }
            // After a logged SqlException, the items read so far are still returned, possibly
            // none.
            ListItem[] arr = new ListItem[coll.Count];
            coll.CopyTo( arr, 0 );
            return arr;
        }
	}
}
