/*
 * Maps a UserDescription choice to the text placed in a SQL select list and to the column name
 * used to read it back.
 */
namespace Misadex.eReg
{
    public struct UserDescriptionConv
    {
        public UserDescription Desc;

        public string Sql
        {
            get
            {
                switch ( Desc )
                {
                    case UserDescription.UID: return "UID";
                    case UserDescription.UserID: return "UserID";
                    case UserDescription.FirstName: return "FirstName";
                    case UserDescription.LastName: return "LastName";
                    // The alias lets callers read the combined, right-trimmed name through Field
                    // as FullName.
                    case UserDescription.FullName: return "RTRIM(FirstName+' '+LastName) FullName";
                    case UserDescription.NickName: return "NickName";
                    // Values not listed give an empty string for both Sql and Field.
                    default: return "";
                }
            }
        }
        public string Field
        {
            get
            {
                return Desc == UserDescription.FullName ? "FullName" : Sql;
            }
        }
        public UserDescriptionConv( UserDescription Desc )
        {
            this.Desc = Desc;
        }
    }
}
