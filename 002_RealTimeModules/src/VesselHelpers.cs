/*
 * Extension helpers that read, draw and add vessel resources and remove crew, each branching on
 * whether the vessel is packed and unloaded (working on saved proto snapshots and their string
 * values) or live (working on Part and PartResource objects). Resource totals count only tanks
 * whose flow state is enabled. Draws wrap tanks from either case in ResourceAccessor objects,
 * bundle them by part symmetry, order the bundles by tank priority and pass them to one shared
 * leveling routine, so packed and live vessels drain in the same order. ExecuteResourceTransaction
 * sizes a conversion from those totals, then draws its inputs and adds its outputs.
 */
namespace RealTimeModules
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    
    public static class VesselHelpers
    {
        /// <summary>
        /// Sums the amount and capacity of one resource over every tank whose flow state is on;
        /// disabled tanks add nothing to either value, and a vessel without the resource returns 0
        /// and 0.
        /// </summary>
        public static void GetVesselResource(this Vessel vessel, PartResourceDefinition resource, out double amount, out double capacity)
        {
            amount = capacity = 0;
            // The snapshot branch runs only when the vessel is both packed and not loaded; a
            // packed but loaded vessel still goes through its live parts.
            if (vessel.packed && !vessel.loaded)
            {
                // Saved snapshots store numbers as strings, so they are parsed with the invariant
                // culture to match how they were written, and a missing or malformed value throws.
                foreach (var part in vessel.protoVessel.protoPartSnapshots)
                {
                    foreach (var res in part.resources)
                    {
                        if (res.resourceName != resource.name)
                        {
                            continue;
                        }
                        var resAmount = double.Parse(res.resourceValues.GetValue("amount"), CultureInfo.InvariantCulture);
                        var resCapacity = double.Parse(res.resourceValues.GetValue("maxAmount"), CultureInfo.InvariantCulture);
                        var resFlowState = bool.Parse(res.resourceValues.GetValue("flowState"));
                        if (resFlowState)
                        {
                            amount += resAmount;
                            capacity += resCapacity;
                        }
                    }
                }
            }
            else
            {
                // This overload asks each part only for tanks of the given resource id.
                var resources = vessel.parts.SelectMany(x => GetPartResources(resource.id, x)).ToList();
                foreach (var res in resources)
                {
                    if (res.flowState)
                    {
                        amount += res.amount;
                        capacity += res.maxAmount;
                    }
                }
            }
        }

        /// <summary>
        /// Positive amounts remove resource and negative amounts add it; the result is true only
        /// when the whole amount was moved.
        /// </summary>
        public static bool DrawResource(this Vessel vessel, PartResourceDefinition resource, double amountToDraw)
        {
            if (vessel.packed && !vessel.loaded)
            {
                return vessel.DrawResourceFromPackedVessel(resource, amountToDraw);
            }

            return vessel.DrawResourceFromUnpackedVessel(resource, amountToDraw);
        }

        /// <summary>
        /// Returns one entry per resource name met on the vessel, keyed by name; a name gets an
        /// entry even if every tank holding it is disabled, leaving its totals at zero.
        /// </summary>
        public static IDictionary<string, VesselResourceInfo> GetVesselResources(this Vessel vessel)
        {
            var result = new Dictionary<string, VesselResourceInfo>();
            if (vessel.packed && !vessel.loaded)
            {
                foreach (var part in vessel.protoVessel.protoPartSnapshots)
                {
                    foreach (var res in part.resources)
                    {
                        if (!result.ContainsKey(res.resourceName))
                        {
                            result.Add(res.resourceName, new VesselResourceInfo(res.resourceName));
                        }
                        var info = result[res.resourceName];
                        var resAmount = double.Parse(res.resourceValues.GetValue("amount"), CultureInfo.InvariantCulture);
                        var resCapacity = double.Parse(res.resourceValues.GetValue("maxAmount"), CultureInfo.InvariantCulture);
                        var resFlowState = bool.Parse(res.resourceValues.GetValue("flowState"));
                        if (resFlowState)
                        {
                            info.Amount += resAmount;
                            info.Capacity += resCapacity;
                        }
                    }
                }
            }
            else
            {
                // The id-less overload returns every resource of each part, so all resource kinds
                // are summed in one pass.
                var resources = vessel.parts.SelectMany(GetPartResources).ToList();
                foreach (var res in resources)
                {
                    if (!result.ContainsKey(res.resourceName))
                    {
                        result.Add(res.resourceName, new VesselResourceInfo(res.resourceName));
                    }
                    var info = result[res.resourceName];
                    if (res.flowState)
                    {
                        info.Amount += res.amount;
                        info.Capacity += res.maxAmount;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Gives snapshot tanks and live tanks one shape, so the draw routine can read and write
        /// either without knowing where the value is stored.
        /// </summary>
        private sealed class ResourceAccessor
        {
            /// <summary>
            /// Writes a new amount back into the underlying tank and keeps the cached Amount in
            /// step, so later grouping sees the updated level.
            /// </summary>
            private readonly Action<double> _setAmount;

            public double Amount { get; private set; }

            public double Capacity { get; private set; }

            public bool IsEnabled { get; private set; }

            public int Priority { get; private set; }

            /// <summary>
            /// For a saved part, the amount is written back as an invariant-culture string into the
            /// snapshot values.
            /// </summary>
            public ResourceAccessor(ProtoPartResourceSnapshot resource, ProtoPartSnapshot part)
            {
                Amount = double.Parse(resource.resourceValues.GetValue("amount"), CultureInfo.InvariantCulture);
                Capacity = double.Parse(resource.resourceValues.GetValue("maxAmount"), CultureInfo.InvariantCulture);
                IsEnabled = bool.Parse(resource.resourceValues.GetValue("flowState"));

                _setAmount = x =>
                {
                    resource.resourceValues.SetValue("amount", x.ToString(CultureInfo.InvariantCulture));
                    Amount = x;
                };

                // A part with several priority modules takes the lowest setting among them; a part
                // with none gets int.MaxValue.
                var priorityModules = part.modules.Where(x => x.moduleName == "TankPriorityModule").ToList();

                if (priorityModules.Any())
                {
                    Priority = priorityModules.Min(x => Utilities.GetSetting(x.moduleValues, "Priority", 0));
                }
                else
                {
                    Priority = int.MaxValue;
                }
            }

            /// <summary>
            /// For a live part, the amount is written straight onto the PartResource.
            /// </summary>
            public ResourceAccessor(PartResource resource)
            {
                Amount = resource.amount;
                Capacity = resource.maxAmount;
                IsEnabled = resource.flowState;

                _setAmount = x =>
                {
                    resource.amount = x;
                    Amount = x;
                };

                var priorityModules = resource.part.FindModulesImplementing<TankPriorityModule>();

                if (priorityModules.Any())
                {
                    Priority = priorityModules.Min(x => x.Priority);
                }
                else
                {
                    Priority = int.MaxValue;
                }
            }

            public void SetAmount(double amount)
            {
                _setAmount(amount);
            }
        }

        /// <summary>
        /// Splits the list into symmetry sets: each item not yet claimed starts a set with itself
        /// plus the items at its counterpart indices, and those indices are marked so they do not
        /// start sets of their own. The indices must be valid positions in source. Example:
        /// counterparts 0↔2 and a lone part 1 give the sets [0,2] and [1].
        /// </summary>
        private static IList<IList<T>> GroupPartsBySymmetry<T>(IList<T> source, Func<T, IList<int>> getSymmentryIndices)
        {
            var groups = new List<IList<T>>();
            var processedIndices = new HashSet<int>();

            for (var index = 0; index < source.Count; index++)
            {
                if (processedIndices.Contains(index))
                {
                    continue;
                }

                var part = source[index];
                var counterPartIndices = getSymmentryIndices(part);
                var group = new List<T>();

                processedIndices.Add(index);

                if (counterPartIndices == null || counterPartIndices.Count == 0)
                {
                    group.Add(part);
                }
                else
                {
                    group.Add(part);
                    foreach (var i in counterPartIndices)
                    {
                        group.Add(source[i]);
                        processedIndices.Add(i);
                    }
                }

                groups.Add(group);
            }

            return groups;
        }

        /// <summary>
        /// Draws from the first bundle in order that can supply the whole amount, leveling enabled
        /// tanks within it; partial draws from bundles passed over stay applied. Disabled tanks are
        /// ignored, and if no enabled tank exists the result is false.
        /// </summary>
        private static bool DrawResource(IEnumerable<IList<RealTimeModules.ResourceAccessor>> resources, double amountToDraw)
        {
            var amountToDrawLeft = amountToDraw;
            // When adding (negative amount) tanks are ranked by free space instead of contents, so
            // the emptiest tanks fill first; a zero amount takes this path and succeeds on the
            // first bundle with an enabled tank.
            bool isPositive = amountToDrawLeft > 0;

            var succeed = false;
            foreach (var resourceGroup in resources)
            {
                var relevantResources = resourceGroup.Where(x => x.IsEnabled).ToList();
                if (relevantResources.Count == 0)
                {
                    continue;
                }

                // Buckets tanks with equal level and puts the fullest bucket first, so each pass
                // lowers only the top bucket down to the next level.
                var resourceSource = relevantResources.GroupBy(x => isPositive ? x.Amount : x.Capacity - x.Amount).OrderByDescending(x => x.Key).ToList();

                while (true)
                {
                    var first = resourceSource.First();
                    var second = resourceSource.Skip(1).FirstOrDefault();

                    // Example of removing 15 from tanks holding 10, 10 and 4: the top bucket has
                    // two tanks and diff 6, so 12 is taken, leaving 4, 4, 4 and 3 still to draw;
                    // regrouping gives one bucket of three, diff 4, capped at 3, so each tank
                    // drops to 3.
                    var diff = second != null ? first.Key - second.Key : first.Key;
                    int count = first.Count();

                    var actualToDraw = diff*count;
                    if (actualToDraw > Math.Abs(amountToDrawLeft))
                    {
                        actualToDraw = Math.Abs(amountToDrawLeft);
                    }

                    // Restores the sign of the request, so for a negative request
                    // perResourceToDraw is negative and subtracting it raises the amount.
                    actualToDraw *= Math.Sign(amountToDrawLeft);
                    var perResourceToDraw = actualToDraw/count;
                    foreach (var res in first)
                    {
                        res.SetAmount(res.Amount - perResourceToDraw);
                    }

                    amountToDrawLeft -= actualToDraw;

                    // With no lower bucket left, the bucket has been drawn as far as it can go, so
                    // the loop ends even if some amount remains; the small tolerance absorbs
                    // floating-point leftovers.
                    if (Math.Abs(amountToDrawLeft) < 0.000000001 || second == null)
                    {
                        break;
                    }

                    // Levels are regrouped from the updated amounts so the tanks just lowered
                    // merge with the next bucket.
                    resourceSource = relevantResources.GroupBy(x => isPositive ? x.Amount : x.Capacity - x.Amount).OrderByDescending(x => x.Key).ToList();
                }
                
                if (Math.Abs(amountToDrawLeft) < 0.000000001)
                {
                    succeed = true;
                    break;
                }
            }

            return succeed;
        }

        /// <summary>
        /// A symmetry bundle takes the lowest priority of its tanks.
        /// </summary>
        private static int GetGroupPriority(IEnumerable<RealTimeModules.ResourceAccessor> resourceGroup)
        {
            return resourceGroup.Min(x => x.Priority);
        }

        private static bool DrawResourceFromPackedVessel(this Vessel vessel, PartResourceDefinition resource, double amountToDraw)
        {
            var resources = new List<IList<RealTimeModules.ResourceAccessor>>();

            // Saved parts already store their symmetry links as list indices, so they can be
            // grouped directly.
            var partSymmetryGroups = GroupPartsBySymmetry(vessel.protoVessel.protoPartSnapshots, x => x.symLinkIdxs);
        
            foreach (var group in partSymmetryGroups)
            {
                // Each tank is kept with its part so the accessor can read that part's priority
                // modules.
                var matches = group.SelectMany(x => x.resources, (part, res) => new { part, res }).Where(x => x.res.resourceName == resource.name).ToList();
                    
                var list = matches.Select(x => new RealTimeModules.ResourceAccessor(x.res, x.part)).ToList();
                if (list.Any())
                {
                    resources.Add(list);
                }
            }

            // Bundles are reversed so later parts come first, then ordered by priority from
            // highest number down; bundles without a priority module (int.MaxValue) are drawn
            // first. The ordering is stable, so within one priority the reversed order stays.
            var groups = resources
                .AsEnumerable().Reverse()
                .GroupBy(GetGroupPriority)
                .OrderByDescending(x => x.Key)
                .SelectMany(x => x)
                .ToList();

            return DrawResource(groups, amountToDraw);
        }

        private static IEnumerable<PartResource> GetPartResources(int resourceId, Part part)
        {
            return part.Resources.GetAll(resourceId);
        }

        private static IEnumerable<PartResource> GetPartResources(Part part)
        {
            return part.Resources.OfType<PartResource>();
        }

        /// <summary>
        /// Converts a live part's counterparts into positions in vessel.parts for
        /// GroupPartsBySymmetry, returning null when there are none.
        /// </summary>
        public static IList<int> GetPartSymmetryIndices(Vessel vessel, Part part)
        {
            if (part.symmetryCounterparts == null || part.symmetryCounterparts.Count == 0)
            {
                return null;
            }

            return part.symmetryCounterparts.Select(x => vessel.parts.IndexOf(x)).ToList();
        }

        private static bool DrawResourceFromUnpackedVessel(this Vessel vessel, PartResourceDefinition resource, double amountToDraw)
        {
            var resources = new List<IList<RealTimeModules.ResourceAccessor>>();

            // The live path mirrors the packed one, so both vessel states drain tanks in the same
            // order.
            var partSymmetryGroups = GroupPartsBySymmetry(vessel.parts, x => GetPartSymmetryIndices(vessel, x));

            foreach (var group in partSymmetryGroups)
            {
                var allResources = group.SelectMany(x => GetPartResources(resource.id, x)).Select(x => new RealTimeModules.ResourceAccessor(x)).ToList();

                if (allResources.Any())
                {
                    resources.Add(allResources);
                }
            }

            var groups = resources
                .AsEnumerable().Reverse()
                .GroupBy(GetGroupPriority)
                .OrderByDescending(x => x.Key)
                .SelectMany(x => x)
                .ToList();

            return DrawResource(groups, amountToDraw);
        }

        /// <summary>
        /// Removes every crew member, or destroys the whole vessel when it is an EVA vessel.
        /// </summary>
        public static void KillCrew(this Vessel vessel)
        {
            if (vessel.packed && !vessel.loaded)
            {
                KillCrewPacked(vessel);
            }
            else
            {
                KillCrewUnpacked(vessel);
            }
        }

        /// <summary>
        /// A packed vessel is removed through the vessel itself, a live one by destroying its root
        /// part.
        /// </summary>
        public static void DestoryVessel(this Vessel vessel)
        {
            if (vessel.packed && !vessel.loaded)
            {
                vessel.Die();
            }
            else
            {
                vessel.rootPart.Die();
            }
        }

        private static void KillCrewUnpacked(this Vessel vessel)
        {
            if (vessel.vesselType == VesselType.EVA)
            {
                DebugHelper.Debug("Killing EVA vessel '{0}'.", vessel.vesselName);
                vessel.rootPart.Die();
                return;
            }

            // Crew are collected before any removal so that removing a member from protoModuleCrew
            // does not alter a list still being walked; a crew member listed twice makes Add
            // throw.
            var mapping = new Dictionary<ProtoCrewMember, Part>();

            foreach (var part in vessel.parts)
            {
                foreach (var protoCrewMember in part.protoModuleCrew)
                {
                    mapping.Add(protoCrewMember, part);
                }
            }

            DebugHelper.Debug("Killing crew for vessel '{0}': {1} crew members found.", vessel.vesselName, mapping.Count);
            foreach (var protoCrewMember in mapping.Keys)
            {
                DebugHelper.Debug("Killing '{0}'", protoCrewMember.name);
                var part = mapping[protoCrewMember];
                part.RemoveCrewmember(protoCrewMember);
                protoCrewMember.Die();

                // A respawn time is set only when the game's difficulty settings let missing crews
                // respawn.
                if (HighLogic.CurrentGame.Parameters.Difficulty.MissingCrewsRespawn)
                {
                    protoCrewMember.SetTimeForRespawn(7200);
                }
            }
        }

        private static void KillCrewPacked(this Vessel vessel)
        {
            if (vessel.vesselType == VesselType.EVA)
            {
                DebugHelper.Debug("Killing EVA vessel '{0}'.", vessel.vesselName);
                vessel.Die();
                return;
            }

            var mapping = new Dictionary<ProtoCrewMember, ProtoPartSnapshot>();

            foreach (var part in vessel.protoVessel.protoPartSnapshots)
            {
                foreach (var protoCrewMember in part.protoModuleCrew)
                {
                    mapping.Add(protoCrewMember, part);
                }
            }

            DebugHelper.Debug("Killing crew for vessel '{0}': {1} crew members found.", vessel.vesselName, mapping.Count);
            foreach (var protoCrewMember in mapping.Keys)
            {
                DebugHelper.Debug("Killing '{0}'", protoCrewMember.name);
                protoCrewMember.Die();

                if (HighLogic.CurrentGame.Parameters.Difficulty.MissingCrewsRespawn)
                {
                    protoCrewMember.SetTimeForRespawn(7200);
                }

                // protoModuleCrew and protoCrewIndices are parallel lists, so the same position is
                // removed from both to keep them aligned.
                var part = mapping[protoCrewMember];
                var index = part.protoModuleCrew.IndexOf(protoCrewMember);
                part.protoModuleCrew.RemoveAt(index);
                part.protoCrewIndices.RemoveAt(index);
            }
        }


        public static int GetCurrentCrewCount(this Vessel vessel)
        {
            // The packed branch counts crew from the saved snapshot rather than from live parts.
            return vessel.packed && !vessel.loaded ? vessel.protoVessel.GetVesselCrew().Count : vessel.GetCrewCount();
        }

        /// <summary>
        /// Returns the fraction from 0 to 1 of the requested conversion that was carried out:
        /// inputs are drawn and outputs added in proportion to the scarcest input and, unless
        /// ignored, the tightest output space. The input and output values are amounts for a full
        /// run.
        /// </summary>
        public static double ExecuteResourceTransaction(this Vessel vessel, IList<KeyValuePair<PartResourceDefinition, double>> inputs, IList<KeyValuePair<PartResourceDefinition, double>> outputs, bool allowPartialTransaction, bool ignoreOutputOverflow)
        {
            // Example: an input needing 10 with 4 on hand gives 0.4; if an output needing 5 then
            // has only 1 unit of free space, the fraction drops to 0.2.
            var availableResources = 1.0;

            foreach (var input in inputs)
            {
                double amount, capacity;
                GetVesselResource(vessel, input.Key, out amount, out capacity);

                var resUnits = amount / input.Value;
                if (availableResources > resUnits)
                {
                    availableResources = resUnits;
                }
            }

            // Without partial transactions, any shortfall cancels the whole run and nothing is
            // drawn.
            if (!allowPartialTransaction && availableResources < 1)
            {
                return 0;
            }

            if (!ignoreOutputOverflow)
            {
                foreach (var output in outputs)
                {
                    double amount, capacity;
                    GetVesselResource(vessel, output.Key, out amount, out capacity);

                    var available = (capacity - amount) / output.Value;
                    if (availableResources > available)
                    {
                        availableResources = available;
                    }
                }
                if (!allowPartialTransaction && availableResources < 1)
                {
                    return 0;   
                }
            }

            // Both input and output overflow checks has been failed.
            if (!allowPartialTransaction && availableResources < 1)
            {
                return 0;
            }

            // Stock above the need would give a ratio above 1, so it is capped at a full run.
            if (availableResources > 1)
            {
                availableResources = 1;
            }

            foreach (var input in inputs)
            {
                // The draw results are not checked, so the returned fraction is the planned one
                // even if a draw falls short.
                DrawResource(vessel, input.Key, input.Value * availableResources);
            }

            foreach (var output in outputs)
            {
                // Outputs are added through a negative draw; when output overflow is ignored,
                // tanks fill only up to capacity.
                DrawResource(vessel, output.Key, -output.Value * availableResources);
            }

            return availableResources;
        }
    }
}
