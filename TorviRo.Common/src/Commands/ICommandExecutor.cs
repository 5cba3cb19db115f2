namespace TorviRo.Common.Commands
{
    /// <summary>
    /// Executes a command kind and reports whether it succeeded.
    /// </summary>
    public interface ICommandExecutor
    {
        (bool Ok, string Message) Execute(string kind);
    }
}
