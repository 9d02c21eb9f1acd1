namespace VikingEyes
{
    /// <summary>Weight class of a held weapon.</summary>
    internal enum WeaponClass { Light, Medium, Heavy }
}
