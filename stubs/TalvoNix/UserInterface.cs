// Stand-in for the TalvoNix host's UserInterface: its base form, the ribbon layout that plug-ins add to
// (shown here as a tool strip), the multi-select grid, and the message box helper.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TalvoNix.CostItemServices.GUI;
using TalvoNix.SecurityServices;

namespace TalvoNix.UserInterface
{
    public class HDBaseForm : Form
    {
        public static event EventHandler AnyGotFocus;

        public ActionManager ActionManager { get; protected set; }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            AnyGotFocus?.Invoke(this, e);
        }

        // Focus that enters a child control counts too: with no window manager a form is never activated
        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);
            e.Control.GotFocus += (sender, args) => AnyGotFocus?.Invoke(this, args);
        }
    }

    // Runs the actions behind a form's buttons and keeps the buttons' enabled and checked states
    public class ActionManager
    {
        private readonly Type mConsumerType;
        private readonly Func<ActionEventArgs> mGetEventArgs;

        public ActionManager(Type formType, Type consumerType, Func<ActionEventArgs> getEventArgs)
        {
            mConsumerType = consumerType;
            mGetEventArgs = getEventArgs;
            foreach (RibbonGroupInfo group in RibbonUtil.GetGroups(formType))
            {
                ToolStrip.Items.Add(new ToolStripLabel(group.Caption + ":"));
                foreach (RibbonButtonInfo button in group.Buttons)
                {
                    if (button.BeginGroup)
                    {
                        ToolStrip.Items.Add(new ToolStripSeparator());
                    }
                    var item = new ToolStripButton(button.Caption) { Name = button.Name, Tag = button.ActionId };
                    item.Click += (sender, e) => Execute(button.ActionId);
                    ToolStrip.Items.Add(item);
                }
            }
        }

        public ToolStrip ToolStrip { get; } = new ToolStrip();

        public void SetCheckStatus(string actionId, bool isChecked)
        {
            foreach (ToolStripButton item in ToolStrip.Items.OfType<ToolStripButton>().Where(button => (string)button.Tag == actionId))
            {
                item.Checked = isChecked;
            }
        }

        public void UpdateActionAvailability()
        {
            ActionEventArgs e = mGetEventArgs();
            foreach (ToolStripButton item in ToolStrip.Items.OfType<ToolStripButton>())
            {
                item.Enabled = ActionRepository.Instance.GetAction(mConsumerType, (string)item.Tag).IsEnabled(e);
            }
        }

        private void Execute(string actionId)
        {
            ActionRepository.Instance.GetAction(mConsumerType, actionId).Execute(mGetEventArgs());
            UpdateActionAvailability();
            ToolStrip.FindForm()?.Refresh();
        }
    }

    public enum GroupLayoutOption
    {
        Default
    }

    public enum IconSize
    {
        Large
    }

    public enum ControlType
    {
        Button,
        CheckButton
    }

    public class RibbonPageInfo
    {
        public RibbonPageInfo(Type formType, string name)
        {
            FormType = formType;
            Name = name;
        }

        public Type FormType { get; }

        public string Name { get; }

        public List<RibbonGroupInfo> Groups { get; } = new List<RibbonGroupInfo>();
    }

    public class RibbonGroupInfo
    {
        public RibbonGroupInfo(string name, string caption)
        {
            Name = name;
            Caption = caption;
        }

        public string Name { get; }

        public string Caption { get; }

        public List<RibbonButtonInfo> Buttons { get; } = new List<RibbonButtonInfo>();
    }

    public class RibbonButtonInfo
    {
        public string Name { get; set; }

        public string ActionId { get; set; }

        public string Caption { get; set; }

        public bool BeginGroup { get; set; }
    }

    public static class RibbonUtil
    {
        // The host's own ribbon pages, each on the form that shows it
        private static readonly List<RibbonPageInfo> mPages = new List<RibbonPageInfo>
        {
            new RibbonPageInfo(typeof(CostItemRegisterDialog), "rpAction2")
        };

        public static RibbonPageInfo FindPage(Type formType, string name)
        {
            return mPages.FirstOrDefault(page => page.FormType == formType && page.Name == name);
        }

        public static RibbonGroupInfo FindGroup(Type formType, string name)
        {
            return GetGroups(formType).FirstOrDefault(group => group.Name == name);
        }

        public static IEnumerable<RibbonGroupInfo> GetGroups(Type formType)
        {
            return mPages.Where(page => page.FormType == formType).SelectMany(page => page.Groups);
        }

        public static RibbonGroupInfo AddGroup(RibbonPageInfo page, string name, string caption, GroupLayoutOption layout)
        {
            var group = new RibbonGroupInfo(name, caption);
            page.Groups.Add(group);
            return group;
        }

        public static RibbonButtonInfo AddButton(RibbonGroupInfo group, string name, string actionId, string caption, IconSize iconSize, Image image, ControlType controlType, bool showCaption, bool beginGroup)
        {
            var button = new RibbonButtonInfo { Name = name, ActionId = actionId, Caption = caption, BeginGroup = beginGroup };
            group.Buttons.Add(button);
            return button;
        }
    }

    // The host's multi-select grid of business objects
    public class GridControlEx : DataGridView
    {
        public GridControlEx()
        {
            MainView = new GridViewEx(this);
            AutoGenerateColumns = false;
            AllowUserToAddRows = false;
            ReadOnly = true;
            MultiSelect = true;
            SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        }

        public GridViewEx MainView { get; }

        public IEditableObject[] GetSelectedRows()
        {
            return SelectedRows.Cast<DataGridViewRow>().OrderBy(row => row.Index).Select(row => row.DataBoundItem).OfType<IEditableObject>().ToArray();
        }

        protected override void OnSelectionChanged(EventArgs e)
        {
            base.OnSelectionChanged(e);
            MainView.RaiseSelectionChanged();
        }
    }

    public class GridViewEx
    {
        internal GridViewEx(GridControlEx gridControl)
        {
            GridControlEx = gridControl;
        }

        public event DevExpress.Data.SelectionChangedEventHandler SelectionChanged;

        public GridControlEx GridControlEx { get; }

        internal void RaiseSelectionChanged()
        {
            SelectionChanged?.Invoke(this, new DevExpress.Data.SelectionChangedEventArgs());
        }
    }

    public static class Utility
    {
        public static DialogResult MessageBoxShow(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(owner, text, caption, buttons, icon);
        }
    }

    public static class UIContent
    {
        public const string Error = "Error";

        public const string SuccessExclamation = "Success!";
    }
}
