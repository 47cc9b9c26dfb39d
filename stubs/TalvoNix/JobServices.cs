// Stand-in for the TalvoNix host's jobs: a job holds its job item and every cost item below it.
using System.Collections.Generic;
using TalvoNix.CostItemServices;

namespace TalvoNix.JobServices
{
    public class Job
    {
        public Job(string name)
        {
            Name = name;
            JobItem = new CostItem(this);
        }

        public string Name { get; }

        public CostItem JobItem { get; }

        public List<CostItem> CostItems { get; } = new List<CostItem>();
    }
}
