// Stand-in for the Grasshopper host: the base of every object placed on a canvas, its menus and runtime messages.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Attributes;

namespace Grasshopper.Kernel
{
    public class GH_InstanceDescription
    {
        public GH_InstanceDescription(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory;
        }
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
    }

    public interface IGH_DocumentObject
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        string Category { get; set; }
        string SubCategory { get; set; }
        Guid ComponentGuid { get; }
        Guid InstanceGuid { get; }
        GH_Exposure Exposure { get; }
        IGH_Attributes Attributes { get; }
        GH_Document OnPingDocument();
        void ExpireSolution(bool recompute);
        bool AppendMenuItems(ToolStripDropDown menu);
        bool Write(GH_IWriter writer);
        bool Read(GH_IReader reader);
    }

    public abstract class GH_DocumentObject : GH_InstanceDescription, IGH_DocumentObject
    {
        protected IGH_Attributes m_attributes;

        protected GH_DocumentObject(GH_InstanceDescription tag)
            : base(tag.Name, tag.NickName, tag.Description, tag.Category, tag.SubCategory) { }

        public abstract Guid ComponentGuid { get; }
        public Guid InstanceGuid { get; } = Guid.NewGuid();
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;
        public Bitmap Icon_24x24 => Icon;

        /// <summary>The document this object is placed in; the host sets it on placement.</summary>
        internal GH_Document Document { get; set; }
        internal bool Expired { get; set; } = true;
        public virtual GH_Document OnPingDocument() => Document;
        /// <summary>Called by the document once the object is placed in it.</summary>
        public virtual void AddedToDocument(GH_Document document) { }

        public IGH_Attributes Attributes
        {
            get { if (m_attributes == null) CreateAttributes(); return m_attributes; }
            set => m_attributes = value;
        }
        public abstract void CreateAttributes();

        public virtual void ExpireSolution(bool recompute)
        {
            ExpireDownStreamObjects();
            if (recompute) OnPingDocument()?.NewSolution(false);
        }

        internal virtual void ExpireDownStreamObjects() => Expired = true;

        /// <summary>Undo records are kept by the document; the stand-in counts them.</summary>
        public Guid RecordUndoEvent(string name)
        {
            OnPingDocument()?.UndoRecords.Add(name);
            return Guid.NewGuid();
        }

        public virtual bool AppendMenuItems(ToolStripDropDown menu)
        {
            // In this stub only a nickname item comes before the additional items, while
            // Grasshopper's menu also carries its standard entries for the object.
            Menu_AppendItem(menu, NickName, null, false);
            AppendAdditionalMenuItems(menu);
            return true;
        }

        public virtual void AppendAdditionalMenuItems(ToolStripDropDown menu) { }

        /// <summary>
        /// In this stub, Write and Read store and restore nothing and just return true.
        /// Grasshopper's base versions write and read the object's own data, such as its instance
        /// guid and names.
        /// </summary>
        public virtual bool Write(GH_IWriter writer) => true;
        public virtual bool Read(GH_IReader reader) => true;

        public static ToolStripMenuItem Menu_AppendItem(ToolStripDropDown menu, string text) => Menu_AppendItem(menu, text, null, true, false);
        public static ToolStripMenuItem Menu_AppendItem(ToolStripDropDown menu, string text, EventHandler click) => Menu_AppendItem(menu, text, click, true, false);
        public static ToolStripMenuItem Menu_AppendItem(ToolStripDropDown menu, string text, EventHandler click, bool enabled) => Menu_AppendItem(menu, text, click, enabled, false);
        public static ToolStripMenuItem Menu_AppendItem(ToolStripDropDown menu, string text, EventHandler click, bool enabled, bool @checked)
        {
            var item = new ToolStripMenuItem(text) { Enabled = enabled, Checked = @checked };
            if (click != null) item.Click += click;
            menu.Items.Add(item);
            return item;
        }
        public static ToolStripSeparator Menu_AppendSeparator(ToolStripDropDown menu)
        {
            var separator = new ToolStripSeparator();
            menu.Items.Add(separator);
            return separator;
        }
    }

    public abstract class GH_ActiveObject : GH_DocumentObject
    {
        private readonly List<KeyValuePair<GH_RuntimeMessageLevel, string>> m_messages = new List<KeyValuePair<GH_RuntimeMessageLevel, string>>();

        protected GH_ActiveObject(GH_InstanceDescription tag) : base(tag) { }

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) => m_messages.Add(new KeyValuePair<GH_RuntimeMessageLevel, string>(level, text));
        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) => m_messages.Where(m => m.Key == level).Select(m => m.Value).ToList();
        public GH_RuntimeMessageLevel RuntimeMessageLevel => m_messages.Count == 0 ? GH_RuntimeMessageLevel.Blank : m_messages.Max(m => m.Key);
        public virtual void ClearRuntimeMessages() => m_messages.Clear();
    }
}
