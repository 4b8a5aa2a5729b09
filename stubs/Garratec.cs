// Stand-in for the warehouse add-on's data layer (Fensanix.Sbo.Garratec.Data.*): its business
// objects and providers over the add-on's tables (PMX_*) and SAP's sales orders (ORDR, RDR1) in the
// stand-in company database, the version updater that installs database objects, and the
// interface by which the host runs a pick list robot extension.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Reflection;
using Fensanix.Foundation.Collections;
using Fensanix.Foundation.Data;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.Attributes;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Data.Sbo.DataObjects;
using Fensanix.Foundation.Data.Sbo.Providers;
using Fensanix.Sbo.Garratec.Data.BusinessObjects;
using Fensanix.Sbo.Garratec.Data.BusinessObjects.Definitions.Tables;
using SAPbobsCOM;

namespace Fensanix.Sbo.Garratec.Data.BusinessObjects.Definitions.Tables
{
    public class PmxLoggingTable
    {
        public class Columns
        {
            public static class InternalKey { public const string NAME = "InternalKey"; }
            public static class BaseType { public const string NAME = "BaseType"; }
            public static class BaseEntry { public const string NAME = "BaseEntry"; }
            public static class BaseLine { public const string NAME = "BaseLine"; }
            public static class Message { public const string NAME = "Message"; }
        }
    }

    public class PmxShippingTypeTable
    {
        public class Columns
        {
        }
    }
}

namespace Fensanix.Sbo.Garratec.Data.BusinessObjects
{
    /// <summary>A log line about a document (line) of the add-on.</summary>
    public class PmxLogging : PmxBusinessObject
    {
        [SboColumnDefinition(PmxLoggingTable.Columns.InternalKey.NAME)]
        public int InternalKey { get; set; }

        [SboColumnDefinition(PmxLoggingTable.Columns.BaseType.NAME)]
        public string BaseType { get; set; }

        [SboColumnDefinition(PmxLoggingTable.Columns.BaseEntry.NAME)]
        public int BaseEntry { get; set; }

        [SboColumnDefinition(PmxLoggingTable.Columns.BaseLine.NAME)]
        public int? BaseLine { get; set; }

        [SboColumnDefinition(PmxLoggingTable.Columns.Message.NAME)]
        public string Message { get; set; }
    }

    public class PmxSalesOrder : PmxBusinessObject
    {
        public int DocEntry { get; set; }
        public List<PmxSalesOrderLine> Lines { get; } = new List<PmxSalesOrderLine>();
    }

    public class PmxSalesOrderLine
    {
        public int LineNum { get; set; }
        public Document_Lines SboObject { get; } = new Document_Lines();
    }

    public class PmxPickListProposal : PmxBusinessObject
    {
        public int DocEntry { get; set; }
        public PmxDocumentStatus DocStatus { get; set; }
    }
}

namespace Fensanix.Sbo.Garratec.Data.Generators.PickListRobot
{
    /// <summary>An extension that the host runs as the pick list robot.</summary>
    public interface IPickListRobot
    {
        void PerformPickListRobot(string pmxWarehouseCode, string cardCode, PmxDictionary<string, PmxParameterValue> parameters);
    }
}

namespace Fensanix.Sbo.Garratec.Data.Providers
{
    /// <summary>Sales orders (ORDR, RDR1); statuses are SAP's letters O and C.</summary>
    public class PmxSalesOrderProvider : SboProvider
    {
        public PmxSalesOrderProvider(PmxDbConnection connection) { Connection = connection; }

        public PmxSalesOrder GetBO(int docEntry)
        {
            if (Connection.Query("SELECT DocEntry FROM ORDR WHERE DocEntry = @p0", docEntry).Rows.Count == 0) return null;
            var order = new PmxSalesOrder { DocEntry = docEntry };
            foreach (DataRow row in Connection.Query("SELECT LineNum, LineStatus FROM RDR1 WHERE DocEntry = @p0 ORDER BY LineNum", docEntry).Rows)
            {
                var line = new PmxSalesOrderLine { LineNum = Convertor.ConvertToInt32(row["LineNum"]) };
                line.SboObject.LineStatus = (string)row["LineStatus"] == "C" ? BoStatus.bost_Close : BoStatus.bost_Open;
                order.Lines.Add(line);
            }
            return order;
        }

        /// <summary>Closes the order and all its lines.</summary>
        public void CloseBO(PmxSalesOrder order)
        {
            Connection.Execute("UPDATE ORDR SET DocStatus = 'C' WHERE DocEntry = @p0", order.DocEntry);
            Connection.Execute("UPDATE RDR1 SET LineStatus = 'C' WHERE DocEntry = @p0", order.DocEntry);
        }

        /// <summary>Writes the lines' statuses unless onlyHeader; reads the order again when reload.</summary>
        public void UpdateBO(PmxSalesOrder order, bool onlyHeader, bool reload)
        {
            if (!onlyHeader)
            {
                foreach (var line in order.Lines)
                {
                    Connection.Execute("UPDATE RDR1 SET LineStatus = @p0 WHERE DocEntry = @p1 AND LineNum = @p2",
                        line.SboObject.LineStatus == BoStatus.bost_Close ? "C" : "O", order.DocEntry, line.LineNum);
                }
            }
            if (reload)
            {
                order.Lines.Clear();
                order.Lines.AddRange(GetBO(order.DocEntry).Lines);
            }
        }
    }

    /// <summary>Pick list proposals (PMX_PLPH, PMX_PLPL) on sales orders.</summary>
    public class PmxPickListProposalProvider : SboProvider
    {
        public PmxPickListProposalProvider(PmxDbConnection connection) { Connection = connection; }

        public PmxPickListProposal GetBO(int docEntry)
        {
            var rows = Connection.Query("SELECT DocStatus FROM PMX_PLPH WHERE DocEntry = @p0", docEntry).Rows;
            return rows.Count == 0 ? null : new PmxPickListProposal
            {
                DocEntry = docEntry,
                DocStatus = (PmxDocumentStatus)new Foundation.Data.Sbo.BusinessObjects.Convertors.PmxDocumentStatusConvertor().FromDatabase(rows[0]["DocStatus"]),
            };
        }

        /// <summary>
        /// For each sales order: closes its open proposals that have no open pick list and whose order lines are all
        /// closed, then proposes, for each open line in the warehouse, the open quantity that no open proposal or pick
        /// list holds yet. Returns the new proposals' DocEntries.
        /// </summary>
        public Collection<int> GeneratePickListProposalsForSalesOrders(Collection<DocumentRef> documents, string sboWhsCode,
            string pickListType, string destStorLocCode, int? priority)
        {
            var newProposals = new Collection<int>();
            foreach (var document in documents)
            {
                Connection.Execute(@"UPDATE PMX_PLPH SET DocStatus = 'C' WHERE DocStatus <> 'C'
                    AND EXISTS (SELECT 1 FROM PMX_PLPL WHERE PMX_PLPL.DocEntry = PMX_PLPH.DocEntry AND PMX_PLPL.BaseType = @p1 AND PMX_PLPL.BaseEntry = @p0)
                    AND NOT EXISTS (SELECT 1 FROM PMX_PLLI JOIN PMX_PLHE ON PMX_PLHE.DocEntry = PMX_PLLI.DocEntry
                        WHERE PMX_PLHE.DocStatus <> 'C' AND PMX_PLLI.BaseEntry = PMX_PLPH.DocEntry)
                    AND NOT EXISTS (SELECT 1 FROM PMX_PLPL JOIN RDR1 ON RDR1.DocEntry = PMX_PLPL.BaseEntry AND RDR1.LineNum = PMX_PLPL.BaseLine
                        WHERE PMX_PLPL.DocEntry = PMX_PLPH.DocEntry AND PMX_PLPL.BaseType = @p1 AND RDR1.LineStatus <> 'C')",
                    document.DocEntry, (int)document.ObjectType);

                var openQuantities = Connection.Query(@"SELECT RDR1.LineNum, RDR1.ItemCode, RDR1.OpenQty - IFNULL((SELECT SUM(PMX_PLPL.Quantity) FROM PMX_PLPL
                        JOIN PMX_PLPH ON PMX_PLPH.DocEntry = PMX_PLPL.DocEntry
                        WHERE PMX_PLPL.BaseType = @p2 AND PMX_PLPL.BaseEntry = RDR1.DocEntry AND PMX_PLPL.BaseLine = RDR1.LineNum
                        AND (PMX_PLPH.DocStatus <> 'C' OR EXISTS (SELECT 1 FROM PMX_PLLI JOIN PMX_PLHE ON PMX_PLHE.DocEntry = PMX_PLLI.DocEntry
                            WHERE PMX_PLHE.DocStatus <> 'C' AND PMX_PLLI.BaseEntry = PMX_PLPL.DocEntry AND PMX_PLLI.BaseLine = PMX_PLPL.LineNum))), 0) AS Remaining
                    FROM RDR1 JOIN ORDR ON ORDR.DocEntry = RDR1.DocEntry
                    WHERE RDR1.DocEntry = @p0 AND RDR1.WhsCode = @p1 AND RDR1.LineStatus = 'O' AND ORDR.DocStatus = 'O'
                    ORDER BY RDR1.LineNum", document.DocEntry, sboWhsCode, (int)document.ObjectType)
                    .Rows.Cast<DataRow>().Where(r => Convert.ToDouble(r["Remaining"]) > 0).ToList();
                if (openQuantities.Count == 0) continue;

                var docEntry = Convertor.ConvertToInt32(Connection.ExecuteScalar("SELECT IFNULL(MAX(DocEntry), 0) + 1 FROM PMX_PLPH"));
                Connection.Execute("INSERT INTO PMX_PLPH (DocEntry, DocStatus, PickListType, DestStorLocCode, Priority) VALUES (@p0, 'O', @p1, @p2, @p3)",
                    docEntry, pickListType, destStorLocCode, priority);
                for (int i = 0; i < openQuantities.Count; i++)
                {
                    Connection.Execute("INSERT INTO PMX_PLPL (DocEntry, LineNum, BaseType, BaseEntry, BaseLine, ItemCode, Quantity) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                        docEntry, i, (int)document.ObjectType, document.DocEntry, openQuantities[i]["LineNum"], openQuantities[i]["ItemCode"], openQuantities[i]["Remaining"]);
                }
                newProposals.Add(docEntry);
            }
            return newProposals;
        }
    }

    /// <summary>Installs database objects: user tables, user-defined objects, extensions and their parameters.</summary>
    public class PmxDbVersionUpdaterProvider : SboProvider
    {
        public PmxDbVersionUpdaterProvider(PmxDbConnection connection) { Connection = connection; }

        /// <summary>Creates the user table of the type's SboTableDefinition (OUTB) with its mapped columns.</summary>
        public void AddUpdateUserDefinedTable(Type type)
        {
            var definition = type.GetCustomAttribute<SboTableDefinitionAttribute>();
            var columns = type.GetProperties().Select(p => p.GetCustomAttribute<SboColumnDefinitionAttribute>()).Where(c => c != null)
                .Select(c => "\"" + (c.IsUserField ? "U_" : "") + c.Name + "\" NVARCHAR(" + c.Size + ")" + (c.Name == "Code" && !c.IsUserField ? " PRIMARY KEY" : ""));
            Connection.Execute(string.Format("CREATE TABLE IF NOT EXISTS \"{0}\" ({1})", definition.Name, string.Join(", ", columns)));
            Connection.Execute("INSERT OR REPLACE INTO OUTB (TableName, Descr, ObjectType) VALUES (@p0, @p1, @p2)",
                definition.Name.TrimStart('@'), definition.Description, (int)definition.TableType);
        }

        /// <summary>Registers the type's SboUserDefinedObject (OUDO) with its find and form columns.</summary>
        public void AddUpdateUserDefinedObject(Type type)
        {
            var definition = type.GetCustomAttribute<SboUserDefinedObjectAttribute>();
            var fields = type.GetProperties()
                .Select(p => new { Column = p.GetCustomAttribute<SboColumnDefinitionAttribute>(), Field = p.GetCustomAttribute<SboUserDefinedObjectFieldAttribute>() })
                .Where(f => f.Column != null && f.Field != null).ToList();
            var code = definition.TableName.TrimStart('@');
            Connection.Execute("INSERT OR REPLACE INTO OUDO (Code, Name, TableName, CanDefForm, FindColumns, FormColumns) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                code, definition.Name, code, definition.CanCreateDefaultForm ? "Y" : "N",
                string.Join(",", fields.Where(f => f.Field.CanFind).Select(f => f.Column.Name)),
                string.Join(",", fields.Where(f => f.Field.InDefaultForm).Select(f => f.Column.Name)));
        }

        /// <summary>Registers an extension: the class that the host loads for it and its parameter group.</summary>
        public void AddUpdateExtension(string code, string name, Type extensionType, string parameterGroupCode)
        {
            Connection.Execute("INSERT OR REPLACE INTO PMX_EXTE (Code, Name, ClassName, AssemblyName, ParameterGroupCode) VALUES (@p0, @p1, @p2, @p3, @p4)",
                code, name, extensionType.FullName, extensionType.Assembly.GetName().Name, parameterGroupCode);
        }

        /// <summary>Adds a parameter of an extension, or updates it while keeping the value set on it.</summary>
        public void AddUpdateExtensionParameter(string code, string name, string extensionCode, string convertorCode, string defaultValue,
            string generalParameterCode, int sequence, string parameterCode)
        {
            Connection.Execute(@"INSERT INTO PMX_EXPA (Code, Name, ExtensionCode, ConvertorCode, DefaultValue, GeneralParameterCode, Sequence, ParameterCode)
                VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)
                ON CONFLICT (Code) DO UPDATE SET Name = excluded.Name, ExtensionCode = excluded.ExtensionCode, ConvertorCode = excluded.ConvertorCode,
                DefaultValue = excluded.DefaultValue, GeneralParameterCode = excluded.GeneralParameterCode, Sequence = excluded.Sequence, ParameterCode = excluded.ParameterCode",
                code, name, extensionCode, convertorCode, defaultValue, generalParameterCode, sequence, parameterCode);
        }
    }
}
