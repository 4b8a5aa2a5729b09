/*
 * Adds the Norvotor features to an SBO add-on plugin. Initialization registers a user permission
 * inside a transaction, then a count-locations form and a menu action, and AddMenuItems builds the
 * menu tree under the root and add-on menus. Menu events that arrive after the action are routed
 * by menu UID. Route planning opens a WinForms control on its own STA thread with its own message
 * loop, while the pick list robot is called directly on the event thread, using parameters read
 * through the SBO connection. InitializePlugin sets the form helper that the route planning thread
 * is started with.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.WinGui.Sbo;
using Fensanix.Sbo.Garratec.Norvotor.AddOnPlugin.Definitions;
using Fensanix.Sbo.Garratec.Norvotor.AddOnPlugin.Forms;
using SAPbouiCOM;
using Fensanix.Foundation.Data.Sbo.Providers;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Foundation.Globalization;
using Fensanix.Foundation.SboGui;
using Fensanix.Foundation.SboGui.Forms;
using Fensanix.Foundation.SboGui.Utilities;
using Fensanix.Sbo.Garratec.Data;
using Fensanix.Sbo.Garratec.Norvotor.Gui;
using Fensanix.Sbo.Garratec.Norvotor.Generators.PickListRobot;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using System.Transactions;
using Fensanix.Foundation.Utilities;

namespace Fensanix.Sbo.Garratec.Norvotor.AddOnPlugin
{
    public class PmxNorvotorAddOnPlugin : SboAddOnPlugin
    {
        #region Variables
        /// <summary>
        /// The logger is named after the declaring type, found by reflection, so it works from a
        /// static field initializer.
        /// </summary>
        private static readonly ILog s_log = LogProvider.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private FormHelper m_formHelper;

        /// <summary>
        /// Every form and menu action registration in this class passes this license type.
        /// </summary>
        private string m_mainLicenseType = "AddOnUser";
        #endregion

        #region Class init
        public PmxNorvotorAddOnPlugin(SboAddOn addOn) : base(addOn) { }
        #endregion

        #region Initialize

        /// <summary>
        /// Runs the base initialization first, then caches the add-on's form helper, then writes
        /// permissions, registers forms and binds menu actions, in that order.
        /// </summary>
        public override void InitializePlugin()
        {
            //initialize the base
            base.InitializePlugin();

            m_formHelper = this.AddOn.FormHelper;

            // Failures in here are logged and shown on the status bar rather than thrown, so form
            // and menu registration still runs.
            this.AddUpdateUserPermissions();

            this.RegisterForms();
            this.RegisterMenuItemEventActions();
        }

        #endregion

        #region Register forms and event actions
        /// <summary>
        /// Registers the forms.
        /// </summary>
        private void RegisterForms()
        {
            this.AddOn.RegisterSboForm(typeof(PmxCountLocationsNorvotorForm), m_mainLicenseType);
        }

        /// <summary>
        /// Registers the menu item event actions.
        /// </summary>
        private void RegisterMenuItemEventActions()
        {
            // Binds the route planning UID so that NorvotorRoutePlanning is shown inside a
            // standard .NET-control SBO container form; the two codes are passed as they stand.
            this.AddOn.RegisterMenuItemEventAction(PmxMenuUID.ROUTE_PLANNING, "PMX_RT_DETAIL",
                (sender, e) => this.AddOn.ShowDotNetFormOrSboContainer(typeof(PmxStandardDotNETControlSboForm), typeof(NorvotorRoutePlanning), "PMX_0054"), m_mainLicenseType);
        }
        #endregion

        #region AddUpdateUserPermissions
        /// <summary>
        /// Writes the count-locations permission inside a transaction scope, enlisting the SBO
        /// connection in Transaction.Current so its writes commit or roll back with the scope.
        /// </summary>
        private void AddUpdateUserPermissions()
        {
            // If anything throws before scope.Complete, the scope is disposed uncompleted, so the
            // transaction rolls back, and the exception is caught below.
            try
            {
                //start a new scope
                using (var scope = PmxDbConnection.GetNewTransactionScope())
                {
                    //enlist the current provider in the newly created transaction scope
                    this.AddOn.SboConnection.EnlistTransaction(Transaction.Current);

                    //norvotor count locations
                    AddOn.AddUpdateUserPermission(NorvotorUserPermissionCodes.COUNT_LOCATIONS, "Norvotor Count locations form", NorvotorFormType.NORVOTOR_COUNT_LOCATIONS, SboUserPermissionOptions.AuthorizationGranted, "PMX_PR");

                    //complete the scope
                    scope.Complete();
                }
            }
            catch (Exception ex)
            {
                s_log.Error(ex);
                // ex.Message fills the {0} placeholder, and the message stays on the status bar
                // for the long duration.
                this.AddOn.SetStatusBarMessage("Failed to add/update user permissions: {0}", SboStatusBarMessageTime.smt_Long, SboStatusBarMessageType.sbmt_Error, ex.Message);
            }
        }
        #endregion

        #region OnMenuEvent
        public override void OnMenuEvent(MenuEventArgs e)
        {
            // The base handler runs first so its own menu handling is kept; the switch below only
            // acts once BeforeAction is false, and other UIDs are ignored.
            base.OnMenuEvent(e);

            if (!e.BeforeAction)
            {
                switch (e.MenuUID)
                {
                    case PmxMenuUID.ROUTE_PLANNING:

                        // WinForms needs an STA thread with a message loop; Application.Run blocks
                        // this new thread until the form closes, and the event handler returns as
                        // soon as the thread starts.
                        var thread = new Thread(formHelper => {
                            //create an instance of the route planning control
                            var instance = new NorvotorRoutePlanning();

                            //show the user control on a form
                            var form = this.AddOn.CreateForm(instance);

                            //pass additional information to the form
                            form.LocalizationKey = "Garratec.Norvotor.AddOn.Menu.Routes";
                            form.Text = "Load Builder";
                            form.Height = 600;
                            form.Width = 1300;

                            System.Windows.Forms.Application.Run(form);
                        });
                        thread.SetApartmentState(ApartmentState.STA);
                        // m_formHelper becomes the lambda's start argument, so it must already be
                        // set by InitializePlugin.
                        thread.Start(m_formHelper);

                        break;
                    case PmxMenuUID.EXECUTE_PICK_LIST_ROBOT:

                        // Reads the parameter group "PLRBT" as a dictionary through the add-on's
                        // SBO connection.
                        var provider = new PmxParameterValueProvider(this.AddOn.SboConnection);
                        var pickListRobot = new PickListRobot();
                        pickListRobot.Connection = this.AddOn.SboConnection;
                        
                        // SetStatusBarMessage is passed as a delegate so the robot can write to
                        // the SBO status bar itself.
                        pickListRobot.PerformPickListRobot(null, null, provider.GetParameterValuesAsDictionary("PLRBT", true, true), true, this.AddOn.SetStatusBarMessage);
                       
                        break;
                }
            }
        }
        #endregion

        #region AddMenuItems
        /// <summary>
        /// Calls the base first, then creates a PMX_ROOT popup under the root menu holding Routes
        /// and Sales popups, and a cycle count popup under the add-on menu.
        /// </summary>
        [CLSCompliant(false)]
        public override void AddMenuItems(SAPbouiCOM.Application application, MenuItem rootMenuItem, MenuItem addOnMenuItem)
        {
            //first add sub menus from the base
            base.AddMenuItems(application, rootMenuItem, addOnMenuItem);

            MenuItem norvotorRootMenu = SboApplicationHelper.AddMenuItem(
                application,
                rootMenuItem,
                "PMX_ROOT",
                LocalizerHelper.GetMessage(this.AddOn.ScreenLocalizer, "Garratec.AddOn.Menu.Root"),
                BoMenuType.mt_POPUP, false);
            // The image path is resolved against the executing assembly's folder, so it does not
            // depend on the working directory.
            var imagePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Resources\\Fensanix.jpg");


            // The Routes popup reuses the route planning caption key.
            var norvotorRoutesMenuItem = SboApplicationHelper.AddMenuItem(
                application,
                norvotorRootMenu,
                PmxMenuUID.ROUTES,
                LocalizerHelper.GetMessage(this.AddOn.ScreenLocalizer, "Garratec.Norvotor.AddOn.Menu.RoutePlanning"),
                BoMenuType.mt_POPUP);
            // A failure to set the menu image is only logged, with the path, and building the
            // menus continues.
            try
            {
                norvotorRootMenu.Image = imagePath;
            }
            catch (Exception ex)
            {
                s_log.Error("", ex);
                s_log.ErrorFormat("Load image failed. Path: '{0}'", imagePath);
            }
            SboApplicationHelper.AddMenuItem(
                application,
                norvotorRoutesMenuItem,
                PmxMenuUID.ROUTE_PLANNING,
                LocalizerHelper.GetMessage(this.AddOn.ScreenLocalizer, "Garratec.Norvotor.AddOn.Menu.RoutePlanning"),
                BoMenuType.mt_STRING);



            // The cycle count popup hangs off the add-on menu rather than the Norvotor root.
            MenuItem menuItemCycleCount = SboApplicationHelper.AddMenuItem(
                application,
                addOnMenuItem,
                "PMX_0026",
                LocalizerHelper.GetMessage(this.AddOn.ScreenLocalizer, "Garratec.AddOn.Menu.CycleCount"),
                BoMenuType.mt_POPUP, false);
            SboApplicationHelper.AddMenuItem(
                application,
                menuItemCycleCount,
                NorvotorMenuUID.COUNT_LOCATIONS,
                LocalizerHelper.GetMessage(this.AddOn.ScreenLocalizer, "Garratec.Norvotor.AddOn.Menu.CountLocations"),
                BoMenuType.mt_STRING);

            //NorvotorSales
            var menuItemNorvotorSales = SboApplicationHelper.AddMenuItem(
                application,
                norvotorRootMenu,
                "PMX_0031",
                LocalizerHelper.GetMessage(this.AddOn.ScreenLocalizer, "Garratec.AddOn.Menu.Sales"),
                BoMenuType.mt_POPUP, false);
            SboApplicationHelper.AddMenuItem(
                application,
                menuItemNorvotorSales,
                PmxMenuUID.EXECUTE_PICK_LIST_ROBOT,
                LocalizerHelper.GetMessage(this.AddOn.ScreenLocalizer, "Garratec.Norvotor.AddOn.Menu.ExecutePickListRobot"),
                BoMenuType.mt_STRING);
        }
        #endregion

        #region PmxMenuUID
        /// <summary>
        /// These UIDs must match between AddMenuItems, the switch in OnMenuEvent and the menu
        /// action registration, or clicks are not routed.
        /// </summary>
        internal static class PmxMenuUID
        {
            public const string ROUTES = "MER_ROUTES";

            public const string ROUTE_PLANNING = "MER_ROUTE_PLANNING";

            public const string EXECUTE_PICK_LIST_ROBOT = "MER_EXEC_PLR";

        }
        #endregion
    }
}
