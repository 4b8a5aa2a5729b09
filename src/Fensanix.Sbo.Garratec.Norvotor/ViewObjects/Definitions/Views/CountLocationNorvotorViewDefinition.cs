/*
 * Column names of a count location view, kept as constants so that code refers to them without
 * retyping strings. Each nested class holds its column name in NAME, which is always equal to the
 * class name. The sixteen classes are listed in ordinal order of their names.
 */
namespace Fensanix.Sbo.Garratec.Norvotor.ViewObjects.Definitions.Views
{
    public static class CountLocationNorvotorViewDefinition
    {
        public static class Columns
        {
            public static class Bundle
            {
                public const string NAME = "Bundle";
            }

            public static class ItemCode
            {
                public const string NAME = "ItemCode";
            }

            public static class ItemName
            {
                public const string NAME = "ItemName";
            }

            public static class Length
            {
                public const string NAME = "Length";
            }

            public static class LocationCode
            {
                public const string NAME = "LocationCode";
            }

            public static class OriginalItemCode
            {
                public const string NAME = "OriginalItemCode";
            }

            /// <summary>
            /// OriginalQuantity and OriginalQuantityUom2 are two distinct columns, as are
            /// TotalInventoryQuantity and TotalCountedInventoryQuantity, and TotalPcs and
            /// TotalCountedPcs, so readers must pick the exact constant.
            /// </summary>
            public static class OriginalQuantity
            {
                public const string NAME = "OriginalQuantity";
            }

            public static class OriginalQuantityUom2
            {
                public const string NAME = "OriginalQuantityUom2";
            }

            public static class Pcs
            {
                public const string NAME = "Pcs";
            }

            public static class PcsPerBundle
            {
                public const string NAME = "PcsPerBundle";
            }

            /// <summary>
            /// This is the only all-capitals name in the set; the constant preserves that spelling
            /// exactly, and it sorts before SboWarehouseCode under ordinal comparison.
            /// </summary>
            public static class SSCC
            {
                public const string NAME = "SSCC";
            }

            public static class SboWarehouseCode
            {
                public const string NAME = "SboWarehouseCode";
            }

            public static class TotalCountedInventoryQuantity
            {
                public const string NAME = "TotalCountedInventoryQuantity";
            }

            public static class TotalCountedPcs
            {
                public const string NAME = "TotalCountedPcs";
            }

            public static class TotalInventoryQuantity
            {
                public const string NAME = "TotalInventoryQuantity";
            }

            public static class TotalPcs
            {
                public const string NAME = "TotalPcs";
            }
        }
    }
}
