namespace Misadex.eReg
{
    // This enum defines valid user descriptions that can be find in the User Table
    public enum UserDescription { UID, UserID, FirstName, LastName, FullName, NickName };
}
