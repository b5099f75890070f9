/*
 * Drives the configurator's main window and its edit dialogs against the sample database, then
 * checks both what the window lists and what rows were saved. Each test runs its window inside Run
 * and reaches controls, fields and methods of the window by name through the Ui helpers. Database
 * checks come after Run returns, once the window has been disposed. The constructor restores the
 * sample rows before every test, so each test starts from the three sources CML GSM 1, CML GSM 2
 * and Jupiter.
 */
using System.Linq;
using System.Windows.Forms;
using AndromedaEventSourceConfig;
using CMLWindowsServiceConfig;
using Tests.Database;
using Xunit;
using static Tests.Configurator.Ui;

namespace Tests.Configurator
{
    /// <summary>
    /// Shares the Andromeda collection with the database tests, so xUnit runs them one at a time
    /// and one test's Reset cannot wipe rows another test is using.
    /// </summary>
    [Collection("Andromeda")]
    public class ConfiguratorTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the reset runs before every test rather
        /// than once per class.
        /// </summary>
        public ConfiguratorTests()
        {
            AndromedaDatabase.Reset();
        }

        static object Db(string sql, params object[] args)
        {
            return AndromedaDatabase.Scalar(sql, args);
        }

        [Fact]
        public void TheWindowListsTheSourcesAndTheSelectedRowFillsTheDetails()
        {
            Run(() =>
            {
                using (frmMain main = OpenMain())
                {
                    // The sample rows, in the order the window lists them.
                    Assert.Equal(new[] { "CML GSM 1", "CML GSM 2", "Jupiter" }, Titles(main));

                    // Selecting CML GSM 2 shows the details group with its host:port, its channel
                    // type and its object number shift of 1000.
                    Select(main, "CML GSM 2");
                    Assert.True(Field<GroupBox>(main, "gbDetails").Visible);
                    Assert.Equal("0.0.0.0:18202", Field<Label>(main, "lblNetworkInterfaceValue").Text);
                    Assert.Equal("Ethernet", Field<Label>(main, "lblChannelNumberValue").Text);
                    Assert.Equal("1000", Field<Label>(main, "lblObjNumShiftValue").Text);
                    Assert.True(Field<Label>(main, "lblObjNumShiftValue").Visible);

                    // Selecting Jupiter refills the same labels and hides the shift label, which
                    // the CML row showed.
                    Select(main, "Jupiter");
                    Assert.Equal("0.0.0.0:18301", Field<Label>(main, "lblNetworkInterfaceValue").Text);
                    Assert.False(Field<Label>(main, "lblObjNumShiftValue").Visible);
                    Assert.Equal("Приборы Юпитер", Field<Label>(main, "lblDescriptionValue").Text);
                }
            });
        }

        [Fact]
        public void AddingACmlAndAJupiterSourceSavesThemAndListsThem()
        {
            Run(() =>
            {
                using (frmMain main = OpenMain())
                {
                    // The CML dialog is given host, port, shift and ping interval; the Jupiter
                    // dialog below gets only a name and a port, so its other fields keep their
                    // defaults.
                    Edit(main, "_btnAddCmlEventSource", dialog =>
                    {
                        Set(dialog, "txtName", "CML GSM 3");
                        Set(dialog, "txtHost", "0.0.0.0");
                        Set(dialog, "txtPort", "18203");
                        Set(dialog, "txtObjNumShift", "2000");
                        Set(dialog, "txtPingInterval", "45");
                        Click(dialog, "btnOk");
                    });
                    Edit(main, "_btnAddJupiterEventSource", dialog =>
                    {
                        Set(dialog, "txtName", "Jupiter 2");
                        Set(dialog, "txtPort", "18302");
                        Click(dialog, "btnOk");
                    });

                    // New sources are listed after the sample rows, in the order they were added.
                    Assert.Equal(new[] { "CML GSM 1", "CML GSM 2", "Jupiter", "CML GSM 3", "Jupiter 2" }, Titles(main));
                }
            });
            // The ::text cast returns the uuid as a string so that it compares with the literal;
            // each added source must carry its own type id.
            Assert.Equal("c814715a-a83b-4ab4-b181-8e517da02f7c", Db("SELECT EventSourceTypeId::text FROM dbo.EventSource WHERE Name = 'CML GSM 3'"));
            // Params is one key=value string: shift, host and port must sit next to each other in
            // this order, and the ping interval comes later as its own pair.
            Assert.Contains("ObjNumShift=2000;Host=0.0.0.0;Port=18203;", (string)Db("SELECT Params FROM dbo.EventSource WHERE Name = 'CML GSM 3'"));
            Assert.Contains(";PingInterval=45", (string)Db("SELECT Params FROM dbo.EventSource WHERE Name = 'CML GSM 3'"));
            Assert.Equal("650d092e-23a1-4d27-a3ec-e8835bd0943a", Db("SELECT EventSourceTypeId::text FROM dbo.EventSource WHERE Name = 'Jupiter 2'"));
            // The Jupiter source's params hold no CryptoMethod key.
            Assert.DoesNotContain("CryptoMethod", (string)Db("SELECT Params FROM dbo.EventSource WHERE Name = 'Jupiter 2'"));
        }

        [Fact]
        public void EditingASourceSavesItsNewValues()
        {
            // Set inside the dialog lambda and checked after Run, so the assert runs outside the
            // window.
            bool restart = false;
            Run(() =>
            {
                using (frmMain main = OpenMain())
                {
                    Select(main, "CML GSM 1");
                    Edit(main, "btnEdit", dialog =>
                    {
                        // The dialog opens with the selected row's saved port.
                        Assert.Equal("18201", Field<TextBox>(dialog, "txtPort").Text);
                        Set(dialog, "txtName", "CML GSM 1a");
                        Set(dialog, "txtPort", "18211");
                        Click(dialog, "btnOk");
                        // Read after OK: changing the port must mark the services for a restart.
                        restart = dialog.ServicesWillRestarted;
                    });
                    Assert.Equal(new[] { "CML GSM 1a", "CML GSM 2", "Jupiter" }, Titles(main));
                }
            });
            Assert.True(restart);
            // The row is looked up by its new name, so the rename was saved as well.
            Assert.Contains("Port=18211;", (string)Db("SELECT Params FROM dbo.EventSource WHERE Name = 'CML GSM 1a'"));
        }

        // A Yes/No message box can't be answered here: these run what follows the Yes, through the
        // same calls as frmMain's handlers.
        [Fact]
        public void DeletingEnablingAndDisablingAreSavedAndListed()
        {
            Run(() =>
            {
                using (frmMain main = OpenMain())
                {
                    Select(main, "CML GSM 2");
                    // Rebuilds the config from the selected row; disabling and saving it, then
                    // reloading with GetEventSources, makes the row show as disabled.
                    var config = (EventSourceConfig)Call(main, "GetConfigFromCurrentRow");
                    config.Disable();
                    DBWorker.ModifyEventSourceConfig(config, 2, config.EventSourceType);
                    Call(main, "GetEventSources");
                    Assert.False(Field<DSEventSource>(main, "_dsEventSource").EventSource.Rows.Cast<DSEventSource.EventSourceRow>().Single(r => r.Title == "CML GSM 2").Enabled);
                    Select(main, "CML GSM 2");
                    // With the row disabled, the enable button is offered for it.
                    Assert.True(Field<ToolStripButton>(main, "btnEnable").Visible);

                    config = (EventSourceConfig)Call(main, "GetConfigFromCurrentRow");
                    string msg;
                    // The conflict check must return true before re-enabling; it compares the
                    // config against the configs the window loaded into _configs.
                    Assert.True(EventSourceConfig.TestConflictedConfigurations(config, Field<System.Collections.Generic.List<EventSourceConfig>>(main, "_configs"), out msg));
                    config.Enable();
                    // No reload follows this save, so the enabled state is checked in the database
                    // after Run.
                    DBWorker.ModifyEventSourceConfig(config, 2, config.EventSourceType);

                    Select(main, "Jupiter");
                    config = (EventSourceConfig)Call(main, "GetConfigFromCurrentRow");
                    // After this call and the reload, Jupiter is neither listed nor found in the
                    // table.
                    DBWorker.ModifyEventSourceConfig(config, 3, config.EventSourceType);
                    Call(main, "GetEventSources");
                    Assert.Equal(new[] { "CML GSM 1", "CML GSM 2" }, Titles(main));
                }
            });
            Assert.Equal(true, Db("SELECT Enabled FROM dbo.EventSource WHERE Name = 'CML GSM 2'"));
            Assert.Equal(0L, Db("SELECT count(*) FROM dbo.EventSource WHERE Name = 'Jupiter'"));
        }

        [Theory]
        [InlineData("70000", "Ошибка")]   // port out of range
        [InlineData("18201", "Внимание")] // 0.0.0.0:18201 is taken by an enabled CML source
        public void RefusedInputSavesNothingAndKeepsTheDialogOpen(string port, string caption)
        {
            // Both are captured inside the dialog lambda and asserted after Run.
            string shown = null;
            bool stillOpen = false;
            Run(() =>
            {
                using (frmMain main = OpenMain())
                {
                    Edit(main, "_btnAddCmlEventSource", dialog =>
                    {
                        Set(dialog, "txtName", "Refused");
                        Set(dialog, "txtHost", "0.0.0.0");
                        Set(dialog, "txtPort", port);
                        Set(dialog, "txtInternalNumber", "9010");
                        // Registered before OK, so the message box that OK opens is recorded and
                        // closed instead of blocking the dialog.
                        WhenShown(IsMessageBox, box => { shown = box.Text; box.Close(); });
                        Click(dialog, "btnOk");
                        // Sampled before Cancel: a refused OK must leave the dialog visible and
                        // without an OK result.
                        stillOpen = dialog.Visible && dialog.DialogResult != DialogResult.OK;
                        // Cancel closes the dialog without saving.
                        Click(dialog, "btnCancel");
                    });
                    Assert.Equal(3, Titles(main).Length);
                }
            });
            Assert.Equal(caption, shown);
            Assert.True(stillOpen);
            // Still only the three sample rows, whichever refusal happened.
            Assert.Equal(3L, Db("SELECT count(*) FROM dbo.EventSource"));
        }

        [Fact]
        public void EnablingASourceThatConflictsIsRefused()
        {
            Db("INSERT INTO dbo.EventSource (EventSourceTypeId, Name, Enabled, Params) VALUES ('c814715a-a83b-4ab4-b181-8e517da02f7c', 'Clash', false, @p0)",
                "InternalNumber=9011;CommChannelNum=3;ObjNumShift=0;Host=127.0.0.1;Port=18201;ChannelType=5;CryptoMethod=1;PingInterval=60");
            Run(() =>
            {
                using (frmMain main = OpenMain())
                {
                    Select(main, "Clash");
                    var config = (EventSourceConfig)Call(main, "GetConfigFromCurrentRow");
                    string msg;
                    Assert.False(EventSourceConfig.TestConflictedConfigurations(config, Field<System.Collections.Generic.List<EventSourceConfig>>(main, "_configs"), out msg));
                    Assert.Contains("CML GSM 1 (0.0.0.0:18201)", msg);
                }
            });
        }
    }
}
