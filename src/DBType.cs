namespace DBAcess
{
    ///<summary>数据库类型</summary>
    public enum DBType
    {
        /// <summary>Access</summary>
        Access,
        /// <summary>SQL 服务</summary>
        SQL,
        /// <summary>DB2 服务</summary>
        DB2,
        /// <summary>Oracle 服务</summary>
        Oracle,
        /// <summary>MySQL</summary>
        MySQL,
        /// <summary>其它OleDBSupported</summary>
        OleDBSupported
    }
}
