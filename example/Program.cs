// The host's part, and no more: SAP Business One's extension runner that runs the pick list robot,
// and SAP Business One loading the add-on plug-in through the add-on runner.
//   mono Example.exe robot           loads the class registered for MEF_PLRB and runs it with the PLRBT parameters
//   mono Example.exe addon [MENU...] starts the plug-in, prints the menu tree, then raises each menu's event
using System;
using System.Linq;
using System.Reflection;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.Providers;
using Fensanix.Foundation.Data.Sbo.Utilities;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Foundation.SboGui;
using Fensanix.Sbo.Garratec.Norvotor.AddOnPlugin;
using Fensanix.Sbo.Garratec.Data.Generators.PickListRobot;

namespace Norvotor.Example
{
    /// <summary>
    /// Runs one of two modes against the same company database, chosen by the first argument. Exits
    /// with 0 after either run and with 2 when the mode is missing or unknown.
    /// </summary>
    internal static class Program
    {
        /// <summary>The company database of the Tools program: SBODemo_US_53.sqlite in the working folder.</summary>
        private const string CONNECTION_STRING = "CompanyDB=SBODemo_US_53";

        /// <summary>
        /// Logger handed to the recordset query helper in the robot run.
        /// </summary>
        private static readonly ILog s_log = LogProvider.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static int Main(string[] args)
        {
            // Only args[0] selects the mode. After "addon", every further argument is a menu UID,
            // so "addon 1 2" raises menu 1, then menu 2.
            if (args.Length > 0 && args[0] == "robot")
            {
                RunPickListRobot();
                return 0;
            }
            if (args.Length > 0 && args[0] == "addon")
            {
                RunAddOn(args.Skip(1).ToArray());
                return 0;
            }
            Console.Error.WriteLine("usage: Example.exe robot | addon [MENU_UID...]");
            return 2;
        }

        /// <summary>
        /// The plug-in is initialized before it adds its menus, and the menu tree is printed before
        /// any menu event is raised. Startup status messages therefore print before the per-menu
        /// output.
        /// </summary>
        private static void RunAddOn(string[] menuUIDs)
        {
            var addOn = new SboAddOn(CONNECTION_STRING);
            var plugin = new PmxNorvotorAddOnPlugin(addOn);
            plugin.InitializePlugin();
            // Item finds any menu by UID, not only top-level ones. An unknown UID throws
            // ArgumentException.
            var modules = addOn.Application.Menus.Item("43520");
            plugin.AddMenuItems(addOn.Application, modules, addOn.AddOnMenu);
            PrintMenu(modules, "");
            PrintStatusBar(addOn, 0);

            foreach (var menuUID in menuUIDs)
            {
                Console.WriteLine("Menu " + menuUID);
                // Counts the status bar messages before the event so only the ones it adds are
                // printed. For example, with 3 messages before and 5 after, messages 4 and 5
                // print.
                var seen = addOn.StatusBarMessages.Count;
                addOn.RaiseMenuEvent(menuUID);
                PrintStatusBar(addOn, seen);
            }
        }

        private static void PrintMenu(SAPbouiCOM.MenuItem menu, string indent)
        {
            // Prints the UID and the quoted caption, plus an image path only when one was set.
            // Recursion indents each sub menu level by two more spaces.
            Console.WriteLine("{0}{1} \"{2}\"{3}", indent, menu.UID, menu.String, menu.Image == null ? "" : " image " + menu.Image);
            foreach (var sub in menu.SubMenus) PrintMenu(sub, indent + "  ");
        }

        private static void PrintStatusBar(SboAddOn addOn, int from)
        {
            foreach (var message in addOn.StatusBarMessages.Skip(from)) Console.WriteLine("  status bar " + message);
        }

        private static void RunPickListRobot()
        {
            using (var connection = new SboConnection(CONNECTION_STRING))
            {
                connection.Open();
                string className, assemblyName, parameterGroupCode;
                // Only the first registration row is read. If there is no row, the run stops with
                // InvalidOperationException.
                using (var rs = SboRecordsetHelper.RunQuery(s_log, "SELECT ClassName, AssemblyName, ParameterGroupCode FROM PMX_EXTE WHERE Code = 'MEF_PLRB'", connection))
                {
                    if (rs.EoF) throw new InvalidOperationException("The extension MEF_PLRB is not registered: run the Tools program first.");
                    className = rs.GetTypedValue<string>("ClassName");
                    assemblyName = rs.GetTypedValue<string>("AssemblyName");
                    parameterGroupCode = rs.GetTypedValue<string>("ParameterGroupCode");
                }

                // Type.GetType throws if the assembly-qualified name does not resolve. The
                // instance must implement IPickListRobot and derive from SboProvider, or a cast
                // throws InvalidCastException.
                var robot = (IPickListRobot)Activator.CreateInstance(Type.GetType(className + ", " + assemblyName, true));
                ((SboProvider)robot).Connection = connection;
                var parameters = new PmxParameterValueProvider(connection).GetParameterValuesAsDictionary(parameterGroupCode, true, true);
                robot.PerformPickListRobot(null, null, parameters);
                Console.WriteLine("Pick list robot run done");
            }
        }
    }
}
