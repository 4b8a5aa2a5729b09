// Stand-in for the warehouse add-on's parts that the Count locations form uses: items and their
// units, the company, cycle counts and their registrations (PMX_CCRE), user queries and formatted
// searches, SQL helpers and the add-on's GUI data, over the stand-in company database.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using Fensanix.Foundation.Data;
using Fensanix.Foundation.Data.DbClient;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Data.Sbo.Providers;
using Fensanix.Foundation.Data.SqlClient;
using Fensanix.Foundation.SboGui;
using Fensanix.Sbo.Garratec.Data.BusinessObjects;
using Fensanix.Sbo.Garratec.Data.DataObjects;

namespace Fensanix.Foundation.Data.SqlClient
{
    /// <summary>Builds parts of SQL: identifiers in double quotes, values as literals.</summary>
    public static class SqlCommandHelper
    {
        public static string EscapeTableName(string table) => "\"" + table + "\"";

        public static string EscapeColumnName(string column) => "\"" + column + "\"";

        public static string EscapeTableColumnName(string table, string column) => EscapeTableName(table) + "." + EscapeColumnName(column);

        public static string EscapeTableColumnNameWithAlias(string table, string column, string alias) => EscapeTableColumnName(table, column) + " AS " + EscapeColumnName(alias);

        public static void AddTableColumnName(DbQueryBuilder queryBuilder, string table, string column) => queryBuilder.Append(EscapeTableColumnName(table, column));

        public static void AddTableColumnNameWithAs(DbQueryBuilder queryBuilder, string table, string column, string alias) =>
            queryBuilder.Append(EscapeTableColumnNameWithAlias(table, column, alias));

        public static void AddIntQuantityColumnWithName(DbQueryBuilder queryBuilder, string name) => queryBuilder.Append("CAST(0 AS INT) AS " + EscapeColumnName(name));

        public static void AddDoubleZeroColumnWithName(DbQueryBuilder queryBuilder, string name) => queryBuilder.Append("CAST(0 AS FLOAT) AS " + EscapeColumnName(name));

        /// <summary>A value, or a list of values, as SQL literals.</summary>
        public static string FormatAndEscapeColumnValue(object value, CultureInfo cultureInfo)
        {
            if (value is string) return "'" + ((string)value).Replace("'", "''") + "'";
            if (value is DateTime) return "'" + ((DateTime)value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "'";
            if (value is IEnumerable) return string.Join(", ", ((IEnumerable)value).Cast<object>().Select(v => FormatAndEscapeColumnValue(v, cultureInfo)));
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>Values as text for a reader, separated by commas.</summary>
        public static string FormatColumnValue(IEnumerable<string> values, CultureInfo cultureInfo) => string.Join(", ", values);
    }
}

namespace Fensanix.Foundation.Data.Sbo.BusinessObjects
{
    public class SboUserQuery : PmxBusinessObject
    {
        public int InternalKey { get; set; }
        public string Name { get; set; }
    }

    public enum SboFormattedSearchAction { AddDefinition }

    /// <summary>A formatted search: a user query on a field of a form type (CSHS).</summary>
    public class SboFormattedSearch : PmxBusinessObject
    {
        public int IndexID { get; set; }
        public SboFormattedSearchAction ActionType { get; set; }
        public string FormType { get; set; }
        public string ItemID { get; set; }
        public string ColumnID { get; set; }
        public int UserQueryID { get; set; }
    }
}

namespace Fensanix.Foundation.Data.Sbo.Providers
{
    public class SboUserQueryProvider : SboProvider
    {
        public SboUserQueryProvider(PmxDbConnection connection) { Connection = connection; }

        public SboUserQuery GetUserQueryByName(string name)
        {
            var rows = Connection.Query("SELECT IntrnalKey FROM OUQR WHERE QName = @p0", name).Rows;
            return rows.Count == 0 ? null : new SboUserQuery { InternalKey = Convertor.ConvertToInt32(rows[0][0]), Name = name };
        }
    }

    public class SboFormattedSearchProvider : SboProvider
    {
        public SboFormattedSearchProvider(PmxDbConnection connection) { Connection = connection; }

        public SboFormattedSearch GetNewBO() => new SboFormattedSearch();

        /// <summary>The formatted search on a field (and column, or none) of a form type, or null.</summary>
        public SboFormattedSearch GetFormattedSearchIndex(string formType, string itemID, string columnID)
        {
            var rows = Connection.Query("SELECT IndexID, QueryId FROM CSHS WHERE FormID = @p0 AND ItemID = @p1 AND ColID = @p2", formType, itemID, columnID ?? "-1").Rows;
            return rows.Count == 0 ? null : new SboFormattedSearch
            {
                IndexID = Convertor.ConvertToInt32(rows[0]["IndexID"]), ActionType = SboFormattedSearchAction.AddDefinition,
                FormType = formType, ItemID = itemID, ColumnID = columnID, UserQueryID = Convertor.ConvertToInt32(rows[0]["QueryId"]),
            };
        }

        public void AddBO(SboFormattedSearch search)
        {
            search.IndexID = Convertor.ConvertToInt32(Connection.ExecuteScalar("SELECT IFNULL(MAX(IndexID), 0) + 1 FROM CSHS"));
            Connection.Execute("INSERT INTO CSHS (IndexID, FormID, ItemID, ColID, Action, QueryId) VALUES (@p0, @p1, @p2, @p3, 'Q', @p4)",
                search.IndexID, search.FormType, search.ItemID, search.ColumnID ?? "-1", search.UserQueryID);
        }

        public void UpdateBO(SboFormattedSearch search) =>
            Connection.Execute("UPDATE CSHS SET FormID = @p1, ItemID = @p2, ColID = @p3, Action = 'Q', QueryId = @p4 WHERE IndexID = @p0",
                search.IndexID, search.FormType, search.ItemID, search.ColumnID ?? "-1", search.UserQueryID);
    }
}

namespace Fensanix.Sbo.Garratec.Data
{
    /// <summary>The warehouse add-on's SQL helpers.</summary>
    public static class SboCommands
    {
        public enum PackagingUnit { Inventory }

        /// <summary>The barcode of the item in a packaging unit (the inventory unit: OITM.CodeBars).</summary>
        public static void AddBarcodeUsingPackagingUnit(DbQueryBuilder queryBuilder, PackagingUnit packagingUnit, string alias) =>
            SqlCommandHelper.AddTableColumnNameWithAs(queryBuilder, "OITM", "CodeBars", alias);

        public static void AddWhereClauseSearchForBarcode(DbQueryBuilder queryBuilder, string barcode) =>
            queryBuilder.Append(SqlCommandHelper.EscapeTableColumnName("OITM", "CodeBars") + " = " + SqlCommandHelper.FormatAndEscapeColumnValue(barcode, CultureInfo.InvariantCulture));
    }
}

namespace Fensanix.Sbo.Garratec.Data.BusinessObjects
{
    public class PmxOseCompany : PmxBusinessObject
    {
        public string DefaultQualityStatusCodeCycleCounting { get; set; }
    }

    public class PmxOseCompanyInfo
    {
        public string CompanyName { get; set; }
    }

    /// <summary>An item's units: the inventory unit and, for a catch-weight item, a second unit.</summary>
    public class PmxItemInfo
    {
        public string ItemCode { get; set; }
        public string InventoryUom { get; set; }
        public bool IsCatchWeightItem { get; set; }
        public int UomDecimals { get; set; }
        public int Uom2Decimals { get; set; }
    }
}

namespace Fensanix.Sbo.Garratec.Data.DataObjects
{
    /// <summary>A counted quantity of an item in a location, with the stock it differs from.</summary>
    public class CycleCountInventoryItemInfo
    {
        public string ItemCode { get; set; }
        public string ItemDescription { get; set; }
        public string LocationCode { get; set; }
        public string BatchNumber { get; set; }
        public string SecondBatchNumber { get; set; }
        public DateTime? BestBeforeDate { get; set; }
        public string SSCC { get; set; }
        public int? LogisticUnitIdentKey { get; set; }
        public int? ItemTransactionalInfoKey { get; set; }
        public string QualityStatusCode { get; set; }
        public string Uom { get; set; }
        public string Uom2 { get; set; }
        public double CurrentStock { get; set; }
        public double Difference { get; set; }
        public double? CurrentStockUom2 { get; set; }
        public double? DifferenceUom2 { get; set; }
        public PmxItemInfo ItemInfo { get; set; }
    }
}

namespace Fensanix.Sbo.Garratec.Data.Providers
{
    public class PmxOseCompanyProvider : SboProvider
    {
        public PmxOseCompanyProvider(PmxDbConnection connection) { Connection = connection; }

        public PmxOseCompany GetCompany() =>
            new PmxOseCompany { DefaultQualityStatusCodeCycleCounting = Connection.ExecuteScalar("SELECT DefaultQualityStatusCodeCycleCounting FROM PMX_OSCO") as string };

        public PmxOseCompanyInfo GetCompanyInfo() => new PmxOseCompanyInfo { CompanyName = Connection.ExecuteScalar("SELECT CompnyName FROM OADM") as string };
    }

    /// <summary>Item information (OITM), kept once read.</summary>
    public class PmxItemAllConnectionsProvider : SboProvider
    {
        private readonly Dictionary<string, PmxItemInfo> m_cache = new Dictionary<string, PmxItemInfo>();

        public PmxItemAllConnectionsProvider(PmxDbConnection connection) { Connection = connection; }

        public PmxItemInfo GetCachedItemInfo(string itemCode)
        {
            PmxItemInfo info;
            if (m_cache.TryGetValue(itemCode, out info)) return info;
            var rows = Connection.Query("SELECT OITM.InvntryUom, OITM.U_PMX_UOM2, OADM.QtyDec FROM OITM, OADM WHERE OITM.ItemCode = @p0", itemCode).Rows;
            if (rows.Count == 0) throw new ArgumentException("Item not found: " + itemCode);
            info = new PmxItemInfo
            {
                ItemCode = itemCode, InventoryUom = rows[0]["InvntryUom"] as string,
                IsCatchWeightItem = !string.IsNullOrEmpty(rows[0]["U_PMX_UOM2"] as string),
                UomDecimals = Convertor.ConvertToInt32(rows[0]["QtyDec"]), Uom2Decimals = Convertor.ConvertToInt32(rows[0]["QtyDec"]),
            };
            m_cache.Add(itemCode, info);
            return info;
        }

        public Dictionary<string, PmxItemInfo> GetCachedItemInfoInDictionary(Collection<string> itemCodes) => itemCodes.ToDictionary(c => c, GetCachedItemInfo);
    }

    /// <summary>Cycle counts: the counted quantities recorded per item, location, batch, logistic unit and SSCC (PMX_CCRE).</summary>
    public class PmxCycleCountProvider : SboProvider
    {
        public PmxCycleCountProvider(PmxDbConnection connection) { Connection = connection; }

        public static CycleCountInventoryItemInfo CopyCycleCountInventoryItemInfo(CycleCountInventoryItemInfo info) =>
            (CycleCountInventoryItemInfo)typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(info, null);

        public void PerformCountDuringCycleCount(Collection<CycleCountInventoryItemInfo> counts, string locationCode)
        {
            foreach (var count in counts)
            {
                Connection.Execute(@"INSERT INTO PMX_CCRE (ItemCode, StorLocCode, ItemTransactionalInfoKey, LogUnitIdentKey, SSCC, QualityStatusCode,
                    CurrentStock, Difference, CurrentStockUom2, DifferenceUom2) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9)",
                    count.ItemCode, locationCode, count.ItemTransactionalInfoKey, count.LogisticUnitIdentKey, string.IsNullOrEmpty(count.SSCC) ? null : count.SSCC,
                    count.QualityStatusCode, count.CurrentStock, count.Difference, count.CurrentStockUom2, count.DifferenceUom2);
            }
        }
    }

    public class PmxCycleCountRegistrationProvider : SboProvider
    {
        public PmxCycleCountRegistrationProvider(PmxDbConnection connection) { Connection = connection; }

        public void RemoveRegistrations(string locationCode) => Connection.Execute("DELETE FROM PMX_CCRE WHERE StorLocCode = @p0", locationCode);
    }
}

namespace Fensanix.Sbo.Garratec.Gui
{
    /// <summary>The add-on's GUI settings: the item groups a user may see (all when empty).</summary>
    public class GarratecGuiData
    {
        public static GarratecGuiData GI { get; } = new GarratecGuiData();

        public SortedList<int, string> VisibleItemGroups { get; } = new SortedList<int, string>();
    }
}
