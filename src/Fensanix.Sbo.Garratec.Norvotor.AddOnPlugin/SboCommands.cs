/*
 * Builds SQL query text for stock counting and stock lookup screens and returns it as a string;
 * nothing here runs a query, so the caller executes the result. GetCountDataForScreen lists
 * storage locations flagged for counting with their grouped stock and any recorded count result,
 * and adds count results that have no stock behind them. GetProductsFromStockOrderByName lists
 * inventory rows of items, narrowed by optional barcode, item, SSCC, batch, date, location,
 * logistic unit and carrier filters. GetItemUomInfo looks up the inventory unit of measure for a
 * set of item codes. The methods share no state; each asks the passed DbTool for its own query
 * builder.
 */
using Fensanix.Foundation.Data.DbClient;
using Fensanix.Foundation.Data.SqlClient;
using Fensanix.Foundation.Data.Sbo.Utilities;
using Fensanix.Sbo.Garratec.Data;
using System;
using System.Collections.ObjectModel;
using System.Globalization;

namespace Fensanix.Sbo.Garratec.Norvotor.AddOnPlugin
{
  /// <summary>
  /// Static holder of query builders; all three methods depend only on their arguments, so they can
  /// be called in any order.
  /// </summary>
  public static class SboCommands
  {
    /// <summary>
    /// Builds a two-branch UNION query for the counting screen. Both branches must produce the same
    /// column list in the same order, so a column added to one SELECT must also be added to the
    /// other at the same position. An empty itemCodeFrom or locationFrom turns off that filter, and
    /// the matching "To" value is then ignored.
    /// </summary>
    public static string GetCountDataForScreen(string itemCodeFrom, string itemCodeTo, string locationFrom, string locationTo, int? itemGroup, DbTool dbTool)
    {
      // The builder's dialect supplies IFNULL and literal formatting, so the same text
      // construction works for whichever database the DbTool targets.
      DbQueryBuilder queryBuilder = dbTool.GetQueryBuilder();

      //Data with stock available in the system
      queryBuilder.Append("SELECT ");
      // First branch: it is driven by the storage location table with left joins, so a location
      // flagged for counting that holds no stock still yields one row, with empty item and stock
      // columns.
      queryBuilder.Append(SqlCommandHelper.EscapeTableColumnNameWithAlias("PMX_OSWH", "SboWhsCode", "SboWarehouseCode")); queryBuilder.Append(", ");
      queryBuilder.Append(SqlCommandHelper.EscapeTableColumnNameWithAlias("PMX_OSSL", "Code", "LocationCode")); queryBuilder.Append(", ");
      queryBuilder.Append(SqlCommandHelper.EscapeTableColumnNameWithAlias("OITM", "ItemCode", "ItemCode")); queryBuilder.Append(", ");
      queryBuilder.Append(SqlCommandHelper.EscapeTableColumnNameWithAlias("OITM", "ItemName", "ItemName")); queryBuilder.Append(", ");
      // These placeholder columns come from helper calls and are not read from any table; they
      // only reserve named output columns that the screen fills or shows.
      SqlCommandHelper.AddIntQuantityColumnWithName(queryBuilder, "Bundle"); queryBuilder.Append(", ");
      SqlCommandHelper.AddIntQuantityColumnWithName(queryBuilder, "PcsPerBundle"); queryBuilder.Append(", ");
      SqlCommandHelper.AddIntQuantityColumnWithName(queryBuilder, "Pcs"); queryBuilder.Append(", ");
      SqlCommandHelper.AddDoubleZeroColumnWithName(queryBuilder, "Length"); queryBuilder.Append(", ");
      SqlCommandHelper.AddIntQuantityColumnWithName(queryBuilder, "TotalPcs"); queryBuilder.Append(", ");
      SqlCommandHelper.AddDoubleZeroColumnWithName(queryBuilder, "TotalInventoryQuantity");
      // Pieces counted is the stock recorded in the count record plus its difference; for example,
      // CurrentStockUom2 10 and DifferenceUom2 -2 give 8. When no count record joined, both
      // operands are NULL and so is the sum.
      queryBuilder.AppendFormat(", {0} + {1} AS {2} ", 
        SqlCommandHelper.EscapeTableColumnName("PMX_CCRE", "CurrentStockUom2"), 
        SqlCommandHelper.EscapeTableColumnName("PMX_CCRE", "DifferenceUom2"), 
        SqlCommandHelper.EscapeColumnName("TotalCountedPcs"));
      // Same rule in the inventory unit: CurrentStock 25.5 with Difference 1.5 gives 27. The
      // result stays NULL until a count record exists for this stock group.
      queryBuilder.AppendFormat(", {0} + {1} AS {2} ",
          SqlCommandHelper.EscapeTableColumnName("PMX_CCRE", "CurrentStock"), 
          SqlCommandHelper.EscapeTableColumnName("PMX_CCRE", "Difference"), 
          SqlCommandHelper.EscapeColumnName("TotalCountedInventoryQuantity"));
      queryBuilder.Append(", "); queryBuilder.Append(SqlCommandHelper.EscapeTableColumnNameWithAlias("PMX_INVT", "SSCC", "SSCC"));
      // The second-unit quantity is cast to INT, so the screen receives it as a whole number
      // rather than a decimal.
      queryBuilder.AppendFormat(", CAST( {0} AS INT)  AS {1} ", 
        SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "QuantityUom2"),
        SqlCommandHelper.EscapeColumnName("OriginalQuantityUom2"));
      // PMX_INVT here is the aggregated derived table, so OriginalQuantity is the summed quantity
      // of the stock group, not a single inventory row.
      queryBuilder.Append(", "); queryBuilder.Append(SqlCommandHelper.EscapeTableColumnNameWithAlias("PMX_INVT", "Quantity", "OriginalQuantity")); queryBuilder.Append(", ");
      queryBuilder.Append(SqlCommandHelper.EscapeTableColumnNameWithAlias("OITM", "ItemCode", "OriginalItemCode"));
      // Location to element join uses the same Code on both sides, which links each storage
      // location to its element record and from there to its warehouse.
      queryBuilder.Append("\r\n  FROM "); queryBuilder.Append(SqlCommandHelper.EscapeTableName("PMX_OSSL"));
      queryBuilder.Append("\r\n  INNER JOIN "); queryBuilder.Append(SqlCommandHelper.EscapeTableName("PMX_OSEL"));
      queryBuilder.AppendFormat("  ON {0} = {1} ", SqlCommandHelper.EscapeTableColumnName("PMX_OSEL", "Code"), SqlCommandHelper.EscapeTableColumnName("PMX_OSSL", "Code"));
      queryBuilder.Append("\r\n  INNER JOIN "); queryBuilder.Append(SqlCommandHelper.EscapeTableName("PMX_OSWH"));
      // The warehouse join provides SboWarehouseCode, the first sort key of the final result.
      queryBuilder.AppendFormat("  ON {0} = {1} ", SqlCommandHelper.EscapeTableColumnName("PMX_OSEL", "PmxWhsCode"), SqlCommandHelper.EscapeTableColumnName("PMX_OSWH", "Code"));

      // The derived table groups inventory by item, batch key, logistic unit key, location and
      // SSCC and sums both quantities. For example, two rows of 5 and 3 for the same group become
      // one row with Quantity 8.
      queryBuilder.Append("\r\n  LEFT JOIN ( ");
      queryBuilder.Append("\r\n  SELECT "); queryBuilder.Append(SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "ItemCode"));
      // NULL keys are replaced with -1 in the output so that stock without a batch or logistic
      // unit can still be matched to count records below.
      queryBuilder.AppendFormat(", {0}({1}, -1) AS {2} ", queryBuilder.IFNULL, SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "ItemTransactionalInfoKey"), SqlCommandHelper.EscapeColumnName("ItemTransactionalInfoKey"));
      queryBuilder.AppendFormat(", {0}({1}, -1) AS {2} ", queryBuilder.IFNULL, SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "LogUnitIdentKey"), SqlCommandHelper.EscapeColumnName("LogUnitIdentKey"));
      queryBuilder.Append(", "); queryBuilder.Append(SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "StorLocCode"));
      queryBuilder.Append(", "); queryBuilder.Append(SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "SSCC"));
      queryBuilder.AppendFormat(", SUM({0}) AS {1} ", SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "Quantity"), SqlCommandHelper.EscapeColumnName("Quantity"));
      queryBuilder.AppendFormat(", SUM({0}) AS {1} ", SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "QuantityUom2"), SqlCommandHelper.EscapeColumnName("QuantityUom2"));
      queryBuilder.Append("\r\n  FROM "); queryBuilder.Append(SqlCommandHelper.EscapeTableName("PMX_INVT"));
      // Grouping uses the raw key columns; a NULL key forms its own group, which the select list
      // then reports as -1.
      queryBuilder.Append("\r\n  GROUP BY "); queryBuilder.Append(SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "ItemCode"));
      queryBuilder.Append(", "); queryBuilder.Append(SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "ItemTransactionalInfoKey"));
      queryBuilder.Append(", "); queryBuilder.Append(SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "LogUnitIdentKey"));
      queryBuilder.Append(", "); queryBuilder.Append(SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "StorLocCode"));
      queryBuilder.Append(", "); queryBuilder.Append(SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "SSCC"));
      // The derived table is aliased with the base table name, so every later PMX_INVT reference
      // in this branch points to the grouped rows. It attaches them to locations by location code.
      queryBuilder.AppendFormat(" ) \r\n  AS {0} ON {1} = {2} ", SqlCommandHelper.EscapeTableName("PMX_INVT"), SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "StorLocCode"), SqlCommandHelper.EscapeTableColumnName("PMX_OSSL", "Code"));

      // Left join to the item table, so locations without stock keep their row with NULL item
      // columns.
      queryBuilder.Append("\r\n  LEFT JOIN "); queryBuilder.Append(SqlCommandHelper.EscapeTableName("OITM"));
      queryBuilder.AppendFormat("  ON {0} = {1} ", SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "ItemCode"), SqlCommandHelper.EscapeTableColumnName("OITM", "ItemCode"));

      // Count records are matched on item and location, and on logistic unit and batch keys below.
      // Stock with no count record keeps its row with NULL counted totals.
      queryBuilder.Append("\r\n  LEFT JOIN "); queryBuilder.Append(SqlCommandHelper.EscapeTableName("PMX_CCRE"));
      queryBuilder.AppendFormat("  ON {0} = {1} ", SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "ItemCode"), SqlCommandHelper.EscapeTableColumnName("PMX_CCRE", "ItemCode"));
      queryBuilder.AppendFormat("  AND {0} = {1} ", SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "StorLocCode"), SqlCommandHelper.EscapeTableColumnName("PMX_CCRE", "StorLocCode"));
      // IFNULL on both sides is needed because NULL = NULL is never true in SQL. Without it, stock
      // and count records that both lack a logistic unit would not join; with it, NULL becomes -1
      // on each side and -1 = -1 matches.
      queryBuilder.AppendFormat("  AND {0}({1}, -1) = {0}({2}, -1) ", queryBuilder.IFNULL, SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "LogUnitIdentKey"), SqlCommandHelper.EscapeTableColumnName("PMX_CCRE", "LogUnitIdentKey"));
      queryBuilder.AppendFormat("  AND {0}({1}, -1) = {0}({2}, -1) ", queryBuilder.IFNULL, SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "ItemTransactionalInfoKey"), SqlCommandHelper.EscapeTableColumnName("PMX_CCRE", "ItemTransactionalInfoKey"));

      // Only locations flagged with 'Y' are listed. The value is formatted with the DbTool's
      // culture. This WHERE comes first, so every later filter in this branch starts with AND.
      queryBuilder.AppendFormat("\r\n WHERE {0} = {1} ", SqlCommandHelper.EscapeTableColumnName("PMX_OSSL", "NeedsToBeCounted"), SqlCommandHelper.FormatAndEscapeColumnValue("Y", dbTool.CultureInfo));

      // The item and item group filter works on whole locations: a location qualifies if its
      // inventory holds any matching item, and then all of its rows are returned, including rows
      // for other items.
      if (!string.IsNullOrEmpty(itemCodeFrom) || itemGroup.HasValue)
      {
        queryBuilder.AppendFormat("\r\n AND {0} IN ( SELECT DISTINCT {1} FROM {2} ", 
          SqlCommandHelper.EscapeTableColumnName("PMX_OSSL", "Code"), SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "StorLocCode"), SqlCommandHelper.EscapeTableName("PMX_INVT"));
        // whereAnd switches from WHERE to AND after the first condition inside the subquery, so
        // the item range and the group test join correctly in either combination.
        string whereAnd = " WHERE ";
        if (!string.IsNullOrEmpty(itemCodeFrom))
        {
          queryBuilder.Append(whereAnd); whereAnd = " AND ";
          // With both bounds the range is inclusive at each end and compares codes as strings;
          // with only itemCodeFrom the test is an exact match. For example, from "A100" to "A200"
          // keeps "A100", "A150" and "A200".
          if (!string.IsNullOrEmpty(itemCodeTo))
          {
            SqlCommandHelper.AddTableColumnName(queryBuilder, "PMX_INVT", "ItemCode"); queryBuilder.Append(" >= "); queryBuilder.Append(queryBuilder.AsString(itemCodeFrom));
            queryBuilder.Append(" AND ");
            SqlCommandHelper.AddTableColumnName(queryBuilder, "PMX_INVT", "ItemCode"); queryBuilder.Append(" <= "); queryBuilder.Append(queryBuilder.AsString(itemCodeTo));
          }
          else
          {
            SqlCommandHelper.AddTableColumnName(queryBuilder, "PMX_INVT", "ItemCode"); queryBuilder.Append(" = "); queryBuilder.Append(queryBuilder.AsString(itemCodeFrom));
          }
        }
        // The group value goes through AsOwnType, so it is written as a number rather than as a
        // quoted string.
        if (itemGroup.HasValue)
        {
          queryBuilder.Append(whereAnd);
          SqlCommandHelper.AddTableColumnName(queryBuilder, "OITM", "ItmsGrpCod"); queryBuilder.AppendFormat(" = {0} ", queryBuilder.AsOwnType(itemGroup));
          whereAnd = " AND ";
        }
        // Closes the IN subquery opened above; both filters must be appended before this.
        queryBuilder.Append(") ");
      }

      // The location filter compares the location code directly in the outer WHERE, with the same
      // inclusive range or exact match rule as the item codes.
      if (!string.IsNullOrEmpty(locationFrom))
      {
        // Always AND here, because the NeedsToBeCounted condition has already opened the WHERE
        // clause.
        queryBuilder.Append(" AND ");
        if (!string.IsNullOrEmpty(locationTo))
        {
          SqlCommandHelper.AddTableColumnName(queryBuilder, "PMX_OSSL", "Code");
          queryBuilder.Append(" >= "); queryBuilder.Append(queryBuilder.AsString(locationFrom));
          queryBuilder.Append(" AND ");
          SqlCommandHelper.AddTableColumnName(queryBuilder, "PMX_OSSL", "Code");
          queryBuilder.Append(" <= "); queryBuilder.Append(queryBuilder.AsString(locationTo));
        }
        else
        {
          SqlCommandHelper.AddTableColumnName(queryBuilder, "PMX_OSSL", "Code");
          queryBuilder.Append(" = "); queryBuilder.Append(queryBuilder.AsString(locationFrom));
        }
      }

      // UNION also removes duplicate rows across and within the branches. The second branch adds
      // count records whose item, location and keys match no current stock group.
      queryBuilder.Append("\r\n  UNION ");
      queryBuilder.Append("\r\n  SELECT ");
      queryBuilder.Append(SqlCommandHelper.EscapeTableColumnNameWithAlias("PMX_OSWH", "SboWhsCode", "SboWarehouseCode")); queryBuilder.Append(", ");
      queryBuilder.Append(SqlCommandHelper.EscapeTableColumnNameWithAlias("PMX_OSSL", "Code", "LocationCode")); queryBuilder.Append(", ");
      queryBuilder.Append(SqlCommandHelper.EscapeTableColumnNameWithAlias("OITM", "ItemCode", "ItemCode")); queryBuilder.Append(", ");
      queryBuilder.Append(SqlCommandHelper.EscapeTableColumnNameWithAlias("OITM", "ItemName", "ItemName")); queryBuilder.Append(", ");
      SqlCommandHelper.AddIntQuantityColumnWithName(queryBuilder, "Bundle"); queryBuilder.Append(", ");
      SqlCommandHelper.AddIntQuantityColumnWithName(queryBuilder, "PcsPerBundle"); queryBuilder.Append(", ");
      SqlCommandHelper.AddIntQuantityColumnWithName(queryBuilder, "Pcs"); queryBuilder.Append(", ");
      SqlCommandHelper.AddDoubleZeroColumnWithName(queryBuilder, "Length"); queryBuilder.Append(", ");
      SqlCommandHelper.AddIntQuantityColumnWithName(queryBuilder, "TotalPcs"); queryBuilder.Append(", ");
      SqlCommandHelper.AddDoubleZeroColumnWithName(queryBuilder, "TotalInventoryQuantity");
      queryBuilder.AppendFormat(", {0} + {1} AS {2} ",
        SqlCommandHelper.EscapeTableColumnName("PMX_CCRE", "CurrentStockUom2"), 
        SqlCommandHelper.EscapeTableColumnName("PMX_CCRE", "DifferenceUom2"), 
        SqlCommandHelper.EscapeColumnName("TotalCountedPcs"));
      queryBuilder.AppendFormat(", {0} + {1} AS {2} ",
          SqlCommandHelper.EscapeTableColumnName("PMX_CCRE", "CurrentStock"), 
          SqlCommandHelper.EscapeTableColumnName("PMX_CCRE", "Difference"), 
          SqlCommandHelper.EscapeColumnName("TotalCountedInventoryQuantity"));
      queryBuilder.Append(", "); queryBuilder.Append(SqlCommandHelper.EscapeTableColumnNameWithAlias("PMX_INVT", "SSCC", "SSCC"));
      queryBuilder.AppendFormat(", CAST( {0} AS INT)  AS {1} ",
        SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "QuantityUom2"),
        SqlCommandHelper.EscapeColumnName("OriginalQuantityUom2"));
      queryBuilder.Append(", "); queryBuilder.Append(SqlCommandHelper.EscapeTableColumnNameWithAlias("PMX_INVT", "Quantity", "OriginalQuantity")); queryBuilder.Append(", ");
      queryBuilder.Append(SqlCommandHelper.EscapeTableColumnNameWithAlias("OITM", "ItemCode", "OriginalItemCode"));
      // This branch is driven by the count record table with inner joins, so each row needs a
      // flagged location, its element, its warehouse and an existing item.
      queryBuilder.Append("\r\n  FROM "); queryBuilder.Append(SqlCommandHelper.EscapeTableName("PMX_CCRE"));
      queryBuilder.Append("\r\n  INNER JOIN "); queryBuilder.Append(SqlCommandHelper.EscapeTableName("PMX_OSSL"));
      queryBuilder.AppendFormat("  ON {0} = {1} ", SqlCommandHelper.EscapeTableColumnName("PMX_CCRE", "StorLocCode"), SqlCommandHelper.EscapeTableColumnName("PMX_OSSL", "Code"));
      queryBuilder.Append("\r\n  INNER JOIN "); queryBuilder.Append(SqlCommandHelper.EscapeTableName("PMX_OSEL"));
      queryBuilder.AppendFormat("  ON {0} = {1} ", SqlCommandHelper.EscapeTableColumnName("PMX_OSEL", "Code"), SqlCommandHelper.EscapeTableColumnName("PMX_OSSL", "Code"));
      queryBuilder.Append("\r\n  INNER JOIN "); queryBuilder.Append(SqlCommandHelper.EscapeTableName("PMX_OSWH"));
      queryBuilder.AppendFormat("  ON {0} = {1} ", SqlCommandHelper.EscapeTableColumnName("PMX_OSEL", "PmxWhsCode"), SqlCommandHelper.EscapeTableColumnName("PMX_OSWH", "Code"));
      queryBuilder.Append("\r\n  INNER JOIN "); queryBuilder.Append(SqlCommandHelper.EscapeTableName("OITM"));
      // Unlike the first branch, the item join is inner here, so count records for unknown item
      // codes are left out.
      queryBuilder.AppendFormat("  ON {0} = {1} ", SqlCommandHelper.EscapeTableColumnName("PMX_CCRE", "ItemCode"), SqlCommandHelper.EscapeTableColumnName("OITM", "ItemCode"));

      // Same grouped inventory as the first branch; it is joined only to detect whether stock
      // exists for the count record.
      queryBuilder.Append("\r\n  LEFT JOIN ( ");
      queryBuilder.Append("\r\n  SELECT "); queryBuilder.Append(SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "ItemCode"));
      queryBuilder.AppendFormat(", {0}({1}, -1) AS {2} ", queryBuilder.IFNULL, SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "ItemTransactionalInfoKey"), SqlCommandHelper.EscapeColumnName("ItemTransactionalInfoKey"));
      queryBuilder.AppendFormat(", {0}({1}, -1) AS {2} ", queryBuilder.IFNULL, SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "LogUnitIdentKey"), SqlCommandHelper.EscapeColumnName("LogUnitIdentKey"));
      queryBuilder.Append(", "); queryBuilder.Append(SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "StorLocCode"));
      queryBuilder.Append(", "); queryBuilder.Append(SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "SSCC"));
      queryBuilder.AppendFormat(", SUM({0}) AS {1} ", SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "Quantity"), SqlCommandHelper.EscapeColumnName("Quantity"));
      queryBuilder.AppendFormat(", SUM({0}) AS {1} ", SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "QuantityUom2"), SqlCommandHelper.EscapeColumnName("QuantityUom2"));
      queryBuilder.Append("\r\n  FROM "); queryBuilder.Append(SqlCommandHelper.EscapeTableName("PMX_INVT"));
      queryBuilder.Append("\r\n  GROUP BY "); queryBuilder.Append(SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "ItemCode"));
      queryBuilder.Append(", "); queryBuilder.Append(SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "ItemTransactionalInfoKey"));
      queryBuilder.Append(", "); queryBuilder.Append(SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "LogUnitIdentKey"));
      queryBuilder.Append(", "); queryBuilder.Append(SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "StorLocCode"));
      queryBuilder.Append(", "); queryBuilder.Append(SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "SSCC"));
      // Here the derived table is joined on item and location, and then on the -1 substituted
      // keys, mirroring the first branch's count record join.
      queryBuilder.AppendFormat(" ) \r\n  AS {0} ON {1} = {2} ", SqlCommandHelper.EscapeTableName("PMX_INVT"), SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "ItemCode"), SqlCommandHelper.EscapeTableColumnName("PMX_CCRE", "ItemCode"));
      queryBuilder.AppendFormat("  AND {0} = {1} ", SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "StorLocCode"), SqlCommandHelper.EscapeTableColumnName("PMX_CCRE", "StorLocCode"));
      queryBuilder.AppendFormat("  AND {0}({1}, -1) = {0}({2}, -1) ", queryBuilder.IFNULL, SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "LogUnitIdentKey"), SqlCommandHelper.EscapeTableColumnName("PMX_CCRE", "LogUnitIdentKey"));
      queryBuilder.AppendFormat("  AND {0}({1}, -1) = {0}({2}, -1) ", queryBuilder.IFNULL, SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "ItemTransactionalInfoKey"), SqlCommandHelper.EscapeTableColumnName("PMX_CCRE", "ItemTransactionalInfoKey"));

      queryBuilder.AppendFormat("\r\n WHERE {0} = {1} ", SqlCommandHelper.EscapeTableColumnName("PMX_OSSL", "NeedsToBeCounted"), SqlCommandHelper.FormatAndEscapeColumnValue("Y", dbTool.CultureInfo));
      // Keeping only rows where the grouped inventory did not match means the branch returns count
      // records with no stock. Their SSCC and original quantity columns are therefore NULL.
      queryBuilder.AppendFormat("\r\n AND {0} IS NULL ", SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "ItemCode"));
      // The same item filter applies, but it still checks the base inventory table, so a
      // count-only row is returned only if its location currently holds some stock of a matching
      // item.
      if (!string.IsNullOrEmpty(itemCodeFrom) || itemGroup.HasValue)
      {
        queryBuilder.AppendFormat("\r\n AND {0} IN ( SELECT DISTINCT {1} FROM {2} ",
          SqlCommandHelper.EscapeTableColumnName("PMX_OSSL", "Code"), SqlCommandHelper.EscapeTableColumnName("PMX_INVT", "StorLocCode"), SqlCommandHelper.EscapeTableName("PMX_INVT"));
        string whereAnd = " WHERE ";
        if (!string.IsNullOrEmpty(itemCodeFrom))
        {
          queryBuilder.Append(whereAnd); whereAnd = " AND ";
          if (!string.IsNullOrEmpty(itemCodeTo))
          {
            SqlCommandHelper.AddTableColumnName(queryBuilder, "PMX_INVT", "ItemCode"); queryBuilder.Append(" >= "); queryBuilder.Append(queryBuilder.AsString(itemCodeFrom));
            queryBuilder.Append(" AND ");
            SqlCommandHelper.AddTableColumnName(queryBuilder, "PMX_INVT", "ItemCode"); queryBuilder.Append(" <= "); queryBuilder.Append(queryBuilder.AsString(itemCodeTo));
          }
          else
          {
            SqlCommandHelper.AddTableColumnName(queryBuilder, "PMX_INVT", "ItemCode"); queryBuilder.Append(" = "); queryBuilder.Append(queryBuilder.AsString(itemCodeFrom));
          }
        }
        if (itemGroup.HasValue)
        {
          queryBuilder.Append(whereAnd);
          SqlCommandHelper.AddTableColumnName(queryBuilder, "OITM", "ItmsGrpCod"); queryBuilder.AppendFormat(" = {0} ", queryBuilder.AsOwnType(itemGroup));
          whereAnd = " AND ";
        }
        queryBuilder.Append(") ");
      }

      // Location filter identical to the first branch's; it must be kept in step with it so both
      // branches cover the same set of locations.
      if (!string.IsNullOrEmpty(locationFrom))
      {
        queryBuilder.Append(" AND ");
        if (!string.IsNullOrEmpty(locationTo))
        {
          SqlCommandHelper.AddTableColumnName(queryBuilder, "PMX_OSSL", "Code");
          queryBuilder.Append(" >= "); queryBuilder.Append(queryBuilder.AsString(locationFrom));
          queryBuilder.Append(" AND ");
          SqlCommandHelper.AddTableColumnName(queryBuilder, "PMX_OSSL", "Code");
          queryBuilder.Append(" <= "); queryBuilder.Append(queryBuilder.AsString(locationTo));
        }
        else
        {
          SqlCommandHelper.AddTableColumnName(queryBuilder, "PMX_OSSL", "Code");
          queryBuilder.Append(" = "); queryBuilder.Append(queryBuilder.AsString(locationFrom));
        }
      }

      // ORDER BY names the output aliases and applies to the combined UNION result: warehouse,
      // then location, then item code.
      queryBuilder.AppendFormat("\r\n ORDER BY {0}, {1}, {2} ",
        SqlCommandHelper.EscapeColumnName("SboWarehouseCode"), SqlCommandHelper.EscapeColumnName("LocationCode"), SqlCommandHelper.EscapeColumnName("ItemCode"));
      // Returns the assembled text; the caller is responsible for executing it.
      return queryBuilder.ToString();
    }

    /// <summary>
    /// Builds a stock lookup query over item, inventory, batch and logistic unit tables, sorted by
    /// item name. Each filter is added only when its argument is set. The force flags turn a
    /// missing SSCC or batch value into an explicit IS NULL condition.
    /// </summary>
    public static string GetProductsFromStockOrderByName(string gtin, string itemCode, string locationCode, string sscc, 
      bool forceSpecificSSCC, int? luid, 
      bool? isLogisticCarrier, string batchNumber, string secondBatchNumber, DateTime? bestBeforeDate, bool forceSpecificITRI, Fensanix.Sbo.Garratec.Data.SboCommands.PackagingUnit packagingUnit,
      bool? onlyFullLUID, DbTool dbTool)
    {
      // Filter values in this method are formatted with the invariant culture, not the DbTool's
      // culture.
      DbQueryBuilder queryBuilder = dbTool.GetQueryBuilder();
      queryBuilder.Append("SELECT ");
      SqlCommandHelper.AddTableColumnNameWithAs(queryBuilder, "OITM", "ItemCode", "ProductCode"); queryBuilder.Append(", ");
      SqlCommandHelper.AddTableColumnNameWithAs(queryBuilder, "OITM", "ItemName", "ProductDescription"); queryBuilder.Append(", ");
      // The GTIN column is produced by the shared helper from the packaging unit, so the barcode
      // shown depends on packagingUnit.
      Fensanix.Sbo.Garratec.Data.SboCommands.AddBarcodeUsingPackagingUnit(queryBuilder, packagingUnit, "GTIN"); queryBuilder.Append(", ");
      SqlCommandHelper.AddTableColumnNameWithAs(queryBuilder, "OITM", "InvntryUom", "InventoryUom"); queryBuilder.Append(", ");
      SqlCommandHelper.AddTableColumnNameWithAs(queryBuilder, "OITM", "U_PMX_UOM2", "Uom2"); queryBuilder.Append(", ");
      // BatchNumber2 carries the internal batch number; the screen reads it under that alias.
      queryBuilder.Append(SboRecordsetHelper.GetSelectPartsColumnAndIsColumnNull("PMX_ITRI", "BatchNumber", "BatchNumber")); queryBuilder.Append(", ");
      queryBuilder.Append(SboRecordsetHelper.GetSelectPartsColumnAndIsColumnNull("PMX_ITRI", "InternalBatchNumber", "BatchNumber2")); queryBuilder.Append(", ");
      queryBuilder.Append(SboRecordsetHelper.GetSelectPartsColumnAndIsColumnNull("PMX_ITRI", "BestBeforeDate", "BestBeforeDate")); queryBuilder.Append(", ");
      queryBuilder.Append(SboRecordsetHelper.GetSelectPartsColumnAndIsColumnNull("PMX_INVT", "QualityStatusCode", "QualityStatusCode")); queryBuilder.Append(", ");
      queryBuilder.Append(SboRecordsetHelper.GetSelectPartsColumnAndIsColumnNull("PMX_INVT", "SSCC", "SSCC")); queryBuilder.Append(", ");
      queryBuilder.Append(SboRecordsetHelper.GetSelectPartsColumnAndIsColumnNull("PMX_INVT", "LogUnitIdentKey", "LogUnitIdentKey")); queryBuilder.Append(", ");
      queryBuilder.Append(SboRecordsetHelper.GetSelectPartsColumnAndIsColumnNull("PMX_INVT", "InternalKey", "InternalKey")); queryBuilder.Append(", ");
      // The inventory location is returned under the alias DefaultLocationCode.
      queryBuilder.Append(SboRecordsetHelper.GetSelectPartsColumnAndIsColumnNull("PMX_INVT", "StorLocCode", "DefaultLocationCode")); queryBuilder.Append(", ");
      queryBuilder.Append(SboRecordsetHelper.GetSelectPartsColumnAndIsColumnNull("PMX_INVT", "ItemTransactionalInfoKey", "ItemTransactionalInfoKey")); queryBuilder.Append(", ");
      SqlCommandHelper.AddTableColumnNameWithAs(queryBuilder, "PMX_INVT", "Quantity", "Quantity"); queryBuilder.Append(", ");
      queryBuilder.Append(SboRecordsetHelper.GetSelectPartsColumnAndIsColumnNull("PMX_INVT", "QuantityUom2", "QuantityUom2"));

      queryBuilder.Append(" FROM ");
      queryBuilder.Append(SqlCommandHelper.EscapeTableName("OITM"));
      // The inner join keeps only items that have inventory rows; items without stock never
      // appear.
      queryBuilder.Append(" INNER JOIN ");
      queryBuilder.Append(SqlCommandHelper.EscapeTableName("PMX_INVT"));
      queryBuilder.Append(" ON ");
      queryBuilder.Append(SqlCommandHelper.EscapeTableName("PMX_INVT"));
      queryBuilder.Append(".");
      queryBuilder.Append(SqlCommandHelper.EscapeTableName("ItemCode"));
      queryBuilder.Append(" = ");
      queryBuilder.Append(SqlCommandHelper.EscapeTableName("OITM"));
      queryBuilder.Append(".");
      queryBuilder.Append(SqlCommandHelper.EscapeTableName("ItemCode"));

      // Batch and logistic unit data are left joined, so inventory without them still appears,
      // with NULLs in those columns.
      queryBuilder.Append(" LEFT JOIN ");
      queryBuilder.Append(SqlCommandHelper.EscapeTableName("PMX_ITRI"));
      queryBuilder.Append(" ON ");
      queryBuilder.Append(queryBuilder.AsIdentifier("PMX_INVT", "ItemTransactionalInfoKey"));
      queryBuilder.Append(" = ");
      queryBuilder.Append(queryBuilder.AsIdentifier("PMX_ITRI", "InternalKey"));

      queryBuilder.Append(" LEFT JOIN ");
      queryBuilder.Append(SqlCommandHelper.EscapeTableName("PMX_LUID"));
      queryBuilder.Append(" ON ");
      queryBuilder.Append(queryBuilder.AsIdentifier("PMX_INVT", "LogUnitIdentKey"));
      queryBuilder.Append(" = ");
      queryBuilder.Append(queryBuilder.AsIdentifier("PMX_LUID", "InternalKey"));

      // whereClause starts as WHERE and becomes AND after the first filter; every filter block
      // below must follow this switch so any subset of filters forms valid SQL.
      string whereClause = " WHERE ";
      // The barcode condition comes from the shared data helper, which receives the builder
      // directly.
      if (!String.IsNullOrEmpty(gtin))
      {
        queryBuilder.Append(whereClause);
        Fensanix.Sbo.Garratec.Data.SboCommands.AddWhereClauseSearchForBarcode(queryBuilder, gtin);
        whereClause = " AND ";
      }
      if (!String.IsNullOrEmpty(itemCode))
      {
        queryBuilder.Append(whereClause);
        queryBuilder.Append(SqlCommandHelper.EscapeColumnName("OITM"));
        queryBuilder.Append(".");
        queryBuilder.Append(SqlCommandHelper.EscapeColumnName("ItemCode"));
        queryBuilder.Append(" = ");
        queryBuilder.Append(SqlCommandHelper.FormatAndEscapeColumnValue(itemCode, CultureInfo.InvariantCulture));
        whereClause = " AND ";
      }
      // A given SSCC is matched exactly. Without one, forceSpecificSSCC limits the result to stock
      // that is not on an SSCC.
      if (!String.IsNullOrEmpty(sscc))
      {
        queryBuilder.Append(whereClause);
        queryBuilder.Append(SqlCommandHelper.EscapeColumnName("PMX_INVT"));
        queryBuilder.Append(".");
        queryBuilder.Append(SqlCommandHelper.EscapeColumnName("SSCC"));
        queryBuilder.Append(" = ");
        queryBuilder.Append(SqlCommandHelper.FormatAndEscapeColumnValue(sscc, CultureInfo.InvariantCulture));
        whereClause = " AND ";
      }
      else if (forceSpecificSSCC)
      {
        queryBuilder.Append(whereClause);
        queryBuilder.Append(SqlCommandHelper.EscapeColumnName("PMX_INVT"));
        queryBuilder.Append(".");
        queryBuilder.Append(SqlCommandHelper.EscapeColumnName("SSCC"));
        queryBuilder.Append(" IS NULL ");
        whereClause = " AND ";
      }
      // An equality test on a batch table column also drops inventory rows whose left join found
      // no batch record, because NULL never equals a value.
      if (!String.IsNullOrEmpty(batchNumber))
      {
        queryBuilder.Append(whereClause);
        queryBuilder.Append(SqlCommandHelper.EscapeColumnName("PMX_ITRI"));
        queryBuilder.Append(".");
        queryBuilder.Append(SqlCommandHelper.EscapeColumnName("BatchNumber"));
        queryBuilder.Append(" = ");
        queryBuilder.Append(SqlCommandHelper.FormatAndEscapeColumnValue(batchNumber, CultureInfo.InvariantCulture));
        whereClause = " AND ";
      }
      else if (forceSpecificITRI)
      {
        // With forceSpecificITRI and no batch number, only rows with a NULL batch number remain.
        // This includes rows with no batch record at all.
        queryBuilder.Append(whereClause);
        queryBuilder.Append(SqlCommandHelper.EscapeColumnName("PMX_ITRI"));
        queryBuilder.Append(".");
        queryBuilder.Append(SqlCommandHelper.EscapeColumnName("BatchNumber"));
        queryBuilder.Append(" IS NULL ");
        whereClause = " AND ";
      }
      // The second batch number follows the same rule: exact match if given, otherwise IS NULL
      // when forceSpecificITRI is set.
      if (!String.IsNullOrEmpty(secondBatchNumber))
      {
        queryBuilder.Append(whereClause);
        queryBuilder.Append(SqlCommandHelper.EscapeColumnName("PMX_ITRI"));
        queryBuilder.Append(".");
        queryBuilder.Append(SqlCommandHelper.EscapeColumnName("InternalBatchNumber"));
        queryBuilder.Append(" = ");
        queryBuilder.Append(SqlCommandHelper.FormatAndEscapeColumnValue(secondBatchNumber, CultureInfo.InvariantCulture));
        whereClause = " AND ";
      }
      else if (forceSpecificITRI)
      {
        queryBuilder.Append(whereClause);
        queryBuilder.Append(SqlCommandHelper.EscapeColumnName("PMX_ITRI"));
        queryBuilder.Append(".");
        queryBuilder.Append(SqlCommandHelper.EscapeColumnName("InternalBatchNumber"));
        queryBuilder.Append(" IS NULL ");
        whereClause = " AND ";
      }
      // The best-before date follows the same pattern. If all three batch values are empty and
      // forceSpecificITRI is set, the result is restricted to stock with no batch details.
      if (bestBeforeDate.HasValue)
      {
        queryBuilder.Append(whereClause);
        queryBuilder.Append(SqlCommandHelper.EscapeColumnName("PMX_ITRI"));
        queryBuilder.Append(".");
        queryBuilder.Append(SqlCommandHelper.EscapeColumnName("BestBeforeDate"));
        queryBuilder.Append(" = ");
        queryBuilder.Append(SqlCommandHelper.FormatAndEscapeColumnValue(bestBeforeDate.Value, CultureInfo.InvariantCulture));
        whereClause = " AND ";
      }
      else if (forceSpecificITRI)
      {
        queryBuilder.Append(whereClause);
        queryBuilder.Append(SqlCommandHelper.EscapeColumnName("PMX_ITRI"));
        queryBuilder.Append(".");
        queryBuilder.Append(SqlCommandHelper.EscapeColumnName("BestBeforeDate"));
        queryBuilder.Append(" IS NULL ");
        whereClause = " AND ";
      }
      if (!string.IsNullOrEmpty(locationCode))
      {
        queryBuilder.Append(whereClause);
        queryBuilder.Append(SqlCommandHelper.EscapeColumnName("PMX_INVT"));
        queryBuilder.Append(".");
        queryBuilder.Append(SqlCommandHelper.EscapeColumnName("StorLocCode"));
        queryBuilder.Append(" = ");
        queryBuilder.Append(SqlCommandHelper.FormatAndEscapeColumnValue(locationCode, CultureInfo.InvariantCulture));
        whereClause = " AND ";
      }
      // This block places whereClause inside the format string instead of appending it first; the
      // WHERE/AND switch works the same way.
      if (luid.HasValue)
      {
        queryBuilder.AppendFormat(" {0} {1}.{2}  = {3} ", whereClause,
          SqlCommandHelper.EscapeTableName("PMX_INVT"), SqlCommandHelper.EscapeColumnName("LogUnitIdentKey"), 
          SqlCommandHelper.FormatAndEscapeColumnValue(luid.Value, CultureInfo.InvariantCulture));
        whereClause = " AND ";
      }
      // isLogisticCarrier true or false selects items whose U_PMX_LOCA flag is 'Y' or 'N'; null
      // skips the test.
      if (isLogisticCarrier.HasValue)
      {
        queryBuilder.Append(whereClause);
        queryBuilder.Append(SqlCommandHelper.EscapeColumnName("OITM"));
        queryBuilder.Append(".");
        queryBuilder.Append(SqlCommandHelper.EscapeColumnName("U_PMX_LOCA"));
        queryBuilder.Append(" = ");
        if (isLogisticCarrier.Value)
        {
          queryBuilder.Append(SqlCommandHelper.FormatAndEscapeColumnValue("Y", CultureInfo.InvariantCulture));
        }
        else
        {
          queryBuilder.Append(SqlCommandHelper.FormatAndEscapeColumnValue("N", CultureInfo.InvariantCulture));
        }
        whereClause = " AND ";
      }
      // A missing logistic unit record or flag counts as 'N'. So onlyFullLUID true keeps only
      // stock on units marked full, and false keeps loose stock as well as units not marked full.
      if (onlyFullLUID.HasValue)
      {
        queryBuilder.Append(whereClause);
        queryBuilder.AppendFormat(" {2}({0}, 'N') = {1} ",
          SqlCommandHelper.EscapeTableColumnName("PMX_LUID", "IsFullPallet"),
          SqlCommandHelper.FormatAndEscapeColumnValue(onlyFullLUID.Value ? "Y" : "N", CultureInfo.InvariantCulture), queryBuilder.IFNULL);
        whereClause = " AND ";
      }
      // Results are sorted by item name only, so rows of the same item come back in no defined
      // order among themselves.
      queryBuilder.Append(" ORDER BY ");
      queryBuilder.Append(SqlCommandHelper.EscapeColumnName("OITM"));
      queryBuilder.Append(".");
      queryBuilder.Append(SqlCommandHelper.EscapeColumnName("ItemName"));
      return queryBuilder.ToString();
    }

    /// <summary>
    /// Builds a query returning each requested item's inventory unit entry, item code and unit
    /// code. Item codes not found in the item table produce no row.
    /// </summary>
    public static string GetItemUomInfo(Collection<string> itemCodes, DbTool dbTool)
    {
      DbQueryBuilder queryBuilder = dbTool.GetQueryBuilder();

      queryBuilder.Append("SELECT ");
      queryBuilder.Append(SqlCommandHelper.EscapeTableColumnNameWithAlias("OITM", "IUoMEntry", "IUoMEntry")); queryBuilder.Append(", ");
      queryBuilder.Append(SqlCommandHelper.EscapeTableColumnNameWithAlias("OITM", "ItemCode", "ItemCode")); queryBuilder.Append(", ");
      queryBuilder.Append(SqlCommandHelper.EscapeTableColumnNameWithAlias("OUOM", "UomCode", "UomCode")); 
      queryBuilder.Append("\r\n  FROM ");
      queryBuilder.Append(SqlCommandHelper.EscapeTableName("OITM"));
      // The left join keeps every listed item even when no unit matches; UomCode is then NULL.
      queryBuilder.Append("\r\n LEFT JOIN ");
      queryBuilder.Append(SqlCommandHelper.EscapeTableName("OUOM"));
      queryBuilder.Append(" ON ");
      SqlCommandHelper.AddTableColumnName(queryBuilder, "OUOM", "UomEntry");
      queryBuilder.Append(" = "); SqlCommandHelper.AddTableColumnName(queryBuilder, "OITM", "IUoMEntry");
      // A unit entry of -1 is excluded from the join, so an item whose IUoMEntry is -1 returns a
      // NULL UomCode instead of matching a unit record.
      queryBuilder.Append(" AND "); SqlCommandHelper.AddTableColumnName(queryBuilder, "OUOM", "UomEntry"); queryBuilder.Append(" <> -1 ");

      // The whole collection is formatted into a single IN list by the helper, using the DbTool's
      // culture.
      queryBuilder.AppendFormat("\r\n WHERE {0} IN ( {1} ) ", SqlCommandHelper.EscapeTableColumnName("OITM", "ItemCode"), SqlCommandHelper.FormatAndEscapeColumnValue(itemCodes, dbTool.CultureInfo));
      return queryBuilder.ToString();
    }
  }
}
