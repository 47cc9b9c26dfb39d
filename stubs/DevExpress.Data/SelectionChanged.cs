// Stand-in for DevExpress.Data (not served by any registry): only the selection event types
// that the host's grid raises and the Model Connector plug-in handles.
using System;

namespace DevExpress.Data
{
    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class SelectionChangedEventArgs : EventArgs
    {
    }
}
