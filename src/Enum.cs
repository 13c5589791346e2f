namespace evleDor
{
    public enum ServerType
    {
        eeCACHE,
        MsSQL,
        MySQL,
        PostgreSQL,
        Ftp
    }

    public enum Order
    {
        ASC = 1,
        DESC
    }
}
