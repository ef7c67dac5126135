// Stand-in for the Grasshopper host: the value list, whose selected items' values flow out as data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Special
{
    public enum GH_ValueListMode { CheckList, DropDown, Sequence, Cycle }

    public class GH_ValueListItem
    {
        public GH_ValueListItem(string name, string expression) { Name = name; Expression = expression; }
        public string Name { get; set; }
        public string Expression { get; set; }
        public bool Selected { get; set; }

        /// <summary>The expression's value: a quoted text, a number, true/false, else the text itself.</summary>
        public IGH_Goo Value
        {
            get
            {
                // Grasshopper evaluates the expression with its own parser, so 1+2 gives 3 there.
                // This stub returns anything that is not quoted, numeric or true/false unchanged
                // as text, so 1+2 gives the text 1+2.
                var e = (Expression ?? string.Empty).Trim();
                if (e.Length >= 2 && e.StartsWith("\"") && e.EndsWith("\"")) return new GH_String(e.Substring(1, e.Length - 2));
                if (double.TryParse(e, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return new GH_Number(d);
                if (bool.TryParse(e, out var b)) return new GH_Boolean(b);
                return new GH_String(e);
            }
        }
    }

    public class GH_ValueList : GH_Param<IGH_Goo>
    {
        public GH_ValueList() : base(new GH_InstanceDescription("Value List", "List", "Provides a list of preset values to choose from", "Params", "Input")) { }

        public override Guid ComponentGuid => new Guid("00027467-0d24-4fa7-b178-8dc0ac5f42ec");
        public List<GH_ValueListItem> ListItems { get; } = new List<GH_ValueListItem>();
        public GH_ValueListMode ListMode { get; set; } = GH_ValueListMode.CheckList;
        public IEnumerable<GH_ValueListItem> SelectedItems => ListItems.Any(i => i.Selected) ? ListItems.Where(i => i.Selected) : ListItems.Take(1);
        public GH_ValueListItem FirstSelectedItem => SelectedItems.FirstOrDefault();

        protected override IGH_Goo InstantiateT() => new GH_ObjectWrapper();

        public void SelectItem(int index)
        {
            for (int i = 0; i < ListItems.Count; i++) ListItems[i].Selected = i == index;
        }

        public override void CollectData()
        {
            m_data.Clear();
            foreach (var item in SelectedItems) m_data.Append(item.Value);
        }

        /// <summary>One menu item per list item; clicking one selects it.</summary>
        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            for (int i = 0; i < ListItems.Count; i++)
            {
                int index = i;
                Menu_AppendItem(menu, ListItems[i].Name, (s, e) => { SelectItem(index); ExpireSolution(true); }, true, ListItems[i] == FirstSelectedItem);
            }
        }
    }
}
