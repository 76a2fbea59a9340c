/*
 * Reports whether analysis succeeded, whether it was terminated, and optional solver messages.
 */
using System.Collections.Generic;

namespace Oblevan
{
    public delegate void AnalysisCallback(bool success, bool terminated = false, List<string> solverMessages = null);
}
