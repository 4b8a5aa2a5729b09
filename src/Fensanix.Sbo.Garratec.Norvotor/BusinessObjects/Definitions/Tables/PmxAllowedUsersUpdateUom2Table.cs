/*
 * Name and description of master user table @PMX_MEF_ALUOM2. The same two strings are repeated as
 * literals in the attributes of PmxAllowedUsersUpdateUom2, so a change here must be made there
 * too.
 */
using Fensanix.Foundation.Data.Sbo.Attributes;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions.Tables;

namespace Fensanix.Sbo.Garratec.Norvotor.BusinessObjects.Definitions.Tables
{
    /// <summary>
    /// Table for the allowed users to update Uom2 qty.
    /// </summary>
    [SboCertificationDocGenColumnDescr(typeof(SboUserTableMasterDataColumns))]
    public static class PmxAllowedUsersUpdateUom2Table
    {
        public const string NAME = "@PMX_MEF_ALUOM2";
        public const string DESCR = "Allowed users update Uom2 qty";

        public class Columns: SboUserTableMasterDataColumns
        {
        }   
    }
}
