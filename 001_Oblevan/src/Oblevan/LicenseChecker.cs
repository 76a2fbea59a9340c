using UnityEngine;
using static Oblevan.ConfigurationFiles;

namespace Oblevan
{
    public delegate void LicenseCheckCallback(bool success, string message, ProductName[] products, bool update = false,
        string updateUrl = "", bool changePassword = false);
}
