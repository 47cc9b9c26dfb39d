/*
 * Drives the Model Connector plug-in through a Cost Item Register dialog, as a user would, and
 * checks what reaches a ModelServer listening on a fixed local port. The plug-in is loaded once,
 * in the static constructor, before any dialog is built, because ActionManager makes its tool
 * strip from the registered ribbon groups when the dialog is constructed. Each test gets its own
 * dialog over a fresh sample job and redirects standard error into mLog, so that LogManager
 * entries can be asserted. Tests run one at a time because they share Console.Error, the current
 * culture, the static action and ribbon registries, the plug-in's toggle states and port 8084.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ModelStandIn;
using TalvoNix.CostItemServices;
using TalvoNix.CostItemServices.GUI;
using TalvoNix.Model.Client.Plugin;
using TalvoNix.Model.Client.Plugin.GUI;
using TalvoNix.PluginServices;
using TalvoNix.SecurityServices;
using TalvoNix.UserInterface;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModelClientPlugin.Tests
{
    // The plug-in loaded once, as the host loads it, driving a Cost Item Register of the example's sample job
    public class ModelConnectorTests : IDisposable
    {
        /// <summary>
        /// Kept so that Dispose can restore standard error once the test has captured the log.
        /// </summary>
        private readonly TextWriter mStandardError = Console.Error;
        /// <summary>
        /// The quantity theory changes CurrentCulture, and Dispose puts this value back.
        /// </summary>
        private readonly CultureInfo mCulture = CultureInfo.CurrentCulture;
        /// <summary>
        /// LogManager writes "Level: message" to Console.Error, so entries such as "Critical: ..."
        /// end up here.
        /// </summary>
        private readonly StringWriter mLog = new StringWriter();
        /// <summary>
        /// The field initializer runs once for each test instance, so quantities copied by one test
        /// never reach another.
        /// </summary>
        private readonly CostItemRegisterDialog mDialog = new CostItemRegisterDialog(ModelClientExample.Program.CreateSampleJob());

        /// <summary>
        /// Runs once before the first instance is created. A second load could add another group to
        /// rpAction2, and the Load test requires exactly one.
        /// </summary>
        static ModelConnectorTests()
        {
            IPlugin plugin = new ModelClientPluginLoader();
            plugin.Load();
        }

        public ModelConnectorTests()
        {
            Console.SetError(mLog);
            // Show followed by DoEvents processes OnLoad, which sets each button's Enabled state
            // before any test reads it.
            mDialog.Show();
            Application.DoEvents();
        }

        public void Dispose()
        {
            // Disposing the dialog raises its AboutToDispose event before the base form is
            // disposed.
            mDialog.Dispose();
            Console.SetError(mStandardError);
            CultureInfo.CurrentCulture = mCulture;
        }

        [Fact]
        public void Load_AddsTheActionsUnderToolsAndTheirRibbonButtons()
        {
            Type consumer = typeof(CostItemFactoryActionConsumer);
            TalvoNix.SecurityServices.Action connector = ActionRepository.Instance.GetAction(consumer, "ModelConnector");
            // The connector action must hang under the host's own Tools action, which
            // ActionRepository creates in its constructor.
            Assert.Same(ActionRepository.Instance.GetAction(consumer, "Tools"), connector.Parent);
            Assert.Equal(PluginUIContent.ActionCaptionModelConnector, connector.Caption);
            var captions = new Dictionary<string, string>
            {
                ["ToggleSelectInModel"] = PluginUIContent.ActionCaptionToggleSelectInModel,
                ["ToggleSelectInModelFrameSelected"] = PluginUIContent.ActionCaptionToggleSelectInModelFrameSelected,
                ["SyncModelQuantities"] = PluginUIContent.ActionCaptionSyncModelQuantities,
                ["PopulateModelCBS"] = PluginUIContent.ActionCaptionPopulateModelCBS
            };
            foreach (var caption in captions)
            {
                TalvoNix.SecurityServices.Action action = ActionRepository.Instance.GetAction(consumer, caption.Key);
                Assert.Same(connector, action.Parent);
                Assert.Equal(caption.Value, action.Caption);
            }

            RibbonGroupInfo group = RibbonUtil.FindPage(typeof(CostItemRegisterDialog), "rpAction2").Groups.Single();
            Assert.Equal("grpModelConnector", group.Name);
            // The buttons are compared in order, so the ribbon must list them in the order of the
            // captions above.
            Assert.Equal(captions.Keys, group.Buttons.Select(button => button.ActionId));
        }

        [Theory]
        [InlineData("btnToggleSelectInModel")]
        [InlineData("btnToggleSelectInModelFrameSelected")]
        public void Toggle_FlipsItsCheckEachRun(string buttonName)
        {
            // The starting state is read rather than assumed, since the toggle state may outlive a
            // dialog. Two clicks leave the button where it started.
            bool wasChecked = Button(buttonName).Checked;
            Button(buttonName).PerformClick();
            Assert.Equal(!wasChecked, Button(buttonName).Checked);
            Button(buttonName).PerformClick();
            Assert.Equal(wasChecked, Button(buttonName).Checked);
        }

        [Fact]
        public void SendCbs_IsDisabledOnAnEmptySelection()
        {
            // With no codes, Select only clears the selection. The grid's SelectionChanged then
            // refreshes availability against an empty list of selected rows.
            Select();
            Assert.False(Button("btnPopulateModelCBS").Enabled);
            Select("2.10");
            Assert.True(Button("btnPopulateModelCBS").Enabled);
        }

        [Fact]
        public void SelectInModel_SelectsTheRowsElementsAndTheirChildrensOnlyWhileOn()
        {
            using (var model = StartModel())
            {
                SetToggle("btnToggleSelectInModel", true);
                SetToggle("btnToggleSelectInModelFrameSelected", true);
                Select("2");
                // Selecting item 2 covers its own elements and those of its children 2.9, 2.10 and
                // 2.11. Because framing is on, the model reports FrameSelected=true.
                Assert.Equal(new[] { "F-201", "F-202", "C-301", "C-302", "S-401" }, model.Selection);
                Assert.True(model.IsSelectionFramed);
                Select("1.1", "2.10");
                // The elements of item 2 are gone, which shows that a new grid selection replaces
                // the model's selection instead of adding to it.
                Assert.Equal(new[] { "W-101", "W-102", "C-301", "C-302" }, model.Selection);

                // A second register in selection mode, whose selection is checked only by the
                // assertion below, together with the main dialog's selection after the toggle is
                // off.
                using (var selectionDialog = new CostItemRegisterDialog(ModelClientExample.Program.CreateSampleJob()) { IsSelectionModeActive = true })
                {
                    selectionDialog.Show();
                    Application.DoEvents();
                    Select(selectionDialog, "1.2");
                }
                SetToggle("btnToggleSelectInModel", false);
                Select("1.2");
                // The list is unchanged from the earlier assertion, so neither the selection-mode
                // dialog nor selecting with the toggle off altered the model's selection.
                Assert.Equal(new[] { "W-101", "W-102", "C-301", "C-302" }, model.Selection);
                // Both toggles are turned off again so that later tests start from the same state.
                SetToggle("btnToggleSelectInModelFrameSelected", false);
            }
        }

        [Fact]
        public void SendCbs_SendsTheEstimateTheParentsAndTheItemWithItsSelectors()
        {
            using (var model = StartModel())
            {
                Select("2.10");
                Form messageBox = WhileModal<Form>(() => Button("btnPopulateModelCBS").PerformClick(), form => form.Close());
                Assert.Equal(UIContent.SuccessExclamation, messageBox.Text);

                CostItem walls = Item("2.10");
                // The model must receive three requests in this order: one with an empty Guid as
                // its DtoUid, then the walls' parent item 2, then 2.10 itself.
                Assert.Equal(new[] { Guid.Empty, walls.ParentUID, walls.UID }.Select(uid => uid.ToString()), model.CbsItems.Keys);
                Assert.Equal("true", model.CbsItems[walls.ParentUID.ToString()]["DtoIsGroup"]);
                Dictionary<string, string> sent = model.CbsItems[walls.UID.ToString()];
                // UserDefined12 to UserDefined15 of the sample job's walls item must reach the
                // model as the first two selector name/value pairs.
                Assert.Equal(new[] { "2.10", "2", "false", "m2", "Category", "Walls", "Material", "Concrete" },
                    new[] { "DtoName", "DtoParentName", "DtoIsGroup", "Units", "Selector01Name", "Selector01Value", "Selector02Name", "Selector02Value" }.Select(key => sent[key]));
            }
        }

        [Theory]
        [InlineData("en-US")]
        [InlineData("de-DE")] // the Model's quantities have a decimal point whatever the culture
        public void SyncModelQuantities_ListsTheJobsItemsAndCopiesTheTickedOnes(string cultureName)
        {
            CultureInfo.CurrentCulture = new CultureInfo(cultureName);
            using (StartModel())
            {
                Select("1");
                // Sends item 1 first. The model's estimate answer gives a DtoUid and units only
                // for CBS codes that it has received as non-group items.
                WhileModal<Form>(() => Button("btnPopulateModelCBS").PerformClick(), form => form.Close());

                string[] rows = null;
                SyncModelQuantitiesForm syncForm = WhileModal<SyncModelQuantitiesForm>(() => Button("btnSyncModelQuantities").PerformClick(), form =>
                {
                    DataGridView grid = form.Controls.OfType<DataGridView>().Single();
                    // Each row is read while the modal form is still open, as cells 1, 3 and 5
                    // (code, quantity, units). Cell 0 is the tick box, and clearing it on row 1
                    // leaves 1.2 out.
                    rows = grid.Rows.Cast<DataGridViewRow>().Select(row => $"{row.Cells[1].Value} {row.Cells[3].Value} {row.Cells[5].Value}").ToArray();
                    grid.Rows[1].Cells[0].Value = false;
                    form.AcceptButton.PerformClick();
                });

                Assert.NotNull(syncForm);
                Assert.Equal(new[] { "1.1 102.5 m3", "1.2 75.25 m3" }, rows);
                Assert.Equal(102.5, Item("1.1").TakeOffQuantity.Value);
                // 1.2 was unticked, so it keeps the sample job's 80 instead of the model's 75.25.
                Assert.Equal(80, Item("1.2").TakeOffQuantity.Value);
            }
        }

        [Fact]
        public void ModelNotRunning_SendCbsShowsTheErrorAndSyncShowsNoForm()
        {
            Select("2.10");
            Form messageBox = WhileModal<Form>(() => Button("btnPopulateModelCBS").PerformClick(), form => form.Close());
            Assert.Equal(UIContent.Error, messageBox.Text);
            Assert.Contains($"Error: {PluginUIContent.ErrorCannotConnectToModel}", mLog.ToString());

            // Null means no SyncModelQuantitiesForm ever showed as a modal form. The failure is
            // logged at Critical level rather than reported in a message box.
            Assert.Null(WhileModal<SyncModelQuantitiesForm>(() => Button("btnSyncModelQuantities").PerformClick(), form => form.Close()));
            Assert.Contains($"Critical: {PluginUIContent.ErrorCannotConnectToModel}", mLog.ToString());
        }

        #region Helpers

        private static ModelServer StartModel()
        {
            // Reads sample-model.txt from the test output folder. The caller must dispose the
            // server so that the next test can bind port 8084 again.
            var model = new ModelServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-model.txt"));
            model.Start();
            return model;
        }

        // Runs open, handing the modal form it shows to the test's own handler; returns that form, or null if none showed
        private static T WhileModal<T>(System.Action open, Action<T> handle) where T : Form
        {
            T shown = null;
            // A WinForms timer ticks on the UI thread inside the message loop that the modal
            // dialog runs, so its handler fires while open() is still blocked.
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (sender, e) =>
                {
                    // The Modal check keeps the register dialog itself from matching when T is
                    // Form, since that dialog is shown modeless.
                    shown = Application.OpenForms.OfType<T>().FirstOrDefault(form => form.Modal);
                    if (shown != null)
                    {
                        // The timer is stopped before handle runs, so a later tick cannot hand the
                        // same form to handle twice while it is closing.
                        timer.Stop();
                        handle(shown);
                    }
                };
                timer.Start();
                open();
            }
            return shown;
        }

        private ToolStripButton Button(string name)
        {
            // The name comes from the ribbon button's Name, which ActionManager copies onto each
            // ToolStripButton. An unknown name gives null.
            return (ToolStripButton)mDialog.ActionManager.ToolStrip.Items[name];
        }

        private void SetToggle(string name, bool isChecked)
        {
            // Only clicks when the state differs, since each click flips the check.
            if (Button(name).Checked != isChecked)
            {
                Button(name).PerformClick();
            }
        }

        private CostItem Item(string wbsCode)
        {
            // Reads the items bound to this dialog's grid, not a new sample job, because each call
            // to CreateSampleJob makes new UIDs that the model would never have received.
            return mDialog.GridView.GridControlEx.Rows.Cast<DataGridViewRow>().Select(row => (CostItem)row.DataBoundItem).Single(ci => ci.WbsCode == wbsCode);
        }

        private void Select(params string[] wbsCodes)
        {
            Select(mDialog, wbsCodes);
        }

        private static void Select(CostItemRegisterDialog dialog, params string[] wbsCodes)
        {
            GridControlEx grid = dialog.GridView.GridControlEx;
            // ClearSelection and each row.Selected raise SelectionChanged, which runs the
            // plug-in's selection handling and the availability update. Codes matching no row are
            // ignored.
            grid.ClearSelection();
            foreach (DataGridViewRow row in grid.Rows.Cast<DataGridViewRow>().Where(row => wbsCodes.Contains(((CostItem)row.DataBoundItem).WbsCode)))
            {
                row.Selected = true;
            }
        }

        #endregion
    }
}
