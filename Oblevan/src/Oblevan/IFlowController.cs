/*
 * A flow controller has one entry point, Initialize, taking an SshConnection.
 */
using Dicom;
using Dicom.Imaging;
using UnityEngine;
using UnityEngine.Rendering;
using static Oblevan.ConfigurationFiles;

namespace Oblevan
{
    public interface IFlowController
    {
        void Initialize(SshConnection ssh);
    }
}
