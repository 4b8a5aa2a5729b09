/*
 * Column names of a view of route lines with details. Each nested class holds its name in NAME,
 * equal to the class name. This view shares twelve names with
 * NorvotorPicklistsAndProposalsWithoutRouteViewDefinition. Because the constants are separate,
 * renaming one here leaves the other view's constants unchanged.
 */
namespace Fensanix.Sbo.Garratec.Norvotor.ViewObjects.Definitions.Views
{
    public static class NorvotorRouteLinesWithDetailsViewDefinition
    {
        public static class Columns
        {
            public static class AllocatedFreight
            {
                public const string NAME = "AllocatedFreight";
            }

            public static class Approved
            {
                public const string NAME = "Approved";
            }

            public static class CustomerPO
            {
                public const string NAME = "CustomerPO";
            }

            public static class DeliveryDate
            {
                public const string NAME = "DeliveryDate";
            }

            public static class OrderedQtyPicklistProposal
            {
                public const string NAME = "OrderedQtyPicklistProposal";
            }

            public static class OrderedQtySalesOrder
            {
                public const string NAME = "OrderedQtySalesOrder";
            }

            public static class OrderedWeightPicklistProposal
            {
                public const string NAME = "OrderedWeightPicklistProposal";
            }

            public static class OrderedWeightSalesOrder
            {
                public const string NAME = "OrderedWeightSalesOrder";
            }

            public static class PickListType
            {
                public const string NAME = "PickListType";
            }

            /// <summary>
            /// PickPackRemarks replaces the State column of the pick lists without route view; it
            /// is the only name unique to this view.
            /// </summary>
            public static class PickPackRemarks
            {
                public const string NAME = "PickPackRemarks";
            }

            public static class SalesPerson
            {
                public const string NAME = "SalesPerson";
            }

            public static class ShippingType
            {
                public const string NAME = "ShippingType";
            }

            public static class TotalFreight
            {
                public const string NAME = "TotalFreight";
            }
        }
    }
}
