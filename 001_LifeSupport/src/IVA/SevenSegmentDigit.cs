/*
 * Controls one seven-segment digit made of seven renderers found on a prop under the prefix
 * followed by 'a' to 'g'. SetNumber lights the segments of a decimal digit, TurnSegments lights a
 * given pattern and records Digit as -1, and TurnOff darkens all seven. SetColor redraws whichever
 * of these is showing. IsTurnedOn and Digit together let SetNumber and TurnOff skip repeated
 * material writes.
 */
using UnityEngine;
using UnityGUIFramework;

namespace LifeSupport.IVA
{
    public class SevenSegmentDigit
    {
        public string DigitPrefix { get; private set; }
        public int Digit { get; private set; }
        public Color Color { get; private set; }
        public Color OffColor { get; private set; }
        public bool IsTurnedOn { get; private set; }

        private readonly Renderer[] _renders = new Renderer[7];
        private bool[] _states;

        public SevenSegmentDigit(string digitPrefix, InternalProp prop)
        {
            DigitPrefix = digitPrefix;
            OffColor = Color.black;

            for (var i = 0; i < 7; i++)
            {
                var ch = (char)('a' + i);
                var componentName = DigitPrefix + ch;
                // A missing segment is only logged, so the constructor still completes.
                _renders[i] = prop.FindModelComponent<Renderer>(componentName);
                if (_renders[i] == null)
                    DebugHelper.Error("Can't find component '{0}'", componentName);
            }
        }

        public void SetColor(Color color)
        {
            // Setting the same color does nothing; while the digit is off, only the stored color
            // changes, for use by the next draw.
            if (color == Color)
                return;
            Color = color;
            if (!IsTurnedOn)
                return;
            if (Digit == -1)
                TurnSegments(_states);
            else
                SetupSegments();
        }

        private void SetupSegments()
        {
            // Each line chooses on or off for one segment by listing the digits that differ, e.g.
            // digit 1 lights only segments 0 and 1 and digit 8 lights all seven; a value outside 0
            // to 9 takes the default side of every test and lights all but segment 3.
            _renders[0].material.SetColor("_RimColor", (Digit == 5 || Digit == 6) ? OffColor : Color);
            _renders[1].material.SetColor("_RimColor", (Digit == 2) ? OffColor : Color);
            _renders[2].material.SetColor("_RimColor", (Digit == 1 || Digit == 4 || Digit == 7) ? OffColor : Color);
            _renders[3].material.SetColor("_RimColor", (Digit == 0 || Digit == 2 || Digit == 6 || Digit == 8) ? Color : OffColor);
            _renders[4].material.SetColor("_RimColor", (Digit == 1 || Digit == 2 || Digit == 3 || Digit == 7) ? OffColor : Color);
            _renders[5].material.SetColor("_RimColor", (Digit == 1 || Digit == 4) ? OffColor : Color);
            _renders[6].material.SetColor("_RimColor", (Digit == 0 || Digit == 1 || Digit == 7) ? OffColor : Color);

            IsTurnedOn = true;
        }

        public void TurnSegments(bool[] states)
        {
            // A wrong length only logs and leaves the segments and state unchanged.
            if (states.Length != 7)
            {
                DebugHelper.Error("[TurnSegments] states count is not 7!!");
                return;
            }

            for (var i = 0; i < _renders.Length; i++)
            {
                _renders[i].material.SetColor("_RimColor", states[i] ? Color : OffColor);
            }

            IsTurnedOn = true;
            // Digit -1 marks a free-form pattern, kept for SetColor, so a later SetNumber with any
            // real digit always redraws.
            Digit = -1;
            // The array is kept by reference, so SetColor redraws whatever it holds at that time.
            _states = states;
        }

        public void TurnOff()
        {
            // Returning early when already off means OffColor is written once per turn-off.
            if (!IsTurnedOn)
                return;
            IsTurnedOn = false;

            foreach (var render in _renders)
            {
                render.material.SetColor("_RimColor", OffColor);
            }
        }

        public void SetNumber(int digit)
        {
            // A redraw is skipped only when the same digit is already lit.
            if (IsTurnedOn && digit == Digit)
                return;
            Digit = digit;
            SetupSegments();
        }
    }
}
