/*
 * Builds and fills a resource balance table for a vessel's life support. The constructor fixes the
 * column order once: oxygen and CO2, then each consumption's resource followed by its waste
 * resource. It records a per-crew rate for each column and adds a header row of names. Display
 * walks the part tree from a root part and rebuilds every row below the header: crew, one row per
 * regenerator module, a total, the stockpile, the storage and the duration. CreateLineControls
 * turns each row into coloured labels.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGUIFramework;
using UnityGUIFramework.Controls;

namespace LifeSupport.UI {
    public class DetailsGUI : GUIWindow {
        private const float CellWidth = 100;

        private ButtonControl _btnClose;
        private ScrollAreaControl _saTable;

        /// <summary>
        /// Column definitions; the matching position in _resourceIndices and _crewConsumption, and
        /// in every row array built by Display, refers to the same resource.
        /// </summary>
        private readonly IList<PartResourceDefinition> _resources = new List<PartResourceDefinition>();
        private readonly IList<string> _resourceIndices = new List<string>();
        /// <summary>
        /// Per-crew-member rates, one per column: consumed resources are negative and produced
        /// waste is positive.
        /// </summary>
        private readonly double[] _crewConsumption;

        public DetailsGUI(string title, GUIFramework framework)
            : base(title, framework, typeof(DetailsGUI), "Details.xml") {
            // Relies on the base constructor having assigned _btnClose from the layout, or this
            // line would throw.
            _btnClose.ButtonPressed += _btnClose_ButtonPressed;

            List<double> crewConsumption = new List<double>();

            // Add Oxygen and C02
            _resources.Add(LifeSupportVesselHandler.OxygenResourceDefinition);
            _resourceIndices.Add(LifeSupportVesselHandler.OxygenResourceDefinition.name);
            crewConsumption.Add(-LifeSupportController.Consumption);
            _resources.Add(LifeSupportVesselHandler.Co2ResourceDefinition);
            _resourceIndices.Add(LifeSupportVesselHandler.Co2ResourceDefinition.name);
            crewConsumption.Add(LifeSupportController.Consumption * LifeSupportController.Co2Production);

            foreach (Consumption consumption in LifeSupportController.Consumptions) {
                _resources.Add(consumption.ResourceDef);
                _resourceIndices.Add(consumption.ResourceDef.name);
                // Amount per Interval gives a rate, e.g. an amount of 0.5 every 10 units of time
                // becomes -0.05.
                crewConsumption.Add(-consumption.Amount / consumption.Interval);
                _resources.Add(consumption.WasteResourceDef);
                _resourceIndices.Add(consumption.WasteResourceDef.name);
                crewConsumption.Add(consumption.WasteAmount / consumption.Interval);
            }

            _crewConsumption = crewConsumption.ToArray();

            // Add cell headers
            LayoutControl header = new LayoutControl { Direction = LayoutDirection.Horizontal };
            // The header is child 0 of the scroll area, which is why Display keeps the first child
            // when it clears the table.
            _saTable.Children.Add(header);
            // An empty first cell sits above the row-name column.
            header.Children.Add(new LabelControl {Width = CellWidth});
            foreach (PartResourceDefinition resource in _resources) {
                LabelControl name = new LabelControl {Width = CellWidth, Text = resource.name};
                header.Children.Add(name);
            }
        }

        public void Display(Part rootPart, int crewCount) {
            DebugHelper.Debug("DetailsGUI::Display");
            // reset grid
            while (_saTable.Children.Count > 1) {
                _saTable.Children.RemoveAt(1);
            }

            // resources generical and in storage
            Dictionary<string, double[]> resAmounts = new Dictionary<string, double[]>();
            foreach (PartResourceDefinition resource in _resources) {
                // Slot 0 sums the current amount over all parts and slot 1 sums the capacity.
                resAmounts.Add(resource.name, new double[2]);
            }

            // the table itself, containing a row for each source
            List<KeyValuePair<string, double[]>> lines = new List<KeyValuePair<string, double[]>>();

            // first the crew consumption
            double[] crewAmounts = new double[_crewConsumption.Length];
            for (int i = 0; i < _crewConsumption.Length; i++) {
                // Scales the per-member rates by the crew count given by the caller.
                crewAmounts[i] = _crewConsumption[i]*crewCount;
            }

            lines.Add(new KeyValuePair<string, double[]>("Crew", crewAmounts));

            // then all the generators
            RecurseParts(rootPart, part => {
                foreach (PartResource res in part.Resources.list) {
                    // Resources outside the tracked columns are skipped.
                    if (resAmounts.ContainsKey(res.info.name)) {
                        resAmounts[res.info.name][0] += res.amount;
                        resAmounts[res.info.name][1] += res.maxAmount;
                    }
                }

                foreach (PartModule module in part.Modules) {
                    if (module is LifeSupportRegeneratorModule) {
                        LifeSupportRegeneratorModule regen = (LifeSupportRegeneratorModule) module;
                        KeyValuePair<string, double[]> line =
                            new KeyValuePair<string, double[]>("Regenerator", new double[_crewConsumption.Length]);
                        foreach (ModuleGenerator.GeneratorResource input in regen.Inputs) {
                            // Regenerator inputs and outputs that are not table columns are
                            // ignored.
                            int index = _resourceIndices.IndexOf(input.name);
                            if (index == -1) continue;
                            line.Value[index] = -input.rate;
                        }

                        foreach (ModuleGenerator.GeneratorResource output in regen.Outputs) {
                            int index = _resourceIndices.IndexOf(output.name);
                            if (index == -1) continue;
                            // If a name is both an input and an output, the output rate overwrites
                            // the input rate in that cell.
                            line.Value[index] = output.rate;
                        }

                        lines.Add(line);
                    }
                }
            });

            // total
            KeyValuePair<string, double[]> total =
                new KeyValuePair<string, double[]>("TOTAL", new double[_crewConsumption.Length]);
            // The total only sums the crew and regenerator rows; stockpile and storage are added
            // as rows after this sum.
            foreach (KeyValuePair<string, double[]> line in lines) {
                for (int i = 0; i < line.Value.Length; i++) {
                    total.Value[i] += line.Value[i];
                }
            }

            KeyValuePair<string, double[]> stockpile = new KeyValuePair<string, double[]>("Stockpile",
                                                                                          new double[_crewConsumption.Length]);
            KeyValuePair<string, double[]> storage = new KeyValuePair<string, double[]>("Storages",
                                                                                         new double[_crewConsumption.Length]);

            // Moves the summed amounts from the name-keyed dictionary into column order.
            foreach (KeyValuePair<string, double[]> res in resAmounts) {
                int index = _resourceIndices.IndexOf(res.Key);
                if (index == -1) continue;
                stockpile.Value[index] = res.Value[0];
                storage.Value[index] = res.Value[1];
            }

            // time left
            KeyValuePair<string, double[]> timeleft = new KeyValuePair<string, double[]>("Duration",
                                                                                          new double[_crewConsumption.Length]);
            for (int i = 0; i < timeleft.Value.Length; i++) {
                double amount = total.Value[i];
                // A net drain is measured against what is stored now; a net gain is measured
                // against total capacity.
                double res = amount < 0 ? stockpile.Value[i] : storage.Value[i];
                // For example, a total of -0.5 with a stockpile of 100 gives 200, and a total of
                // +2 with a capacity of 50 gives -25, so a positive result means the resource is
                // being used up.
                timeleft.Value[i] = -res/amount;
            }

            // Add detail lines
            foreach (KeyValuePair<string, double[]> line in lines) {
                _saTable.Children.Add(CreateLineControls(line, false));
            }

            // A total line
            _saTable.Children.Add(CreateLineControls(total, true));

            // Stock piles
            _saTable.Children.Add(CreateLineControls(stockpile, false));

            // Storage
            _saTable.Children.Add(CreateLineControls(storage, false));

            // Durations
            _saTable.Children.Add(CreateLineControls(timeleft, false, true));
        }

        /// <summary>
        /// Builds one table row: a name label followed by one label per column. With isTime the
        /// values are shown as durations, and the soonest non-negative one is highlighted.
        /// </summary>
        private LayoutControl CreateLineControls(KeyValuePair<string, double[]> line, bool isBold, bool isTime = false) {
            // The name of the line in the first column, then all the resources.
            LayoutControl lc = new LayoutControl { Direction = LayoutDirection.Horizontal };
            IList<GUIControl> children = lc.Children;
            children.Add(new LabelControl { Width = CellWidth, Text = line.Key, Style = isBold ? FontStyle.Bold : FontStyle.Normal });

            // We will show the lowest time in bold italic
            int shortestTime = -1;
            if (isTime) {
                // Finds the column with the smallest non-negative duration, which is the first
                // resource to run out. The value stays -1 when there is none.
                double val = double.MaxValue;
                for (int i = 0; i < line.Value.Length; i++) {
                    double res = line.Value[i];
                    if (res >= 0 && res < val) {
                        val = res;
                        shortestTime = i;
                    }
                }
            }

            for (int i = 0; i < line.Value.Length; i++) {
                double res = line.Value[i];
                string amount = string.Empty;
                FontStyle style = isBold ? FontStyle.Bold : FontStyle.Normal;
                // Rate rows show drains in red and gains in green.
                Color col = res < 0 ? Color.red : Color.green;
                if (!isTime) {
                    amount = string.Format("{0:f6}", res);
                } else {
                    bool resIsNegative = res < 0;
                    // Only the magnitude is formatted. The colour keeps the sign: positive
                    // durations, meaning depletion, are red and negative ones are green.
                    if (resIsNegative) res = -res;

                    amount = (res > 0) ? LifeSupportVesselHandler.FormatTime(res, false) : "0";
                    col = resIsNegative ? Color.green : Color.red;
                    if (i == shortestTime) style = FontStyle.BoldAndItalic;
                }
                children.Add(new LabelControl { Width = CellWidth, Text = amount, Style = style, TextColor = col });
            }

            return lc;
        }

        /// <summary>
        /// Visits parts depth-first, parent before children.
        /// </summary>
        private void RecurseParts(Part root, Action<Part> action) {
            action(root);
            foreach (Part child in root.children) {
                RecurseParts(child, action);
            }
        }

        private void _btnClose_ButtonPressed() {
            EndPostDisplay();
        }
    }
}
