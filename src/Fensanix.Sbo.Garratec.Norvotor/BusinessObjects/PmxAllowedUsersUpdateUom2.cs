/*
 * Code and Name columns of master table @PMX_MEF_ALUOM2. Program registers this type both as a
 * user table and as a user-defined object with a default form. Both columns are marked as not
 * being user fields and carry SboUserDefinedObjectField(true, true).
 */
using Fensanix.Foundation.Data.Sbo.Attributes;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions;

namespace Fensanix.Sbo.Garratec.Norvotor.BusinessObjects
{
    [SboUserDefinedObject("@PMX_MEF_ALUOM2", "Allowed users update Uom2 qty", CanCreateDefaultForm = true)]
    [SboTableDefinition("@PMX_MEF_ALUOM2", "Allowed users update Uom2 qty", SboUserTableType.Master)]
    public class PmxAllowedUsersUpdateUom2
    {
        [SboColumnDefinition("Code", "Code", SboFieldType.Alpha, IsUserField = false)]
        [SboUserDefinedObjectField(true, true)]
        public string Code { set; get; }

        [SboColumnDefinition("Name", "Name", SboFieldType.Alpha, IsUserField = false)]
        [SboUserDefinedObjectField(true, true)]
        public string Name { set; get; }
    }
}
