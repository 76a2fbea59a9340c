namespace Oblevan
{
    /// <summary>
    /// Imported with `using static` by MedicalImageCallback.cs, IFlowController.cs and LicenseChecker.cs;
    /// none of them uses a member of it.
    /// </summary>
    public static class ConfigurationFiles
    {
    }
}
