/*
 * Numbers the input sources as consecutive Button values, and defines ButtonFlag as single-bit
 * masks derived from those numbers so that several buttons can be combined into one int.
 */
namespace ProjectB
{
    public enum Button
    {
        ShoulderL,
        ShoulderR,
        PadL,
        PadR,
        PadU,
        PadD,
        StickL,
        StickR,
        X,
        Y,
        A,
        B,
        TriggerL,
        TriggerR,
        Back,
        Start,
        AnalogL,
        AnalogR,
        MouseAnalog,
        MouseLB,
        MouseMB,
        MouseRB,
        MouseScrollUp,
        MouseScrollDown,
        /// <summary>
        /// LAST follows MouseScrollDown and so takes the value 24, one more than the highest real
        /// button.
        /// </summary>
        LAST
    };

    /// <summary>
    /// Each flag is 2 shifted left by its Button value, which puts button n on bit n + 1. For
    /// example, ShoulderL = 2, ShoulderR = 4, PadL = 8 and AnalogR = 2 &lt;&lt; 17 = 262144. The
    /// mouse buttons have no flag here.
    /// </summary>
    public enum ButtonFlag
    {
        ShoulderL = 0x0002 << (int)Button.ShoulderL,
        ShoulderR = 0x0002 << (int)Button.ShoulderR,
        PadL = 0x0002 << (int)Button.PadL,
        PadR = 0x0002 << (int)Button.PadR,
        PadU = 0x0002 << (int)Button.PadU,
        PadD = 0x0002 << (int)Button.PadD,
        StickL = 0x0002 << (int)Button.StickL,
        StickR = 0x0002 << (int)Button.StickR,
        X = 0x00002 << (int)Button.X,
        Y = 0x00002 << (int)Button.Y,
        A = 0x00002 << (int)Button.A,
        B = 0x00002 << (int)Button.B,
        TriggerL = 0x00002 << (int)Button.TriggerL,
        TriggerR = 0x00002 << (int)Button.TriggerR,
        Back = 0x00002 << (int)Button.Back,
        Start = 0x00002 << (int)Button.Start,
        AnalogL = 0x00002 << (int)Button.AnalogL,
        AnalogR = 0x00002 << (int)Button.AnalogR,
        /// <summary>
        /// ~0 sets all 32 bits, including bits that no named flag uses.
        /// </summary>
        ALL = ~0
    };
}
