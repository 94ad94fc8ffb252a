/*
 * Loads one department's flags from the departments table and decides whether a client may use the
 * department from a given network address. The constructor fills every field with one query, and
 * IsAllowedForNetwork then reads LockToLocalNet from that state. A department whose row was not
 * found or failed to load has every flag false, so it allows any network. When the lock is on,
 * membership of a whitelist group, checked through Employee.IsMemberOfGroup, is tested before the
 * address is compared with a subnet in prefix notation. Equality and hashing both use ID alone.
 */
using System;
using System.Collections;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Data.SqlClient;
using Misadex.DataConn;

namespace Misadex.eReg
{
    [Serializable()]
	public class Department
	{
        private int _ID;
        private string _Description;
        private bool _IsPause;
        private bool _IsInternal;
        private bool _CanDisturbe;
        private bool _AtPhone;
        private bool _LockToLocalNet;

        public int ID { get { return _ID; } set { _ID = value; } }
        public string Description { get { return _Description; } set { _Description = value; } }
        public bool IsPause { get { return _IsPause; } }
        public bool IsInternal { get { return _IsInternal; } }
        public bool CanDisturbe { get { return _CanDisturbe; } }
        public bool AtPhone { get { return _AtPhone; } }
        public bool LockToLocalNet { get { return _LockToLocalNet; } }

        /// <summary>
        /// The parameter shadows the ID property, and _ID is set only from the row read. If no row
        /// matches or a SqlException is logged, the object keeps its defaults: ID 0, Description
        /// null and every flag false.
        /// </summary>
        public Department( int ID )
		{
            string sqlcmdString = 
            @"
SELECT	*
FROM	Misadex_eReg_Departments d 
WHERE	DeptID=@DeptID";
            using ( SqlConnection conn = new SqlConnection ( Connection.DBConnectString ) )
            {
                using ( SqlCommand cmd = new SqlCommand( sqlcmdString, conn ) )
                {
                    cmd.Parameters.AddWithValue( "DeptID", ID );
                    try
                    {
                        conn.Open();
                        SqlDataReader rdr = cmd.ExecuteReader();
                        if ( rdr.Read() )
                        {
                            _ID = (int)rdr["DeptID"];
                            _Description = (string)rdr["Department"];
                            _IsPause = (bool)rdr["IsPause"];
                            _IsInternal = (bool)rdr["IsInternal"];
                            _CanDisturbe = (bool)rdr["CanDisturbe"];
                            _AtPhone = (bool)rdr["AtPhone"];
                            _LockToLocalNet = (bool)rdr["LockToLocalNet"];
                        }
                    }
                    catch ( SqlException ex ) { ErrorLog.Insert( ex ); }
                }
            }
		}

        /// <summary>
        /// Any exception is logged and answered with false, so callers never see a throw from here.
        /// This includes a malformed IP or subnet string rejected by isIpWithinSubnet.
        /// </summary>
        public bool IsAllowedForNetwork( Employee employee, string clientIp, string subnetMask, string whitelistGroup )
        {
            try
            {
                if (!LockToLocalNet )
                {
                    return true;
                }
                if (employee.IsMemberOfGroup(whitelistGroup))
                {
                    return true;
                }
                return isIpWithinSubnet( clientIp, subnetMask );
            }
            catch (Exception ex)
            {
                ErrorLog.Insert(ex);
                return false;
            }
        }

        private static bool isIpWithinSubnet( string clientIp, string subnetMask )
        {
            IPAddress ipAddress = IPAddress.Parse( clientIp );

            var lastIndexOfSlash = subnetMask.IndexOf( "/", StringComparison.Ordinal );
            if ( lastIndexOfSlash == -1 )
            {
                throw new NotSupportedException( "Only SubNetMasks with a given prefix length are supported." );
            }

            IPAddress subnetAddress = IPAddress.Parse( subnetMask.Substring( 0, lastIndexOfSlash ) );

            if ( subnetAddress.AddressFamily != ipAddress.AddressFamily )
            {
                return false;
            }

            var prefixLength = int.Parse( subnetMask.Substring( lastIndexOfSlash + 1 ) );
            // Prefix 0 is answered here because C# masks a 32-bit shift count to five bits.
            // Without this check, uint.MaxValue << 32 would keep every bit instead of clearing
            // them.
            if ( prefixLength == 0 )
            {
                return true;
            }
            if ( prefixLength < 0 )
            {
                throw new NotSupportedException( "A Subnetmask should not be less than 0." );
            }

            switch ( subnetAddress.AddressFamily )
            {
                case AddressFamily.InterNetwork:
                {
                    // Address bytes arrive in network order. Reversing them makes the first octet
                    // the most significant byte of the UInt32 on a little-endian host.
                    var subNetIp = BitConverter.ToUInt32( subnetAddress.GetAddressBytes().Reverse().ToArray(), 0 );
                    var ip = BitConverter.ToUInt32( ipAddress.GetAddressBytes().Reverse().ToArray(), 0 );

                    var prefix = uint.MaxValue << ( 32 - prefixLength );
                    return ( subNetIp & prefix ) == ( ip & prefix );
                }

                case AddressFamily.InterNetworkV6:
                {
                    // After reversal, BitArray index 127 holds the top bit of the first address
                    // byte, so the loop walks down from the most significant bit. A /64 prefix
                    // compares indices 127 down to 64.
                    var subNetIp = new BitArray( subnetAddress.GetAddressBytes().Reverse().ToArray() );
                    var ip = new BitArray( ipAddress.GetAddressBytes().Reverse().ToArray() );
        
                    var length = ip.Length;
                    if ( subNetIp.Length != ip.Length )
                    {
                        throw new ArgumentException( "Length of IP Address and Subnet Mask do not match." );
                    }

                    for ( var i = length - 1; i >= length - prefixLength; i-- )
                    {
                        if ( ip[i] != subNetIp[i] )
                        {
                            return false;
                        }
                    }
                    return true;
                }
                default:
                {
                    throw new NotSupportedException( "Only IPv4 and IPv6 address families are supported." );
                }
            }
        }

        public override string ToString()
        {
            return Description;
        }

        /// <summary>
        /// Equality is by ID alone. A null or non-Department argument is not equal.
        /// </summary>
        public override bool Equals( object obj )
        {
            try
            {
                Department dep = obj as Department;
                return dep != null && ID == dep.ID;
            }
            catch
            {
                throw new Exception( "Struct: 'Department' cannot be compared with other objects" );
            }
        }

        public override int GetHashCode()
        {
            return ID;
        }
    }
}
