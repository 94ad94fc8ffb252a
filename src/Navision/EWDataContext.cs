using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace Navision
{
    /// <summary>
    /// LINQ to SQL context on the main database.
    /// </summary>
    public class EWDataContext : DataContext
    {
        public EWDataContext() : base( Misadex.DataConn.Connection.DBConnectString ) { }

        public Table<eRegUserStateLog> eRegUserStateLogs { get { return GetTable<eRegUserStateLog>(); } }
        public Table<Visitlog> Visitlogs { get { return GetTable<Visitlog>(); } }
    }

    [Table( Name = "Misadex_eReg_UserStateLog" )]
    public class eRegUserStateLog
    {
        [Column] public int UID;
        [Column] public int RegValue;
        [Column] public DateTime RegTime;
    }

    /// <summary>
    /// One visit by a seller (Afs) on a date (Dato); shows that an external work day was used.
    /// </summary>
    [Table( Name = "EW$Visitlog" )]
    public class Visitlog
    {
        [Column] public DateTime Dato;
        [Column] public string Afs;
    }
}
