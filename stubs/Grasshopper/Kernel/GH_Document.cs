// Stand-in for the Grasshopper host: a document of placed objects, solved upstream first.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Grasshopper.Kernel
{
    public class GH_Document
    {
        private readonly List<IGH_DocumentObject> m_objects = new List<IGH_DocumentObject>();
        private bool m_solving;
        private bool m_again;

        public IList<IGH_DocumentObject> Objects => m_objects;
        public string FilePath { get; set; }
        public bool IsFilePathDefined => !string.IsNullOrEmpty(FilePath);
        public List<string> UndoRecords { get; } = new List<string>();

        public bool AddObject(IGH_DocumentObject obj, bool update, int index = -1)
        {
            if (index < 0 || index >= m_objects.Count) m_objects.Add(obj); else m_objects.Insert(index, obj);
            if (obj is GH_DocumentObject d) { d.Document = this; d.Expired = true; }
            if (obj is GH_Component c)
                foreach (var p in c.Params.Input.Concat(c.Params.Output)) ((GH_DocumentObject)p).Document = this;
            if (obj is GH_DocumentObject placed) placed.AddedToDocument(this);
            if (update) NewSolution(false);
            return true;
        }

        /// <summary>
        /// The topLevelOnly argument is ignored in this stub, so only placed objects are searched.
        /// Grasshopper, given false, also searches the parameters inside components.
        /// </summary>
        public IGH_DocumentObject FindObject(Guid instanceId, bool topLevelOnly) => m_objects.FirstOrDefault(o => o.InstanceGuid == instanceId);

        /// <summary>Solves every expired object; an expiry raised while solving runs another pass.</summary>
        public void NewSolution(bool expireAllObjects)
        {
            if (expireAllObjects) foreach (var o in m_objects.OfType<GH_DocumentObject>()) o.Expired = true;
            if (m_solving) { m_again = true; return; }
            m_solving = true;
            try
            {
                for (int pass = 0; pass < 10; pass++)
                {
                    m_again = false;
                    var done = new HashSet<IGH_DocumentObject>();
                    foreach (var o in m_objects.ToList()) Solve(o, done); // objects added while solving wait for the next pass
                    if (!m_again) break;
                }
            }
            finally { m_solving = false; }
            RunScheduledSolutions();
        }

        public delegate void GH_ScheduleDelegate(GH_Document doc);

        private readonly List<GH_ScheduleDelegate> m_scheduled = new List<GH_ScheduleDelegate>();
        private bool m_schedulePending;
        private bool m_runningSchedule;
        private DateTime m_scheduleDue;

        /// <summary>Asks for a new solution after a delay; the callback runs first (to expire objects).</summary>
        public void ScheduleSolution(int milliseconds, GH_ScheduleDelegate callback)
        {
            DateTime due = DateTime.Now.AddMilliseconds(Math.Max(0, milliseconds));
            if (!m_schedulePending || due < m_scheduleDue) m_scheduleDue = due;
            m_schedulePending = true;
            if (callback != null) m_scheduled.Add(callback);
        }

        /// <summary>
        /// There is no event loop here: once a solution ends, a scheduled solution waits out its delay, runs
        /// its callbacks and solves, and so on while solutions keep scheduling more.
        /// </summary>
        private void RunScheduledSolutions()
        {
            if (m_runningSchedule) return;
            m_runningSchedule = true;
            try
            {
                while (m_schedulePending)
                {
                    TimeSpan wait = m_scheduleDue - DateTime.Now;
                    // This sleep blocks the caller until the scheduled time, unlike Grasshopper,
                    // where ScheduleSolution returns at once and the solution runs later without
                    // blocking.
                    if (wait > TimeSpan.Zero) System.Threading.Thread.Sleep(wait);
                    var callbacks = m_scheduled.ToList();
                    m_scheduled.Clear();
                    m_schedulePending = false;
                    foreach (var callback in callbacks) callback(this);
                    NewSolution(false);
                }
            }
            finally { m_runningSchedule = false; }
        }

        private void Solve(IGH_DocumentObject obj, HashSet<IGH_DocumentObject> done)
        {
            if (!(obj is GH_DocumentObject d) || !d.Expired || !done.Add(obj)) return;
            var inputs = obj is GH_Component c ? c.Params.Input : obj is IGH_Param p ? new List<IGH_Param> { p } : new List<IGH_Param>();
            foreach (var source in inputs.SelectMany(i => i.Sources))
                Solve(TopLevel(source), done);
            if (obj is GH_Component component) component.ComputeData();
            else if (obj is IGH_Param param) { ((GH_ActiveObject)param).ClearRuntimeMessages(); param.CollectData(); d.Expired = false; }
        }

        private static IGH_DocumentObject TopLevel(IGH_Param param) => (IGH_DocumentObject)((IGH_OwnedParam)param).OwnerComponent ?? param;
    }
}
