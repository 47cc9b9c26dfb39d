/*
 * Shows cost items in a grid of tickable rows so the user can choose which Model quantities to
 * copy. The caller fills the form with Prep, shows it, then asks IsCostItemChecked for each cost
 * item id, and the id-to-row map links the two calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using TalvoNix.CostItemServices;

namespace TalvoNix.Model.Client.Plugin.GUI
{
    /// <summary>
    /// Lists the Model's quantities beside the cost items' take-off quantities; the ticked rows are to be copied.
    /// </summary>
    public class SyncModelQuantitiesForm : Form
    {
        private DataGridView mGrid = new DataGridView();

        /// <summary>
        /// Prep fills this and IsCostItemChecked reads it, with each cost item id mapped to its
        /// grid row.
        /// </summary>
        private Dictionary<Guid, DataGridViewRow> mRows = new Dictionary<Guid, DataGridViewRow>();

        public SyncModelQuantitiesForm()
        {
            Text = PluginUIContent.ActionCaptionSyncModelQuantities;
            Size = new Size(760, 360);
            StartPosition = FormStartPosition.CenterParent;

            mGrid.Dock = DockStyle.Fill;
            mGrid.AllowUserToAddRows = false;
            mGrid.AllowUserToDeleteRows = false;
            mGrid.RowHeadersVisible = false;
            mGrid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Copy", Width = 50 });
            foreach (string header in new[] { "WBS Code", "Description", "Model Quantity", "Take-off Quantity", "Units" })
            {
                mGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = header, ReadOnly = true });
            }
            // Index 2 is Description, because the tick column is at index 0.
            mGrid.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // Commit a tick at once, so that OK sees it
            mGrid.CurrentCellDirtyStateChanged += (sender, e) => mGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);

            Button okButton = new Button { Text = "OK", DialogResult = DialogResult.OK };
            Button cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            FlowLayoutPanel buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            // With right-to-left flow, Cancel is added first so it sits rightmost.
            buttonPanel.Controls.Add(cancelButton);
            buttonPanel.Controls.Add(okButton);
            AcceptButton = okButton;
            CancelButton = cancelButton;

            // The grid is added before the bottom-docked panel, so the panel takes its strip first
            // and the grid fills what is left.
            Controls.Add(mGrid);
            Controls.Add(buttonPanel);
        }

        #region Public Methods

        /// <summary>
        /// Fills one ticked row a cost item, in WBS order, from its WBS code, description, Model quantity, take-off quantity and units.
        /// </summary>
        public void Prep(Dictionary<Guid, string[]> costItemValues)
        {
            mGrid.Rows.Clear();
            mRows.Clear();
            // Each value array must follow the text columns' order, and element 0, the WBS code,
            // gives the sort key.
            foreach (var entry in costItemValues.OrderBy(entry => HiddenSortHelper.GetSortableCode(entry.Value[0])))
            {
                // Putting true first starts every row ticked.
                int rowIndex = mGrid.Rows.Add(new object[] { true }.Concat(entry.Value).ToArray());
                mRows[entry.Key] = mGrid.Rows[rowIndex];
            }
        }

        public bool IsCostItemChecked(Guid costItemId)
        {
            // An id that Prep never received counts as unticked.
            return mRows.TryGetValue(costItemId, out DataGridViewRow row) && (bool)row.Cells[0].Value;
        }

        #endregion
    }
}
