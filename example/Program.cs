// The host's part, and no more: builds a sample job, loads the plug-in as the TalvoNix host does and
// opens the Cost Item Register for that job.
using System;
using System.Windows.Forms;
using TalvoNix.CostItemServices;
using TalvoNix.CostItemServices.GUI;
using TalvoNix.JobServices;
using TalvoNix.Model.Client.Plugin;
using TalvoNix.PluginServices;

namespace ModelClientExample
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            IPlugin plugin = new ModelClientPluginLoader();
            plugin.Load();
            Application.Run(new CostItemRegisterDialog(CreateSampleJob()));
        }

        public static Job CreateSampleJob()
        {
            var job = new Job("Sample Job");
            var siteWorks = new CostItem(job.JobItem, "1", "Site works");
            new CostItem(siteWorks, "1.1", "Excavation", "m3", 120);
            new CostItem(siteWorks, "1.2", "Backfill", "m3", 80);
            var structure = new CostItem(job.JobItem, "2", "Structure");
            new CostItem(structure, "2.9", "Footings", "m3", 35);
            new CostItem(structure, "2.10", "Concrete walls", "m2", 210)
            {
                UserDefined12 = "Category",
                UserDefined13 = "Walls",
                UserDefined14 = "Material",
                UserDefined15 = "Concrete"
            };
            new CostItem(structure, "2.11", "Roof slab", "m2", 150);
            return job;
        }
    }
}
