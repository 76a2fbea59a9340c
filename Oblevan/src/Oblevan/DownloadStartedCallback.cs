/*
 * Parameterless delegate that is signalled when a download starts.
 */
namespace Oblevan
{
    public delegate void DownloadStartedCallback();
}
