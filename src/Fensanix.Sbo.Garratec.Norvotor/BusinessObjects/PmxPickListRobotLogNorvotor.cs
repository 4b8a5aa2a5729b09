/*
 * Business object for rows of table PMX_M_PRLO, handled by PmxPickListRobotLogProviderNorvotor. It
 * extends PmxLogging with three columns whose names come from PmxPickListRobotLogNorvotorTable, so
 * renaming a column there renames the mapping here.
 */
using Fensanix.Foundation.Data.Sbo.Attributes;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Sbo.Garratec.Data.BusinessObjects;
using Fensanix.Sbo.Garratec.Norvotor.BusinessObjects.Definitions.Tables;
using Fensanix.Sbo.Garratec.Norvotor.Providers;

namespace Fensanix.Sbo.Garratec.Norvotor.BusinessObjects
{
    [SboTableDefinition(PmxPickListRobotLogNorvotorTable.NAME)]
    [SboObjectType(PmxPickListRobotLogNorvotorTable.NAME)]
    [SboBusinessObject(typeof(PmxPickListRobotLogProviderNorvotor), true, PmxBoStyleVersion = 2)]
    public class PmxPickListRobotLogNorvotor : PmxLogging
    {
        /// <summary>
        /// Stored through PmxDocumentStatusConvertor and never null, so every log row must carry a
        /// status.
        /// </summary>
        private PmxDocumentStatus m_docStatus;
        [SboColumnDefinition(PmxPickListRobotLogNorvotorTable.Columns.DocStatus.NAME, CanBeNull = false, SboBOColumnConverterType = typeof(Foundation.Data.Sbo.BusinessObjects.Convertors.PmxDocumentStatusConvertor))]
        public PmxDocumentStatus DocStatus { get { return m_docStatus; } set { m_docStatus = value; } }

        /// <summary>
        /// Required, and excluded from updates by CanBeUpdated = false. RunType is excluded from
        /// updates in the same way, but unlike this column it may be null.
        /// </summary>
        private int m_robotRunNumber;
        [SboColumnDefinition(PmxPickListRobotLogNorvotorTable.Columns.RobotRunNumber.NAME, CanBeUpdated = false, CanBeNull = false)]
        public int RobotRunNumber { get { return m_robotRunNumber; } set { m_robotRunNumber = value; } }

        private string m_runType;
        [SboColumnDefinition(PmxPickListRobotLogNorvotorTable.Columns.RunType.NAME, CanBeUpdated = false, CanBeNull = true)]
        public string RunType { get { return m_runType; } set { m_runType = value; } }
    }
}
