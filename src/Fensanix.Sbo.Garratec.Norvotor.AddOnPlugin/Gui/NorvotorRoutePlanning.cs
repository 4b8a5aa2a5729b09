/*
 * Shows three read-only grids (open routes, the lines of the selected route, and the pick lists
 * and proposals with no route) in nested split panels, and fills them from database views. On
 * load, the routes grid and the without-route grid are filled once. Then the route-lines grid is
 * filled, and it is filled again on every selection change in the routes grid, using the current
 * route's DocEntry. Each fill makes a new DataTable through Read. Read takes the column names from
 * the NAME constants of a view definition's nested types. It reads the rows through the view
 * object list on a connection that it opens and disposes itself.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Sbo.Garratec.Data.ViewObjects;
using Fensanix.Sbo.Garratec.Norvotor.BusinessObjects.Definitions.Tables;
using Fensanix.Sbo.Garratec.Norvotor.ViewObjects;
using Fensanix.Sbo.Garratec.Norvotor.ViewObjects.Definitions.Views;

namespace Fensanix.Sbo.Garratec.Norvotor.Gui
{
    /// <summary>
    /// The Load Builder: the open routes, the lines of the selected route, and the pick lists and proposals
    /// that are on no route and whose shipping type is shown in the Load Builder.
    /// </summary>
    public class NorvotorRoutePlanning : UserControl
    {
        #region Variables
        public const string OPEN_ROUTES_VIEW = "PMX_MEF_OPEN_ROUTES";
        public const string ROUTE_LINES_VIEW = "PMX_MEF_ROUTE_LINES_WITH_DETAILS";
        public const string WITHOUT_ROUTE_VIEW = "PMX_MEF_PICKLISTS_AND_PROPOSALS_WITHOUT_ROUTE";

        private readonly DataGridView m_gridRoutes = NewGrid("Routes");
        private readonly DataGridView m_gridRouteLines = NewGrid("RouteLines");
        private readonly DataGridView m_gridWithoutRoute = NewGrid("PicklistsAndProposalsWithoutRoute");
        #endregion

        #region Class init
        public NorvotorRoutePlanning()
        {
            // The default vertical orientation puts the routes on the left and their lines on the
            // right.
            var top = new SplitContainer { Dock = DockStyle.Fill };
            top.Panel1.Controls.Add(NewGroup("Open routes", m_gridRoutes));
            top.Panel2.Controls.Add(NewGroup("Route lines", m_gridRouteLines));
            // Horizontal orientation stacks Panel1 above Panel2, so the routes pair sits above the
            // without-route grid.
            var all = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            all.Panel1.Controls.Add(top);
            all.Panel2.Controls.Add(NewGroup("Pick lists and proposals without route", m_gridWithoutRoute));
            this.Controls.Add(all);

            // Each selection change runs a new query on a new connection and replaces the whole
            // route-lines table.
            m_gridRoutes.SelectionChanged += (sender, e) => this.LoadRouteLines();
        }

        /// <summary>
        /// FullRowSelect with MultiSelect off keeps one current row. With adding switched off there
        /// is no placeholder row, so CurrentRow is a data row or null.
        /// </summary>
        private static DataGridView NewGrid(string name) =>
            new DataGridView
            {
                Name = name, Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells,
            };

        private static GroupBox NewGroup(string caption, Control content)
        {
            var group = new GroupBox { Text = caption, Dock = DockStyle.Fill };
            group.Controls.Add(content);
            return group;
        }
        #endregion

        #region Load
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Passing null as the where clause reads the view without a filter.
            m_gridRoutes.DataSource = Read<NorvotorOpenRoutesView>(OPEN_ROUTES_VIEW, null, typeof(NorvotorOpenRoutesViewDefinition.Columns));
            // The subquery keeps rows whose ShippingTypeCode is a TrnspCode in OSHP with the Load
            // Builder flag set to 'Y'. The flag's column name comes from the table definition
            // constant.
            m_gridWithoutRoute.DataSource = Read<NorvotorPicklistsAndProposalsWithoutRouteView>(WITHOUT_ROUTE_VIEW,
                "ShippingTypeCode IN (SELECT TrnspCode FROM OSHP WHERE " + PmxShippingTypeNorvotorTable.Columns.ShowInLoadBuilder.NAME + " = 'Y')",
                typeof(NorvotorPicklistsAndProposalsWithoutRouteViewDefinition.Columns));
            // Called here as well as from SelectionChanged, so the lines grid gets its columns and
            // rows even if no selection change fires.
            this.LoadRouteLines();
        }

        /// <summary>Shows the lines of the selected route.</summary>
        private void LoadRouteLines()
        {
            // DataBoundItem is a DataRowView because every DataSource here is a DataTable.
            // CurrentRow is null when the routes grid has no rows.
            var route = m_gridRoutes.CurrentRow?.DataBoundItem as DataRowView;
            // With no current route the filter becomes "RouteDocEntry = -1". A route whose
            // DocEntry is 12 gives "RouteDocEntry = 12".
            m_gridRouteLines.DataSource = Read<NorvotorRouteLinesWithDetailsView>(ROUTE_LINES_VIEW,
                "RouteDocEntry = " + (route == null ? -1 : Convert.ToInt32(route[NorvotorOpenRoutesViewDefinition.Columns.DocEntry.NAME])),
                typeof(NorvotorRouteLinesWithDetailsViewDefinition.Columns));
        }

        /// <summary>Reads a view through its view object class into a table of the definition's columns.</summary>
        private static DataTable Read<T>(string viewName, string whereClause, Type definitionColumns) where T : PmxViewObject, new()
        {
            // Each nested type must have a static NAME field. Otherwise GetField returns null and
            // the GetValue call throws.
            var columns = definitionColumns.GetNestedTypes().Select(c => (string)c.GetField("NAME").GetValue(null)).ToList();
            var table = new DataTable(viewName);
            // Columns.Add(name) creates string-typed columns, one per definition column, in the
            // order of the list.
            foreach (var column in columns) table.Columns.Add(column);
            using (var connection = PmxDbConnectionMgr.GI.GetOpenDbConnection())
            {
                // The connection lives only for this read and is disposed once all rows are copied
                // into the table.
                foreach (T view in PmxViewObject.GetList<T>(connection, viewName, whereClause))
                {
                    // Values are read by the same names, in the same order, so each array lines up
                    // with the table's columns.
                    table.Rows.Add(columns.Select(c => view[c]).ToArray());
                }
            }
            return table;
        }
        #endregion
    }
}
