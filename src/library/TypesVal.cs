namespace BrasaVia.library
{
    /// <summary>
    /// How a parameter's register value is read and shown: plain short, 32-bit int, a byte field of a
    /// shared register, firmware version, threshold with its direction bit, unsigned short.
    /// </summary>
    public enum TypesVal
    {
        tShort,
        tInt,
        tTwin,
        tVers,
        tLim,
        tUshort
    }
}
