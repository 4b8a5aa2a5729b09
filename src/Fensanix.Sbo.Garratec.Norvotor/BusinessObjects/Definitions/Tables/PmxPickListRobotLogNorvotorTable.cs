/*
 * Extends the logging table definition with the table name PMX_M_PRLO and three extra column names
 * that PmxPickListRobotLogNorvotor maps. Program derives the table script file name,
 * PMX_M_PRLO.sql, from NAME.
 */
using Fensanix.Sbo.Garratec.Data.BusinessObjects.Definitions.Tables;

namespace Fensanix.Sbo.Garratec.Norvotor.BusinessObjects.Definitions.Tables
{
    public class PmxPickListRobotLogNorvotorTable : PmxLoggingTable
    {
        public const string NAME = "PMX_M_PRLO";

        public class Columns: PmxLoggingTable.Columns
        {
            public static class DocStatus
            {
                public const string NAME = "DocStatus";
            }

            public static class RobotRunNumber
            {
                public const string NAME = "RobotRunNumber";
            }

            public static class RunType
            {
                public const string NAME = "RunType";
            }
        }
    }
}
