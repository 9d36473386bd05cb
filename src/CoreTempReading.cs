/*
 * Holds one named temperature reading in degrees Celsius as plain fields.
 */
namespace PcCleaner
{
    /// <summary>传感器读数。</summary>
    internal sealed class CoreTempReading
    {
        internal string Name;
        internal float Celsius;
    }
}
