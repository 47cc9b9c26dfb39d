// Stand-in for the TalvoNix host's SecurityServices: the actions that plug-ins register and that the
// host's forms run, with the event arguments the host hands to their handlers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using TalvoNix.CostItemServices;
using TalvoNix.JobServices;
using TalvoNix.UserInterface;

namespace TalvoNix.SecurityServices
{
    [Flags]
    public enum InterfaceFlags
    {
        MenuItem = 1,
        Ribbon = 2,
        ContextMenu = 4
    }

    public enum InterfacePriority
    {
        High,
        Normal
    }

    public class Action
    {
        public Action(string identifier, Action parent, string caption)
        {
            Identifier = identifier;
            Parent = parent;
            Caption = caption;
        }

        public string Identifier { get; }

        public Action Parent { get; }

        public string Caption { get; }

        public float ToolBarIndex { get; set; }

        public event EventHandler<ActionEventArgs> ExecuteHandler;

        public event EventHandler<ActionSettingEventArgs> CustomIsEnabledHandler;

        public void Execute(ActionEventArgs e)
        {
            ExecuteHandler?.Invoke(this, e);
        }

        public bool IsEnabled(ActionEventArgs e)
        {
            var setting = new ActionSettingEventArgs(e, this);
            CustomIsEnabledHandler?.Invoke(this, setting);
            return setting.Setting;
        }
    }

    public class ActionRepository
    {
        private readonly Dictionary<(Type, string), Action> mActions = new Dictionary<(Type, string), Action>();

        private ActionRepository()
        {
            // The host's own category that tools hang under
            Add(typeof(CostItemFactoryActionConsumer), "Tools", null, InterfaceFlags.MenuItem | InterfaceFlags.Ribbon, InterfacePriority.Normal, "Tools");
        }

        public static ActionRepository Instance { get; } = new ActionRepository();

        public Action GetAction(Type consumerType, string identifier)
        {
            mActions.TryGetValue((consumerType, identifier), out Action action);
            return action;
        }

        public Action Add(Type consumerType, string identifier, Action parent, InterfaceFlags flags, InterfacePriority priority, string caption, string iconName = null)
        {
            return Add(consumerType, identifier, parent, flags, priority, caption, Keys.None, iconName);
        }

        public Action Add(Type consumerType, string identifier, Action parent, InterfaceFlags flags, InterfacePriority priority, string caption, Keys shortcut, string iconName)
        {
            var action = new Action(identifier, parent, caption);
            mActions[(consumerType, identifier)] = action;
            return action;
        }
    }

    public class ActionEventArgs : EventArgs
    {
        public ActionEventArgs(Form parentForm)
        {
            ParentForm = parentForm;
        }

        public Form ParentForm { get; }
    }

    public class ActionSettingEventArgs : EventArgs
    {
        public ActionSettingEventArgs(ActionEventArgs actionEventArgs, Action action)
        {
            ActionEventArgs = actionEventArgs;
            Action = action;
        }

        public ActionEventArgs ActionEventArgs { get; }

        public Action Action { get; }

        // Whether the action is enabled: it is unless a handler says otherwise
        public bool Setting { get; set; } = true;
    }

    public class BusinessObjectActionEventArgs : ActionEventArgs
    {
        public BusinessObjectActionEventArgs(Form parentForm, Job job, IList selectedObjects, GridControlEx grid)
            : base(parentForm)
        {
            Job = job;
            SelectedObjects = selectedObjects;
            Grid = grid;
        }

        public Job Job { get; }

        public IList SelectedObjects { get; }

        public bool IsEmptySelection
        {
            get { return SelectedObjects.Count == 0; }
        }

        public GridControlEx Grid { get; }

        public Form GetMainDialog()
        {
            return ParentForm;
        }
    }
}
