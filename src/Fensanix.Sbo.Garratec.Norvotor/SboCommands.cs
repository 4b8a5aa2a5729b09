/*
 * Builds SQL text for the robot's reads: sales orders to turn into proposals or to close, a mail
 * report, the highest logged run number, open proposals with no picklist, and the warehouses on an
 * order's lines. Each method takes a fresh query builder from the given DbTool, appends keyword
 * constants and names, and returns the finished string for the caller to run. Integer arguments
 * are written straight into the text.
 */
using System.Linq;

using Fensanix.Foundation.Data.DbClient;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions;
using Fensanix.Sbo.Garratec.Norvotor.BusinessObjects;
using Fensanix.Sbo.Garratec.Norvotor.BusinessObjects.Definitions.Tables;

namespace Fensanix.Sbo.Garratec.Norvotor
{
    public static class SboCommands
    {
        /// <summary>
        /// Clause constants after SELECT start with a CRLF and a space, so each clause starts its
        /// own line of the generated SQL.
        /// </summary>
        private const string SELECT = "SELECT ";
        private const string SELECT_ALL = "SELECT * ";
        private const string SELECT_DISTINCT = "SELECT DISTINCT ";
        private const string FROM = "\r\n FROM ";
        private const string WHERE = "\r\n WHERE ";
        private const string ON = "\r\n ON ";
        private const string ORDER_BY = "\r\n ORDER BY ";

        public static string GetSalesOrdersForCreatingProposals(string viewName, DbTool dbTool)
        {
            var qb = dbTool.GetQueryBuilder();

            qb
                .Append(SELECT).Append("SalesOrderDocEntry")
                .Append(FROM).Append(viewName);

            return qb.ToString();
        }

        public static string GetReportForMail(string viewName, DbTool dbTool)
        {
            var qb = dbTool.GetQueryBuilder();

            qb
                .Append(SELECT_ALL)
                .Append(FROM).Append(viewName)
                .Append(ORDER_BY).Append(qb.AsIdentifier("Item #")).Append(", ").Append(qb.AsIdentifier("Customer Name"));

            return qb.ToString();
        }

        public static string GetSalesOrdersToClose(string viewName, DbTool dbTool)
        {
            var qb = dbTool.GetQueryBuilder();

            qb
                .Append(SELECT).Append("DocEntry").Append(", ").Append("LineNum")
                .Append(FROM).Append(viewName);

            return qb.ToString();
        }

        /// <summary>
        /// Over an empty log table MAX yields NULL, so the caller gets a null scalar rather than a
        /// number until a run has been logged.
        /// </summary>
        public static string GetMaxRobotRunNumberFromLogTable(DbTool dbTool)
        {
            var qb = dbTool.GetQueryBuilder();

            qb
                .Append(SELECT).Append("MAX(RobotRunNumber)")
                .Append(FROM).Append(PmxPickListRobotLogNorvotorTable.NAME);
            
            return qb.ToString();
        }

        /// <summary>
        /// Returns each PMX_PLPH DocEntry once when the header's status is not 'C' and it has a
        /// PMX_PLPL line whose BaseEntry is salesOrder and whose BaseType is
        /// SboLinkDocumentType.Order. The header is also kept only if no PMX_PLLI row under a
        /// PMX_PLHE header with status other than 'C' has that DocEntry as its BaseEntry. For
        /// example, with salesOrder 57, a proposal linked to order 57 is returned until such a row
        /// points at it.
        /// </summary>
        public static string GetProposalsWithoutPicklistsBySalesOrder(DbTool dbTool, int salesOrder)
        {
            var qb = dbTool.GetQueryBuilder();

            qb
                .Append(SELECT_DISTINCT).Append(qb.AsIdentifier("PMX_PLPH", "DocEntry"))
                .Append(FROM).Append("PMX_PLPH").Append(" JOIN ").Append("PMX_PLPL")
                .Append(ON).Append(qb.AsIdentifier("PMX_PLPH", "DocEntry")).Append(" = ").Append(qb.AsIdentifier("PMX_PLPL", "DocEntry"))
                .Append(WHERE).Append(qb.AsIdentifier("PMX_PLPL", "BaseEntry")).Append(" = ").Append(salesOrder).Append(@" AND ").Append(qb.AsIdentifier("PMX_PLPL", "BaseType")).Append(" = ").Append((int)SboLinkDocumentType.Order).Append(@" AND ").Append(qb.AsIdentifier("PMX_PLPH", "DocStatus")).Append(" != ").Append(qb.AsString('C'))
                .Append("\r\n AND NOT EXISTS (")
                .Append("\r\n SELECT ").Append("1")
                .Append(FROM).Append("PMX_PLHE").Append(" JOIN ").Append("PMX_PLLI")
                .Append(ON).Append(qb.AsIdentifier("PMX_PLHE", "DocEntry")).Append(" = ").Append(qb.AsIdentifier("PMX_PLLI", "DocEntry"))
                .Append(WHERE).Append(qb.AsIdentifier("PMX_PLHE", "DocStatus")).Append(" != ").Append(qb.AsString('C')).Append(" AND ").Append(qb.AsIdentifier("PMX_PLLI", "BaseEntry")).Append(" = ").Append(qb.AsIdentifier("PMX_PLPH", "DocEntry"))
                .Append(@")");

            return qb.ToString();
        }

        /// <summary>
        /// Lists each warehouse code on the RDR1 lines of one document once, through DISTINCT.
        /// </summary>
        public static string GetWarehousesFromSalesOrderLinesByDocEntry(DbTool dbTool, int docEntry)
        {
            var qb = dbTool.GetQueryBuilder();

            qb
                .Append(SELECT_DISTINCT).Append("WhsCode")
                .Append(FROM).Append("RDR1")
                .Append(WHERE).Append("DocEntry").Append(" = ").Append(docEntry);

            return qb.ToString();

        }
    }
}
