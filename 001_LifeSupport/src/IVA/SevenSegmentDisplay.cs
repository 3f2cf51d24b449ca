/*
 * Drives a multi-digit seven-segment readout and three dot renderers on a prop, with index 0
 * holding the least significant digit. DisplayNumber writes a number from the lowest digit upward
 * and darkens the unused higher ones, and DisplayInfinite lights only segment 6 on every digit.
 * StartTest runs a coroutine on the parent that walks an 8 across the digits, and StopTest stops
 * all of that parent's coroutines.
 */
using System.Collections;
using UnityEngine;
using UnityGUIFramework;

namespace LifeSupport.IVA
{
    public class SevenSegmentDisplay
    {
        public string Prefix { get; private set; }

        private readonly SevenSegmentDigit[] _digits;
        private readonly Renderer _secondsDot;
        private readonly Renderer _minutesDot;
        private readonly Renderer _daysDot;

        private readonly MonoBehaviour _parent;

        public SevenSegmentDisplay(string prefix, int digitsCount, InternalProp prop, MonoBehaviour parent)
        {
            Prefix = prefix;
            _parent = parent;

            _digits = new SevenSegmentDigit[digitsCount];
            for (var i = 0; i < digitsCount; i++)
            {
                // Digit names use a 1-based index, e.g. prefix 'T' gives 'T1', whose segments are
                // 'T1a' to 'T1g'.
                _digits[i] = new SevenSegmentDigit(prefix + (i + 1), prop);
            }

            // The dots use the same names as digits 1 to 3, without a segment letter.
            _secondsDot = prop.FindModelComponent<Renderer>(Prefix + "1");
            _minutesDot = prop.FindModelComponent<Renderer>(Prefix + "2");
            _daysDot = prop.FindModelComponent<Renderer>(Prefix + "3");
        }

        public void SetColor(Color color)
        {
            foreach (var digit in _digits)
            {
                digit.SetColor(color);
            }

            _secondsDot.material.SetColor("_RimColor", color);
            _minutesDot.material.SetColor("_RimColor", color);
            _daysDot.material.SetColor("_RimColor", color);
        }

        public void TurnOff()
        {
            foreach (var digit in _digits)
            {
                digit.TurnOff();
            }

            _secondsDot.material.SetColor("_RimColor", Color.black);
            _minutesDot.material.SetColor("_RimColor", Color.black);
            _daysDot.material.SetColor("_RimColor", Color.black);
        }

        public void StartTest()
        {
            _parent.StartCoroutine(TestStep());
        }

        public void DisplayInfinite()
        {
            foreach (var digit in _digits)
            {
                digit.TurnSegments(new[] {false, false, false, false, false, false, true});
            }
        }

        public void StopTest()
        {
            _parent.StopAllCoroutines();
        }

        public IEnumerator TestStep()
        {
            while (true)
            {
                // Each pass darkens all digits, then lights 8 on one digit at a time, turning the
                // previous one off, with half a second per step.
                SevenSegmentDigit previous = null;

                foreach (var digit in _digits)
                {
                    digit.TurnOff();
                }

                foreach (var digit in _digits)
                {
                    if (previous != null)
                        previous.TurnOff();
                    digit.SetNumber(8);
                    yield return new WaitForSeconds(0.5f);
                    previous = digit;
                }
            }
        }

        public void DisplayNumber(int number)
        {
            var value = number;
            int i;
            for (i = 0; i < _digits.Length; i++)
            {
                var digitValue = value % 10;
                // For numbers of 240000 and above, digits 0 and 1 stay dark while the higher ones
                // still show, e.g. 250000 leaves the lowest two blank and shows 2500 above them.
                if (i > 1 || number < 240000)
                    _digits[i].SetNumber(digitValue);
                else
                    _digits[i].TurnOff();
                // Subtracting the remainder before dividing keeps the step exact; a number of 0
                // breaks after writing a single 0.
                value = (value - digitValue)/10;
                if (value == 0)
                    break;
            }

            // Starting at i+1 skips the last digit written; if the loop ran to the end without
            // breaking, i equals the length and nothing is darkened.
            for (var j = i+1; j < _digits.Length; j++)
            {
                _digits[j].TurnOff();
            }
        }
    }
}
