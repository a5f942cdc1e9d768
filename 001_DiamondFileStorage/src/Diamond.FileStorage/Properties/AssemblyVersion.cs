/*
 * Builds the assembly, file and informational version strings from constant parts and applies them
 * as assembly attributes, so each version is changed by editing the parts in one place.
 */
using System.Reflection;

[assembly: AssemblyVersion(ThisAssembly.AsmVersion)]
[assembly: AssemblyFileVersion(ThisAssembly.FileVersion)]
[assembly: AssemblyInformationalVersion(ThisAssembly.InfoVersion)]
internal static class ThisAssembly
{
    private const string _FX_Version_ = "04";
    private const string _Year_Version_ = "2013";
    private const string _Month_Version_ = "10";
    private const string _Build_Version_ = "0";
    private const string _Test_Version_ = "-beta1-";
    internal const string SatVersion = _FX_Version_ + "." + _Year_Version_ + "." + "0" + "." + _Build_Version_;
    internal const string AsmVersion = _FX_Version_ + "." + _Year_Version_ + "." + _Month_Version_ + "." + _Build_Version_;
    internal const string FileVersion = _FX_Version_ + "." + _Year_Version_ + "." + _Month_Version_ + "." + _Build_Version_;
    /// <summary>
    /// Composed like FileVersion, except the test tag replaces the dot before the build part,
    /// producing a pre-release label.
    /// </summary>
    internal const string InfoVersion = _FX_Version_ + "." + _Year_Version_ + "." + _Month_Version_ + _Test_Version_ + _Build_Version_;
}
