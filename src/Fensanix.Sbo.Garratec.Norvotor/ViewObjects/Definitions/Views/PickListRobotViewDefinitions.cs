/*
 * Column names for two views read by the pick list robot. Both share PickListDocEntry,
 * ProposalDocEntry and SalesOrderDocEntry. The report view adds SalesOrderLineNum, and the
 * proposal view adds SalesOrderDocDueDate.
 */
namespace Fensanix.Sbo.Garratec.Norvotor.ViewObjects.Definitions.Views
{
    public static class PmxNorvotorReportForMail
    {
        public static class Columns
        {
            public static class PickListDocEntry
            {
                public const string NAME = "PickListDocEntry";
            }

            public static class ProposalDocEntry
            {
                public const string NAME = "ProposalDocEntry";
            }

            public static class SalesOrderDocEntry
            {
                public const string NAME = "SalesOrderDocEntry";
            }

            public static class SalesOrderLineNum
            {
                public const string NAME = "SalesOrderLineNum";
            }
        }
    }

    /// <summary>
    /// Program builds the default order-by parameter value from SalesOrderDocDueDate and
    /// SalesOrderDocEntry, so renaming either constant changes what gets registered.
    /// </summary>
    public static class PmxNorvotorSalesOrdersForProposal
    {
        public static class Columns
        {
            public static class PickListDocEntry
            {
                public const string NAME = "PickListDocEntry";
            }

            public static class ProposalDocEntry
            {
                public const string NAME = "ProposalDocEntry";
            }

            public static class SalesOrderDocDueDate
            {
                public const string NAME = "SalesOrderDocDueDate";
            }

            public static class SalesOrderDocEntry
            {
                public const string NAME = "SalesOrderDocEntry";
            }
        }
    }
}
