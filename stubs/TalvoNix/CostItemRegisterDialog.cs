// Stand-in for the TalvoNix host's Cost Item Register: one job's cost items in a multi-select grid,
// under a tool strip made from the ribbon buttons laid out for this form.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TalvoNix.JobServices;
using TalvoNix.SecurityServices;
using TalvoNix.UserInterface;

namespace TalvoNix.CostItemServices.GUI
{
    public class CostItemRegisterDialog : HDBaseForm
    {
        private readonly GridControlEx mGrid = new GridControlEx { Name = "gridCostItems", Dock = DockStyle.Fill };

        public CostItemRegisterDialog(Job job)
        {
            Text = "Cost Item Register - " + job.Name;
            Size = new Size(800, 400);
            ActionManager = new ActionManager(typeof(CostItemRegisterDialog), typeof(CostItemFactoryActionConsumer),
                () => new BusinessObjectActionEventArgs(this, job, mGrid.GetSelectedRows(), mGrid));

            AddColumn("WbsCode", "WBS Code");
            AddColumn("Description", "Description").AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            AddColumn("TakeOffQuantity", "Take-off Quantity");
            AddColumn("UnitOfMeasure", "Units");
            mGrid.DataSource = job.CostItems.OrderBy(ci => HiddenSortHelper.GetSortableCode(ci.WbsCode)).ToList();
            mGrid.SelectionChanged += (sender, e) => ActionManager.UpdateActionAvailability();

            Controls.Add(mGrid);
            Controls.Add(ActionManager.ToolStrip);
        }

        public event EventHandler AboutToDispose;

        public GridViewEx GridView
        {
            get { return mGrid.MainView; }
        }

        public bool IsSelectionModeActive { get; set; }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            ActionManager.UpdateActionAvailability();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                AboutToDispose?.Invoke(this, EventArgs.Empty);
            }
            base.Dispose(disposing);
        }

        private DataGridViewColumn AddColumn(string propertyName, string header)
        {
            var column = new DataGridViewTextBoxColumn { DataPropertyName = propertyName, HeaderText = header };
            mGrid.Columns.Add(column);
            return column;
        }
    }
}
