// Stand-in for the maker's UI framework (Fensanix.Foundation.SboGui.*, WinGui.Sbo, Globalization) and
// the add-on runner (SboAddOn) that SAP Business One loads plug-ins through. Forms, controls, grids and
// data sources are in-memory objects that keep what the code sets; a driver (the host example, a test)
// raises the events the SAP client would raise and reads back values, marks and status-bar messages.
// The licence service refuses every licence: a registered form or action never opens from a menu.
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Foundation.Globalization;
using Fensanix.Foundation.SboGui.Attributes;
using Fensanix.Foundation.SboGui.Controls;
using Fensanix.Foundation.SboGui.Controls.Grid;
using Fensanix.Foundation.SboGui.Data;
using Fensanix.Foundation.SboGui.Forms;
using Fensanix.Foundation.SboGui.Utilities;
using Fensanix.Foundation.WinGui.Sbo;

namespace Fensanix.Foundation.Globalization
{
    /// <summary>The screen localizer. It holds no translations: a key's text is its last part in words
    /// ("Menu.CountLocations" reads "Count Locations"), and a message's arguments follow it.</summary>
    public class ScreenLocalizer
    {
        public string GetMessage(string key, params object[] args)
        {
            var text = Regex.Replace(key.Substring(key.LastIndexOf('.') + 1), "(?<=[a-z])(?=[A-Z])", " ");
            return args.Length == 0 ? text : text + ": " + string.Join(", ", args);
        }

        /// <summary>Gives the grid's columns their localized titles.</summary>
        public void LocalizeSboControl(SboGrid grid)
        {
            foreach (var column in grid.Columns) column.Title = GetMessage(grid.LocalizationKey + "." + column.UniqueID);
        }
    }
}

namespace Fensanix.Foundation.Utilities
{
    public static class LocalizerHelper
    {
        public static string GetMessage(ScreenLocalizer localizer, string key) => localizer.GetMessage(key);
    }
}

namespace Fensanix.Foundation.WinGui.Sbo
{
    /// <summary>A Windows form that shows a .NET control for the add-on.</summary>
    public class SboWinForm : System.Windows.Forms.Form
    {
        public string LocalizationKey { get; set; }
    }
}

namespace Fensanix.Foundation.SboGui
{
    public enum SboStatusBarMessageTime { smt_Medium, smt_Long }

    public enum SboStatusBarMessageType { sbmt_Information, sbmt_Success, sbmt_Error }

    public enum SboUserPermissionOptions { AuthorizationGranted }

    public enum SboFormMode { fm_OK_MODE, fm_UPDATE_MODE }

    /// <summary>SAP's object types.</summary>
    public enum SboBusinessObjectType { boitem_masterdata = 4, bowarehouse = 64 }

    public enum SboConditionOperation { co_EQUAL }

    public enum SboConditionReleationship { cr_NONE, cr_AND, cr_OR }

    public class StatusBarMessage
    {
        public StatusBarMessage(string text, SboStatusBarMessageTime time, SboStatusBarMessageType type)
        {
            Text = text;
            Time = time;
            Type = type;
        }

        public string Text { get; }
        public SboStatusBarMessageTime Time { get; }
        public SboStatusBarMessageType Type { get; }

        public override string ToString() => Type + ": " + Text;
    }

    public class MenuEventArgs : EventArgs
    {
        public MenuEventArgs(string menuUID, bool beforeAction)
        {
            MenuUID = menuUID;
            BeforeAction = beforeAction;
        }

        public string MenuUID { get; }
        public bool BeforeAction { get; }
    }

    public class ItemEventArgs : EventArgs
    {
        public ItemEventArgs(int row, bool beforeAction)
        {
            Row = row;
            BeforeAction = beforeAction;
        }

        public int Row { get; }
        public bool BeforeAction { get; }
    }

    /// <summary>The licence service: this stand-in refuses every licence.</summary>
    public static class SboLicenseService
    {
        public static bool IsLicensed(string licenseType) => false;
    }

    /// <summary>The add-on runner: the company connection, the SAP client, the plug-ins and their registrations.</summary>
    public class SboAddOn
    {
        private static readonly ILog s_log = LogProvider.GetLogger(typeof(SboAddOn));
        private readonly List<Tuple<string, string, EventHandler<MenuEventArgs>>> m_menuRegistrations = new List<Tuple<string, string, EventHandler<MenuEventArgs>>>();

        public SboAddOn(string connectionString)
        {
            SboConnection = new SboConnection(connectionString);
            SboConnection.Open();
            PmxDbConnectionMgr.GI.SetConnectionSource(connectionString);
            Application = new SAPbouiCOM.Application();
            AddOnMenu = SboApplicationHelper.AddMenuItem(Application, Application.Menus.Item("43520"), "PMX_ADDON", "Warehouse", SAPbouiCOM.BoMenuType.mt_POPUP);
            FormHelper = new FormHelper(this);
        }

        public SboConnection SboConnection { get; }
        public SAPbouiCOM.Application Application { get; }
        /// <summary>The warehouse add-on's own menu, under Modules.</summary>
        public SAPbouiCOM.MenuItem AddOnMenu { get; }
        public FormHelper FormHelper { get; }
        public ScreenLocalizer ScreenLocalizer { get; } = new ScreenLocalizer();
        public CultureInfo Language { get; } = CultureInfo.CurrentCulture;
        public List<SboAddOnPlugin> Plugins { get; } = new List<SboAddOnPlugin>();
        public List<SboForm> Forms { get; } = new List<SboForm>();
        public List<StatusBarMessage> StatusBarMessages { get; } = new List<StatusBarMessage>();
        public List<string> MessageBoxes { get; } = new List<string>();

        /// <summary>Registers a form class to open from the menu of its SboForm attribute, for users with the licence.</summary>
        public void RegisterSboForm(Type formType, string licenseType)
        {
            var form = formType.GetCustomAttribute<SboFormAttribute>();
            m_menuRegistrations.Add(Tuple.Create<string, string, EventHandler<MenuEventArgs>>(form.MenuUID, licenseType, (sender, e) =>
            {
                var instance = (SboForm)Activator.CreateInstance(formType, this, form.FormType + "_" + Forms.Count, null);
                instance.Initialize();
            }));
        }

        /// <summary>Registers an action to run from a menu, for users with the licence.</summary>
        public void RegisterMenuItemEventAction(string menuUID, string actionCode, EventHandler<MenuEventArgs> action, string licenseType)
        {
            s_log.Debug("Action " + actionCode + " on menu " + menuUID);
            m_menuRegistrations.Add(Tuple.Create(menuUID, licenseType, action));
        }

        /// <summary>Shows a .NET control in a window of its own.</summary>
        public void ShowDotNetFormOrSboContainer(Type containerFormType, Type controlType, string formType)
        {
            var form = CreateForm((UserControl)Activator.CreateInstance(controlType));
            form.Name = formType;
            form.Show();
        }

        public SboWinForm CreateForm(UserControl control)
        {
            var form = new SboWinForm();
            control.Dock = DockStyle.Fill;
            form.Controls.Add(control);
            return form;
        }

        /// <summary>Adds or updates a user permission (OUPT).</summary>
        public void AddUpdateUserPermission(string permissionId, string name, string formType, SboUserPermissionOptions options, string parentId)
        {
            SboConnection.Execute("INSERT OR REPLACE INTO OUPT (PermId, Name, FormType, Options, ParentId) VALUES (@p0, @p1, @p2, @p3, @p4)",
                permissionId, name, formType, options.ToString(), parentId);
        }

        public void SetStatusBarMessage(string message) =>
            SetStatusBarMessage(message, SboStatusBarMessageTime.smt_Medium, SboStatusBarMessageType.sbmt_Information);

        public void SetStatusBarMessage(string format, SboStatusBarMessageTime time, SboStatusBarMessageType type, params object[] args) =>
            StatusBarMessages.Add(new StatusBarMessage(args.Length == 0 ? format : string.Format(format, args), time, type));

        public void SetStatusBarMessageLocalized(string key, SboStatusBarMessageTime time, SboStatusBarMessageType type) =>
            SetStatusBarMessage(ScreenLocalizer.GetMessage(key), time, type);

        public void ShowMessageBoxLocalized(string key, MessageBoxButtons buttons, params object[] args) =>
            MessageBoxes.Add(ScreenLocalizer.GetMessage(key, args));

        /// <summary>Raises the SAP client's menu event (before, then after action) to the registrations, the plug-ins and the open forms.</summary>
        public void RaiseMenuEvent(string menuUID)
        {
            if (!Application.Menus.Exists(menuUID)) throw new ArgumentException("Menu not found: " + menuUID);
            foreach (var beforeAction in new[] { true, false })
            {
                var e = new MenuEventArgs(menuUID, beforeAction);
                foreach (var registration in m_menuRegistrations.Where(r => r.Item1 == menuUID && !beforeAction))
                {
                    if (SboLicenseService.IsLicensed(registration.Item2))
                        registration.Item3(this, e);
                    else
                        SetStatusBarMessage("The licence {0} is refused", SboStatusBarMessageTime.smt_Medium, SboStatusBarMessageType.sbmt_Error, registration.Item2);
                }
                foreach (var plugin in Plugins) plugin.OnMenuEvent(e);
                foreach (var form in Forms.ToList()) form.RaiseMenuEvent(e);
            }
        }
    }

    /// <summary>A plug-in of the add-on.</summary>
    public abstract class SboAddOnPlugin
    {
        private static readonly ILog s_log = LogProvider.GetLogger(typeof(SboAddOnPlugin));

        protected SboAddOnPlugin(SboAddOn addOn)
        {
            AddOn = addOn;
            addOn.Plugins.Add(this);
        }

        public SboAddOn AddOn { get; }

        public virtual void InitializePlugin() => s_log.Info("Initializing " + GetType().Name);

        public virtual void OnMenuEvent(MenuEventArgs e) { }

        public virtual void AddMenuItems(SAPbouiCOM.Application application, SAPbouiCOM.MenuItem rootMenuItem, SAPbouiCOM.MenuItem addOnMenuItem) { }
    }

    /// <summary>Freezes a form while it lives.</summary>
    public sealed class Freezer : IDisposable
    {
        private readonly SboForm m_form;

        public Freezer(SboForm form)
        {
            m_form = form;
            m_form.FreezeCount++;
        }

        public void Dispose() => m_form.FreezeCount--;
    }

    /// <summary>A form of the SAP client.</summary>
    public class SboForm
    {
        private Size m_size = new Size(600, 400);

        public SboForm(SboAddOn parent, string formUID, SboForm parentForm)
        {
            Parent = parent;
            UniqueID = formUID;
            ParentForm = parentForm;
            Controls = new SboControls(this);
            DataTables = new SboDataTables(this);
            parent.Forms.Add(this);
        }

        public SboAddOn Parent { get; }
        public string UniqueID { get; }
        public SboForm ParentForm { get; }
        public string Title { get; set; }
        public string LocalizationKey { get; set; }
        public Point Location { get; set; }
        public int Width => m_size.Width;
        public int Height => m_size.Height;
        public int FreezeCount { get; internal set; }
        public SboFormMode FormMode { get; set; }
        public SboControl ActiveControl { get; set; }
        public SboControls Controls { get; }
        public SboUserDataSources UserDataSources { get; } = new SboUserDataSources();
        public SboChooseFromLists ChooseFromLists { get; } = new SboChooseFromLists();
        public SboDBDataSources DBDataSources => new SboDBDataSources(this);
        public SboDataTables DataTables { get; }
        public HashSet<string> DisabledMenus { get; } = new HashSet<string>();
        public SAPbouiCOM.Form InternalSboFormObject { get; } = new SAPbouiCOM.Form();
        public SAPbouiCOM.Application InternalSboApplicationObject => Parent.Application;

        public Size Size
        {
            get { return m_size; }
            set
            {
                m_size = value;
                OnResize();
            }
        }

        public virtual void Initialize() => FormMode = SboFormMode.fm_OK_MODE;

        public void DisableMenu(string menuUID) => DisabledMenus.Add(menuUID);

        public void SetActiveControl(SboControl control) => ActiveControl = control;

        /// <summary>The SAP client's right click on a row of the form (driver).</summary>
        public void RaiseRightClick(int row, bool beforeAction) => OnRightClick(this, new ItemEventArgs(row, beforeAction));

        internal void RaiseMenuEvent(MenuEventArgs e) => OnAllMenuEvents(e);

        protected virtual void OnRightClick(SboForm sender, ItemEventArgs e) { }

        protected virtual void OnAllMenuEvents(MenuEventArgs e) { }

        protected virtual void OnResize() { }
    }
}

namespace Fensanix.Foundation.SboGui.Attributes
{
    public enum SboFormLoadType { PerInstance }

    [AttributeUsage(AttributeTargets.Class)]
    public class SboFormAttribute : Attribute
    {
        public SboFormAttribute(SboFormLoadType loadType, string formType, string menuUID)
        {
            LoadType = loadType;
            FormType = formType;
            MenuUID = menuUID;
        }

        public SboFormLoadType LoadType { get; }
        public string FormType { get; }
        public string MenuUID { get; }
    }
}

namespace Fensanix.Foundation.SboGui.Forms
{
    /// <summary>Helps to open forms of the add-on.</summary>
    public class FormHelper
    {
        public FormHelper(SboAddOn addOn) { AddOn = addOn; }

        public SboAddOn AddOn { get; }
    }

    /// <summary>A SAP form that hosts a .NET control.</summary>
    public class PmxStandardDotNETControlSboForm : SboForm
    {
        public PmxStandardDotNETControlSboForm(SboAddOn parent, string formUID, SboForm parentForm) : base(parent, formUID, parentForm) { }
    }
}

namespace Fensanix.Foundation.SboGui.Utilities
{
    public static class SboApplicationHelper
    {
        /// <summary>Adds a menu under a parent; an existing menu of that UID is replaced, or kept when not replaceExisting.</summary>
        public static SAPbouiCOM.MenuItem AddMenuItem(SAPbouiCOM.Application application, SAPbouiCOM.MenuItem parent, string uid, string caption,
            SAPbouiCOM.BoMenuType type, bool replaceExisting = true)
        {
            if (application.Menus.Exists(uid))
            {
                if (!replaceExisting) return application.Menus.Item(uid);
                application.Menus.RemoveEx(uid);
            }
            return parent.SubMenus.Add(uid, caption, type, parent.SubMenus.Count);
        }
    }

    public static class SboBusinessObjectTypeHelper
    {
        public static string BusinessObjectTypeAsString(SboBusinessObjectType type) => ((int)type).ToString(CultureInfo.InvariantCulture);
    }
}
