// Stand-in for the warehouse add-on's view objects (Fensanix.Sbo.Garratec.Data.ViewObjects): a row of
// a database view, read by column name.
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Fensanix.Foundation.Data.Sbo;

namespace Fensanix.Sbo.Garratec.Data.ViewObjects
{
    public abstract class PmxViewObject
    {
        private DataRow m_row;

        public object this[string columnName] => m_row[columnName];

        /// <summary>The rows of a view that match a filter (SQL, or null for all), each as a T.</summary>
        public static List<T> GetList<T>(PmxDbConnection connection, string viewName, string whereClause) where T : PmxViewObject, new()
        {
            var query = "SELECT * FROM \"" + viewName + "\"" + (string.IsNullOrEmpty(whereClause) ? "" : " WHERE " + whereClause);
            return connection.Query(query).Rows.Cast<DataRow>().Select(row => new T { m_row = row }).ToList();
        }
    }

    public class PmxOpenRoutesView : PmxViewObject
    {
    }

    public class PmxRouteLinesWithDetailsView : PmxViewObject
    {
    }

    public class PmxPicklistsAndProposalsWithoutRouteView : PmxViewObject
    {
    }
}
