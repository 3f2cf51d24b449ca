/*
 * Parses one consumption rule from a config node: the resource used, how much is used each
 * interval, the waste resource it turns into, the timeout when the resource is missing, and the
 * waste mass fraction. Both resource names are resolved through the part resource library, and the
 * required numbers are read with NaN defaults so that a missing value can be spotted; either
 * failure throws. The waste amount is derived from the density ratio, and an icon and a
 * half-transparent colour swatch are prepared for display.
 */
using System;
using RealTimeModules;
using UnityEngine;
using UnityGUIFramework;

namespace LifeSupport
{
    internal class Consumption
    {
        public string Resource { get; private set; }
        public double Amount { get; private set; }
        public double Interval { get; private set; }
        public double NoResourceTimeout { get; private set; }
        public string WasteResource { get; private set; }
        public double WasteMassFraction { get; private set; }
        public bool TakeOnEVA { get; private set; }
        public double EVAAmount { get; private set; }

        public PartResourceDefinition ResourceDef { get; private set; }
        public PartResourceDefinition WasteResourceDef { get; private set; }

        public double WasteAmount { get; private set; }

        public Texture2D Icon { get; private set; }

        public Texture2D ColorTexture { get; private set; }

        public Consumption(ConfigNode node)
        {
            Resource = node.GetValue("Resource");
            WasteResource = node.GetValue("WasteResource");

            ResourceDef = PartResourceLibrary.Instance.GetDefinition(Resource);
            WasteResourceDef = PartResourceLibrary.Instance.GetDefinition(WasteResource);

            // Both names must resolve to known resources, so an unknown or absent name aborts
            // loading the node.
            if (ResourceDef == null || WasteResourceDef == null)
            {
                throw new Exception("Invalid resource name(s) for consumption node");
            }

            // NaN is the default for these four reads, so any NaN left afterwards is treated as a
            // missing required setting.
            Interval = node.GetSetting("Interval", double.NaN);
            Amount = node.GetSetting("Amount", double.NaN);
            NoResourceTimeout = node.GetSetting("NoResourceTimeout", double.NaN);
            WasteMassFraction = node.GetSetting("WasteMassFraction", double.NaN);

            if (double.IsNaN(Interval) || double.IsNaN(Amount) || double.IsNaN(NoResourceTimeout) || double.IsNaN(WasteMassFraction))
            {
                throw new Exception("Invalid consumption configuration");
            }

            // The EVA settings are optional and default to off and zero.
            TakeOnEVA = node.GetSetting("TakeOnEVA", false);
            EVAAmount = node.GetSetting("EVAAmount", 0.0);

            // Converts the consumed amount into the waste resource's units at equal mass. For
            // example, Amount 1 with densities 0.002 and 0.001 gives 1 * (0.002 / 0.001) = 2 units
            // of waste.
            WasteAmount = Amount * (ResourceDef.density / WasteResourceDef.density);

            DebugHelper.Debug("Loaded consumption: {0} of {1} every {2} seconds -> {3} of {4}, timeout {5}, waste fraction {6}", Amount, Resource, Interval, WasteAmount, WasteResource, NoResourceTimeout, WasteMassFraction);

            Icon = LifeSupportController.LoadResourceIcon(Resource);
            // The swatch is a 1x1 texture in the resource colour at alpha 0.5. Apply uploads the
            // pixel change so the texture can be drawn.
            ColorTexture = new Texture2D(1, 1);
            ColorTexture.SetPixel(0, 0, new Color(ResourceDef.color.r, ResourceDef.color.g, ResourceDef.color.b, 0.5f));
            ColorTexture.Apply();
        }
    }
}
