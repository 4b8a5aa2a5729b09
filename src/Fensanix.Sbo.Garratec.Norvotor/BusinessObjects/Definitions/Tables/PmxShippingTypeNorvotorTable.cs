/*
 * Adds one column, ShowInLoadBuilder, to the shipping type table definition. NAME is the stored
 * column name with the U_ prefix. NAME_WITHOUT_U_, together with type Alpha, size 1 and no
 * subtype, is what Program passes when it adds the field to OSHP.
 */
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions;
using Fensanix.Sbo.Garratec.Data.BusinessObjects.Definitions.Tables;

namespace Fensanix.Sbo.Garratec.Norvotor.BusinessObjects.Definitions.Tables
{
    public class PmxShippingTypeNorvotorTable : PmxShippingTypeTable
    {
        public class Columns : PmxShippingTypeTable.Columns
        {
            public static class ShowInLoadBuilder
            {
                public const string NAME = "U_PMX_M_SILB";
                public const string NAME_WITHOUT_U_ = "PMX_M_SILB";
                public const string DESCR = "Show in Load Builder?";
                public const SboFieldType TYPE = SboFieldType.Alpha;
                public const int SIZE = 1;
                public const SboFieldSubType SUB_TYPE = SboFieldSubType.None;
            }
        }
    }
}
