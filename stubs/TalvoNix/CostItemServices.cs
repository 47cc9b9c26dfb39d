// Stand-in for the TalvoNix host's CostItemServices: cost items of a job, their quantities, and the
// factory that finds them and sets their columns.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TalvoNix.JobServices;

namespace TalvoNix.CostItemServices
{
    public class CostItem : IEditableObject
    {
        internal CostItem(Job job)
        {
            Job = job;
            IsJobItem = true;
            WbsCode = string.Empty;
            Description = job.Name;
        }

        public CostItem(CostItem parent, string wbsCode, string description, string unitOfMeasure = "", double takeOffQuantity = 0)
        {
            Job = parent.Job;
            ParentCostItem = parent;
            WbsCode = wbsCode;
            Description = description;
            UnitOfMeasure = unitOfMeasure;
            TakeOffQuantity = new Quantity(this, takeOffQuantity);
            parent.Children.Add(this);
            Job.CostItems.Add(this);
        }

        internal Job Job { get; }

        public Guid UID { get; } = Guid.NewGuid();

        public Guid ParentUID
        {
            get { return ParentCostItem?.UID ?? Guid.Empty; }
        }

        public CostItem ParentCostItem { get; }

        public bool IsJobItem { get; }

        public List<CostItem> Children { get; } = new List<CostItem>();

        public string WbsCode { get; set; }

        public string Description { get; set; }

        public string UnitOfMeasure { get; set; }

        public Quantity TakeOffQuantity { get; set; }

        public string UserDefined12 { get; set; }

        public string UserDefined13 { get; set; }

        public string UserDefined14 { get; set; }

        public string UserDefined15 { get; set; }

        // The register edits nothing in place, so there is no edit to buffer
        public void BeginEdit()
        {
        }

        public void EndEdit()
        {
        }

        public void CancelEdit()
        {
        }
    }

    public class Quantity
    {
        public Quantity(CostItem costItem, double value)
        {
            Value = value;
        }

        public double Value { get; }

        public override string ToString()
        {
            return Value.ToString();
        }
    }

    public enum InputSource
    {
        User
    }

    // The consumer type under which the cost item actions are registered
    public class CostItemFactoryActionConsumer
    {
    }

    public class CostItemFactory
    {
        private static readonly CostItemFactory mFactory = new CostItemFactory();

        public static CostItemFactory GetFactory()
        {
            return mFactory;
        }

        public CostItem GetCostItem(Job job, Guid uid)
        {
            return job.CostItems.FirstOrDefault(ci => ci.UID == uid);
        }

        // Sets the cost item's property named by the column
        public void ProcessDataColumnEvent(CostItem ci, string column, object value, InputSource source, out bool changed)
        {
            var property = typeof(CostItem).GetProperty(column);
            changed = !Equals(property.GetValue(ci), value);
            property.SetValue(ci, value);
        }
    }

    public static class HiddenSortHelper
    {
        // Pads each numeric segment so that codes sort segment by segment as numbers: 2.9 before 2.10
        public static string GetSortableCode(string code)
        {
            return string.Join(".", code.Split('.').Select(segment => segment.All(char.IsDigit) ? segment.PadLeft(10, '0') : segment));
        }
    }
}
