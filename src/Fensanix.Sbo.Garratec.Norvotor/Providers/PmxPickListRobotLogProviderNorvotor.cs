/*
 * Writes robot run entries to a log table: each LogData call fills one new business object from
 * its arguments and passes it to AddBO, so one call gives one log record. The connection can be
 * passed to the constructor or left to the base provider.
 */
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Data.Sbo.Providers.Generics;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Sbo.Garratec.Norvotor.BusinessObjects;
using System.Reflection;

namespace Fensanix.Sbo.Garratec.Norvotor.Providers
{
    public class PmxPickListRobotLogProviderNorvotor : PmxDataInternalKeyProvider<PmxPickListRobotLogNorvotor>
    {
        private static readonly ILog s_log = LogProvider.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public PmxPickListRobotLogProviderNorvotor() { }
        public PmxPickListRobotLogProviderNorvotor(PmxDbConnection conn) { Connection = conn; }

        public void LogData(string baseType, int baseEntry, int? baseLine, string message,
            PmxDocumentStatus docStatus, int robotRunNumber, string runType)
        {
            // The business object comes from the provider and is disposed when the block ends,
            // after AddBO has taken it.
            using (var robotLog = this.GetNewBO())
            {
                robotLog.BaseType = baseType;
                robotLog.BaseEntry = baseEntry;
                robotLog.BaseLine = baseLine;
                robotLog.Message = message;
                robotLog.DocStatus = docStatus;
                robotLog.RobotRunNumber = robotRunNumber;
                robotLog.RunType = runType;
                AddBO(robotLog);
            }
        }
    }
}
