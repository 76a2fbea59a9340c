namespace Oblevan
{
    /// <summary>
    /// Named by `using static` in LicenseChecker.cs, MedicalImageCallback.cs and IFlowController.cs; none of
    /// its members is used there.
    /// </summary>
    public static class ConfigurationFiles
    {
    }
}
