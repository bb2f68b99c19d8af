// Stand-in for SQL Server's dialect on MariaDB: rewrites, just before a statement runs, the T-SQL
// forms that the program's SQL uses and MariaDB (in sql_mode MSSQL) does not take. It knows only
// those forms; everything else passes unchanged.
using System.Text.RegularExpressions;

namespace SqlServer
{
    public static class TSqlRewriter
    {
        private const RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        private static readonly Regex SysDatabases = new Regex(@"\bFROM\s+sys\.databases\s+WHERE\s+Name\s*=", Opt);
        private static readonly Regex AutoClose = new Regex(@"^\s*ALTER\s+DATABASE\s+.*\bSET\s+AUTO_CLOSE\s+(ON|OFF)\s*;?\s*$", Opt | RegexOptions.Singleline);
        private static readonly Regex Dbo = new Regex(@"\[dbo\]\.|\bdbo\.", Opt);
        private static readonly Regex InsertNoInto = new Regex(@"^(\s*)INSERT\s+(?!INTO\b)", Opt);
        private static readonly Regex Clustered = new Regex(@"\b(PRIMARY\s+KEY|UNIQUE)\s+(NON)?CLUSTERED\b", Opt);
        private static readonly Regex BracketType = new Regex(@"\[(int|bigint|smallint|tinyint|bit|varchar|nvarchar|char|nchar|text|ntext|datetime|date|float|real|money|decimal|numeric)\]", Opt);
        private static readonly Regex UpdateFrom = new Regex(@"^\s*UPDATE\s+(\S+)\s+SET\s+(.*?)\s+FROM\s+\1\s+AS\s+(\w+)\s+(.*?)\s*\bWHERE\b(.*)$", Opt | RegexOptions.Singleline);
        private static readonly Regex Functions = new Regex(@"\b(IIF|CHARINDEX|LEN)\s*\(", Opt);
        private static readonly Regex BitType = new Regex(@"\[bit\]", Opt);
        private static readonly Regex Top = new Regex(@"^(\s*SELECT\s+(DISTINCT\s+)?)TOP\s*\(?\s*(\d+)\s*\)?\s+", Opt);

        private static readonly System.Collections.Generic.Dictionary<string, string> FunctionNames =
            new System.Collections.Generic.Dictionary<string, string> { { "IIF", "IF" }, { "CHARINDEX", "LOCATE" }, { "LEN", "CHAR_LENGTH" } };

        public static string Rewrite(string sql)
        {
            if (string.IsNullOrEmpty(sql))
                return sql;

            // The database catalog and an option MariaDB does not have.
            sql = SysDatabases.Replace(sql, "FROM information_schema.SCHEMATA WHERE SCHEMA_NAME =");
            if (AutoClose.IsMatch(sql))
                return "DO 0";

            // Object names of the dbo schema, INSERT without INTO, and table options.
            sql = Dbo.Replace(sql, "");
            sql = InsertNoInto.Replace(sql, "$1INSERT INTO ");
            sql = Clustered.Replace(sql, "$1");

            // Type names written in brackets are identifiers in MariaDB.
            // bit becomes tinyint(1), which reads back as bool as SQL Server's bit does.
            if (Regex.IsMatch(sql, @"^\s*(CREATE|ALTER)\s+TABLE\b", Opt))
                sql = BracketType.Replace(BitType.Replace(sql, "tinyint(1)"), "$1");

            // UPDATE t SET ... FROM t AS a JOIN ... WHERE ... updates t through its alias: MariaDB
            // writes the joins before SET.
            sql = UpdateFrom.Replace(sql, "UPDATE $1 AS $3 $4 SET $2 WHERE$5");

            // IIF, CHARINDEX (same arguments as LOCATE) and LEN under MariaDB's names.
            sql = Functions.Replace(sql, m => FunctionNames[m.Groups[1].Value.ToUpperInvariant()] + "(");

            // SELECT TOP n ... becomes SELECT ... LIMIT n.
            Match top = Top.Match(sql);
            if (top.Success)
                sql = top.Groups[1].Value + sql.Substring(top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[3].Value;

            return sql;
        }
    }
}
