/*
 * Estimates a hotwire's cutting energy per millimetre (J/mm) from test cuts, and can write it into
 * the materials JSON. SolveInstance reads paired feed and power samples, turns each pair into a
 * J/mm value, optionally drops outliers outside a sigma band, and outputs the average, median,
 * spread and a recommended feed. When no feeds are given, they are derived from distance and time
 * first. When Save is on, the median goes to SaveEnergyToJson, which loads the file, updates or
 * adds the named material and rewrites the whole file. SolveInstance reads inputs and writes
 * outputs by index, so those indices must follow the order of registration.
 */
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace TordeTro
{
    /// <summary>
    /// Grasshopper component: one run of SolveInstance per solution, with no state kept between
    /// runs.
    /// </summary>
    public class HotwireEnergyCalibration : GH_Component
    {
        public HotwireEnergyCalibration()
          : base("Hotwire Energy Calibration", "HW Cal E",
              "Estimate energy per mm (J/mm) from test cuts using feed and heated power.\n\n" +
              "Instructions:\n" +
              "1) Run one or more test cuts. For each, measure Feed (mm/min), or Distance + Time.\n" +
              "2) Get Heated Power (W) from Hotwire Current & Voltage calculator.\n" +
              "3) Provide lists of Feed and Power (or Distance, Time, Power).\n" +
              "4) Optional: set Sigma Reject to drop outliers.\n" +
              "5) Optional: set Target Power to get a recommended feed.\n" +
              "6) To save the calibrated E' to hotwire_materials.json, set Material and enable Save.",
              "TordeTro", "Hotwire")
        {
        }

        /// <summary>
        /// Registration order fixes the indices 0 to 8 that SolveInstance reads with GetData, so
        /// inserting or reordering parameters shifts every index after it.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // Feeds and powers pair by position: the i-th feed goes with the i-th power.
            p.AddNumberParameter("Feed (mm/min)", "F", "Measured feed rates (mm/min)", GH_ParamAccess.list);
            p.AddNumberParameter("Power (W)", "P", "Heated power (W) for each feed sample", GH_ParamAccess.list);

            p.AddNumberParameter("Distance (mm)", "D", "Optional distances for feed derivation (mm)", GH_ParamAccess.list);
            p.AddNumberParameter("Time (s)", "T", "Optional times for feed derivation (s)", GH_ParamAccess.list);
            // Feeds, or distances and times, are given: each of the two workflows leaves the others empty.
            p[0].Optional = p[2].Optional = p[3].Optional = true;

            // Left at 0, no recommended feed is computed and output 2 reports 0.
            p.AddNumberParameter("Target Power (W)", "Pt", "Optional target power to compute recommended feed", GH_ParamAccess.item, 0.0);
            p[p.ParamCount - 1].Optional = true;

            // The value is a multiple of the standard deviation, not an absolute J/mm band; 0 or
            // less keeps every sample.
            p.AddNumberParameter("Sigma Reject", "σ", "Reject samples beyond N standard deviations (0 disables)", GH_ParamAccess.item, 0.0);
            p[p.ParamCount - 1].Optional = true;

            p.AddTextParameter("Material", "Mat", "Material name to save calibrated energyPerMM into JSON", GH_ParamAccess.item, "");
            p[p.ParamCount - 1].Optional = true;

            p.AddBooleanParameter("Save to Materials", "Save", "If true, writes median E' to energyPerMM for the material", GH_ParamAccess.item, false);
            p[p.ParamCount - 1].Optional = true;

            // A relative path like this default is resolved against the process working directory
            // by File.Exists and File.WriteAllText.
            p.AddTextParameter("JSON Path", "Path", "Optional override path to hotwire_materials.json", GH_ParamAccess.item, "hotwire_materials.json");
            p[p.ParamCount - 1].Optional = true;
        }

        /// <summary>
        /// Outputs 0 to 6 are filled by index in SolveInstance, in this order.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddNumberParameter("Energy per mm", "E'", "Estimated energy per mm (J/mm)", GH_ParamAccess.item);
            p.AddNumberParameter("Median E'", "E'med", "Median energy per mm (J/mm)", GH_ParamAccess.item);
            p.AddNumberParameter("Recommended Feed", "Frec", "Recommended feed at target power (mm/min)", GH_ParamAccess.item);
            p.AddNumberParameter("Samples Used", "N", "Number of samples used after filtering", GH_ParamAccess.item);
            p.AddNumberParameter("Std Dev", "σE", "Standard deviation of E' samples", GH_ParamAccess.item);
            // Always a two-item list: minimum first, maximum second, both taken from the filtered
            // samples.
            p.AddNumberParameter("Min/Max E'", "E'mm", "Min and Max E' in samples (packed as two outputs)", GH_ParamAccess.list);
            p.AddNumberParameter("E' Samples", "E's", "Individual sample E' values (J/mm)", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Inputs
            var feeds = new List<double>(); DA.GetDataList(0, feeds);
            // An unconnected list input leaves its list empty, and the branches below test for
            // that.
            var powers = new List<double>(); DA.GetDataList(1, powers);

            var dists = new List<double>(); DA.GetDataList(2, dists);
            var times = new List<double>(); DA.GetDataList(3, times);

            double targetPower = 0.0; DA.GetData(4, ref targetPower);
            double sigmaReject = 0.0; DA.GetData(5, ref sigmaReject);

            string materialName = ""; DA.GetData(6, ref materialName);
            bool save = false; DA.GetData(7, ref save);
            string jsonPath = "hotwire_materials.json"; DA.GetData(8, ref jsonPath);

            // Derive feeds if user gave distance/time instead
            if (feeds.Count == 0 && dists.Count > 0 && times.Count > 0)
            {
                // Distance and time pair by index, and extra entries in the longer list are
                // ignored. For example, 500 mm in 30 s gives 500 / 30 * 60 = 1000 mm/min.
                int m = Math.Min(dists.Count, times.Count);
                for (int i = 0; i < m; i++)
                {
                    double d = dists[i];   // mm
                    double t = times[i];   // s
                    // Times at or below 1e-9 s are skipped, so no division by zero reaches the
                    // feed list.
                    if (t > 1e-9) feeds.Add(d / t * 60.0);
                }
            }

            // Only the first n pairs are used; surplus feeds or powers are ignored without a
            // warning.
            int n = Math.Min(feeds.Count, powers.Count);
            if (n == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Provide matching feeds and powers, or distances and times with powers.");
                return;
            }

            // Build E' samples
            var epSamples = new List<double>(n);
            for (int i = 0; i < n; i++)
            {
                double f = feeds[i];
                double P = powers[i];
                // Non-positive feeds and negative powers are dropped, while zero power is kept and
                // yields E' = 0.
                if (f <= 1e-9 || P < 0) continue;
                // Power in J/s divided by feed in mm/s gives J/mm. For example, 40 W at 600 mm/min
                // gives 40 / 600 * 60 = 4 J/mm.
                double ep = (P / f) * 60.0; // J/mm
                epSamples.Add(ep);
            }

            if (epSamples.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No valid samples after filtering invalid inputs.");
                return;
            }

            // Optional sigma rejection
            double mean = epSamples.Average();
            // Sample variance with an n-1 divisor. For a single sample the divisor is clamped to
            // 1, the variance is 0, and rejection is therefore skipped.
            double varr = epSamples.Select(x => (x - mean) * (x - mean)).Sum() / Math.Max(1, epSamples.Count - 1);
            double std = Math.Sqrt(varr);

            // Without rejection this is the same list object as epSamples, not a copy.
            var epFiltered = epSamples;
            if (sigmaReject > 0.0 && std > 0.0)
            {
                double k = sigmaReject;
                // Mean and std come from all samples, outliers included. With mean 4, std 0.5 and
                // k 2, values from 3 to 5 are kept.
                epFiltered = epSamples.Where(x => Math.Abs(x - mean) <= k * std).ToList();
                // Falling back to all samples keeps the Average, Min and Max calls below from
                // throwing on an empty list.
                if (epFiltered.Count == 0) epFiltered = epSamples; // safeguard
            }

            double median = Median(epFiltered);
            double epAvg = epFiltered.Average();
            double epMin = epFiltered.Min();
            double epMax = epFiltered.Max();

            // Recommended feed for targetPower (optional)
            double recFeed = 0.0;
            // Uses the filtered average, not the median. For example, a 60 W target with E' 4 J/mm
            // gives 60 / 4 * 60 = 900 mm/min.
            if (targetPower > 0.0)
            {
                // F = Power * 60 / E'
                recFeed = (targetPower / epAvg) * 60.0;
            }

            // Outputs
            DA.SetData(0, epAvg);
            DA.SetData(1, median);
            DA.SetData(2, recFeed);
            // Counts the samples after rejection, whereas output 6 lists every valid sample before
            // rejection.
            DA.SetData(3, epFiltered.Count);
            // This deviation is computed before rejection, so it still reflects any outliers that
            // were removed.
            DA.SetData(4, std);
            DA.SetDataList(5, new List<double> { epMin, epMax });
            DA.SetDataList(6, epSamples);

            // Optional save
            if (save)
            {
                // All outputs are already set, so a failed save leaves them in place and only adds
                // a message.
                if (string.IsNullOrWhiteSpace(materialName))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Material name required to save.");
                }
                else
                {
                    // The median is saved, not the average that output 0 reports.
                    bool ok = SaveEnergyToJson(jsonPath, materialName, median);
                    if (ok)
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Saved energyPerMM={median:0.###} to '{materialName}' in {jsonPath}.");
                    else
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to save to materials JSON.");
                }
            }
        }

        /// <summary>
        /// Sorts a copy, so the caller's list keeps its order. For example, 3, 5, 4, 10 sorts to 3,
        /// 4, 5, 10 and gives 0.5 * (4 + 5) = 4.5. An empty list gives 0.
        /// </summary>
        private static double Median(List<double> v)
        {
            var x = v.ToList();
            x.Sort();
            int n = x.Count;
            if (n == 0) return 0.0;
            if (n % 2 == 1) return x[n / 2];
            else return 0.5 * (x[n / 2 - 1] + x[n / 2]);
        }

        /// <summary>
        /// Loads hotwire_materials.json, updates the material's energyPerMM, and saves.
        /// </summary>
        private static bool SaveEnergyToJson(string path, string materialName, double energyPerMM)
        {
            // Any exception while reading, parsing or writing becomes a false result, which the
            // caller reports as a failed save.
            try
            {
                // A blank path falls back to the default file name.
                if (string.IsNullOrWhiteSpace(path)) path = "hotwire_materials.json";
                HotwireMaterialsConfig cfg = null;

                if (File.Exists(path))
                {
                    string txt = File.ReadAllText(path);
                    cfg = JsonConvert.DeserializeObject<HotwireMaterialsConfig>(txt);
                }
                else Helpers.HotwireMaterialLibrary.TryLoad(out cfg, out _);

                // A missing file starts from the library the readers load; an unparseable one
                // starts a fresh config. Writing it back replaces whatever the file held.
                if (cfg == null) cfg = new HotwireMaterialsConfig { materials = new List<HotwireMaterial>() };
                // The material name is matched ignoring case, so an existing entry spelled
                // differently is updated rather than duplicated.
                var m = cfg.materials?.FirstOrDefault(x => x.name.Equals(materialName, StringComparison.OrdinalIgnoreCase));
                if (m == null)
                {
                    // If not found, create a minimal entry
                    m = new HotwireMaterial
                    {
                        name = materialName,
                        baseFeedRate = 0.0,
                        density = 0.0,
                        cuttingTemperatureC = 0.0,
                        energyPerMM = energyPerMM
                    };
                    cfg.materials.Add(m);
                }
                else
                {
                    // Other fields of an existing material are left as loaded.
                    m.energyPerMM = energyPerMM;
                }

                string updated = JsonConvert.SerializeObject(cfg, Formatting.Indented);
                // Overwrites the file with the whole serialized config, creating it if it was
                // absent.
                File.WriteAllText(path, updated);
                return true;
            }
            catch
            {
                return false;
            }
        }

        protected override System.Drawing.Bitmap Icon => Helpers.IconLoader.Load("HotWireEnergy.png");

        /// <summary>
        /// Grasshopper identifies saved instances of this component by this GUID, so it must stay
        /// unchanged.
        /// </summary>
        public override Guid ComponentGuid => new Guid("C65E3B96-3A8A-4F2A-8E5E-3C9FE23A6F10");
    }
}
