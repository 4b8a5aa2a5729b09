/*
 * Column names of an open routes view, each held in NAME of a nested class with the same name. The
 * five names are listed in ordinal order.
 */
namespace Fensanix.Sbo.Garratec.Norvotor.ViewObjects.Definitions.Views
{
    public static class NorvotorOpenRoutesViewDefinition
    {
        public static class Columns
        {
            public static class ContainerStatus
            {
                public const string NAME = "ContainerStatus";
            }

            public static class Description
            {
                public const string NAME = "Description";
            }

            public static class DocEntry
            {
                public const string NAME = "DocEntry";
            }

            /// <summary>
            /// The abbreviated spelling is the stored column name, so use this constant rather than
            /// a retyped form.
            /// </summary>
            public static class NrOfLogUnits
            {
                public const string NAME = "NrOfLogUnits";
            }

            public static class RouteDate
            {
                public const string NAME = "RouteDate";
            }
        }
    }
}
