/*
 * Drives one lamp by setting the _RimColor of its renderer to one of four colors read from a
 * config node. SetState either paints a steady color or starts a coroutine on Parent that
 * alternates the on and warning colors every half second, and leaving the blinking state stops it.
 * The constructor sets neither renderer nor Parent, so both must be assigned before SetState is
 * first called. Clone makes a shallow copy so another prop can reuse the loaded colors.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityGUIFramework;

namespace LifeSupport.IVA
{
    public class LifeSupportIndicator
    {
        public string name;
        public Color colorOn;
        public Color colorOff;
        public Color colorWarn;
        public Color colorProblem;
        public string value;
        public Renderer renderer;

        // runs the blinking coroutine of this indicator
        public MonoBehaviour Parent;

        /// <summary>
        /// Current state of this indicator.
        /// </summary>
        public IndicatorState State { get; private set; }

        private Color GetStateColor(IndicatorState state)
        {
            switch (state)
            {
                case IndicatorState.On:
                    return colorOn;
                case IndicatorState.Off:
                    return colorOff;
                case IndicatorState.Warning:
                    return colorWarn;
                case IndicatorState.Problem:
                    return colorProblem;
                default:
                    // Any state without a case here, such as OnWarningBlink, throws; SetState
                    // returns before calling this for that state.
                    throw new ArgumentOutOfRangeException();
            }
        }

        private static Color TryGetColor(ConfigNode node, string name)
        {
            // A missing color key yields black rather than an error.
            if (!node.HasValue(name))
                return Color.black;

            return ConfigNode.ParseColor(node.GetValue(name));
        }

        public LifeSupportIndicator(ConfigNode node)
        {
            name = node.GetValue("name");
            value = node.GetValue("value");
            colorOn = TryGetColor(node, "colorOn");
            colorOff = TryGetColor(node, "colorOff");
            colorWarn = TryGetColor(node, "colorWarn");
            colorProblem = TryGetColor(node, "colorProblem");
        }

        public void SetState(IndicatorState newState)
        {
            // Stopping goes through Parent's StopAllCoroutines, so it ends every coroutine Parent
            // runs, not only this blink.
            if (State == IndicatorState.OnWarningBlink)
                StopBlink();

            State = newState;

            if (State == IndicatorState.OnWarningBlink)
            {
                Parent.StartCoroutine(Blink());
                // Returning skips the steady color, since Blink sets the color itself from its
                // first step.
                return;
            }

            var color = GetStateColor(State);
            renderer.material.SetColor("_RimColor", color);
        }

        private void StopBlink()
        {
            Parent.StopAllCoroutines();
        }

        public IEnumerator Blink()
        {
            while (true)
            {
                var color = GetStateColor(IndicatorState.On);
                renderer.material.SetColor("_RimColor", color);
                yield return new WaitForSeconds(0.5f);
                color = GetStateColor(IndicatorState.Warning);
                renderer.material.SetColor("_RimColor", color);
                yield return new WaitForSeconds(0.5f);
            }
        }

        public LifeSupportIndicator Clone()
        {
            // Colors are structs and are copied, but renderer and Parent stay the same references,
            // so a clone draws on the original's renderer until renderer is reassigned.
            return (LifeSupportIndicator)MemberwiseClone();
        }
    }
}
