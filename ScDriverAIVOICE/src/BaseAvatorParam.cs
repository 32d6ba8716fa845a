namespace ScDriver
{
    /// <summary>
    /// The per-voice parameters that every driver's own AvatorParam extends.
    /// </summary>
    class AvatorParam
    {
    }
}
