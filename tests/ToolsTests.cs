/*
 * An xUnit test that sets a mail-host parameter on a Company, runs the tools program by name, and
 * then checks with SQL queries that the install created its views, a user-defined object, a user
 * field with a default, and an extension with its parameters. The expected counts are written as
 * long values.
 */
using System;
using Xunit;

namespace Norvotor.Tests
{
    public class ToolsTests
    {
        [Fact]
        public void Main_InstallsTheNorvotorObjects_AndRunsAgain()
        {
            using (var company = new Company())
            {
                company.SetParameter("PLRB_MH", "localhost:25");
                Company.RunProgram("Fensanix.Sbo.Garratec.Norvotor.Tools");

                foreach (var view in new[] { "PMX_MEF_SALES_ORDERS_FOR_PROPOSALS", "PMX_MEF_SALES_ORDER_LINES_TO_CLOSE", "PMX_MEF_REPORT_FOR_MAIL" })
                    Assert.Equal(1L, company.Scalar($"SELECT COUNT(*) FROM sqlite_master WHERE type = 'view' AND name = '{view}'"));
                // A count of zero requires the table to exist and to have no rows.
                Assert.Equal(0L, company.Scalar("SELECT COUNT(*) FROM PMX_M_PRLO"));

                Assert.Equal(0L, company.Scalar("SELECT COUNT(*) FROM \"@PMX_MEF_ALUOM2\""));
                Assert.Equal(new object[] { "PMX_MEF_ALUOM2", "Allowed users update Uom2 qty", "Y", "Code,Name" },
                    company.Rows("SELECT TableName, Name, CanDefForm, FindColumns FROM OUDO WHERE Code = 'PMX_MEF_ALUOM2'")[0]);

                Assert.Equal(new object[] { "Show in Load Builder?", "Y", "Y" },
                    company.Rows("SELECT Descr, \"NotNull\", Dflt FROM CUFD WHERE TableID = 'OSHP' AND AliasID = 'PMX_M_SILB'")[0]);
                // The insert leaves U_PMX_M_SILB unset, so the next assertion sees the default 'Y'
                // that CUFD records.
                company.Execute("INSERT INTO OSHP (TrnspCode, TrnspName) VALUES (1, 'Truck')");
                Assert.Equal("Y", company.Scalar("SELECT U_PMX_M_SILB FROM OSHP"));

                Assert.Equal(new object[] { "Norvotor Pick List robot", "Fensanix.Sbo.Garratec.Norvotor.Generators.PickListRobot.PickListRobot", "PLRBT" },
                    company.Rows("SELECT Name, ClassName, ParameterGroupCode FROM PMX_EXTE WHERE Code = 'MEF_PLRB'")[0]);
                // The extension MEF_PLRB must own exactly nine parameter rows.
                Assert.Equal(9L, company.Scalar("SELECT COUNT(*) FROM PMX_EXPA WHERE ExtensionCode = 'MEF_PLRB'"));
                Assert.Equal(new object[] { "SalesOrderDocDueDate, SalesOrderDocEntry", "CONVSTR" },
                    company.Rows("SELECT DefaultValue, ConvertorCode FROM PMX_EXPA WHERE Code = 'MEF_PLRB.PLRB_VSO'")[0]);
                Assert.Equal("CONVPW", company.Scalar("SELECT ConvertorCode FROM PMX_EXPA WHERE ParameterCode = 'PLRB_MPW'"));
                Assert.Equal("localhost:25", company.Scalar("SELECT Value FROM PMX_EXPA WHERE ParameterCode = 'PLRB_MH'"));
            }
        }
    }
}
