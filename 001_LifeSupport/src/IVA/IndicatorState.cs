/*
 * Display states an indicator can take, with On as zero.
 */
namespace LifeSupport.IVA
{
    public enum IndicatorState
    {
        On = 0,
        Off,
        OnWarningBlink,
        Warning,
        Problem
    }
}
