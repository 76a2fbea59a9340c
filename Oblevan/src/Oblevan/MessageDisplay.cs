namespace Oblevan
{
    /// <summary>
    /// Named by `using static` in ISolverRunner.cs; none of its members is used there.
    /// </summary>
    public static class MessageDisplay
    {
    }
}
