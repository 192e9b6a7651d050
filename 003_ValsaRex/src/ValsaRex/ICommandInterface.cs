namespace ValsaRex
{
    /// <summary>
    /// A command processor: the dispatcher asks each one whether it supports a name, then passes
    /// the request JSON to Process.
    /// </summary>
    public interface ICommandInterface
    {
        /// <summary>
        /// Gets the a value indicating whether the given command is supported by the command processor
        /// </summary>
        /// <param name="commandName">Name of the command</param>
        /// <returns>True if command name is supported by this command processor</returns>
        bool Supports(string commandName);

        /// <summary>
        /// Processes the command and returns the result
        /// </summary>
        /// <param name="json">Job JSON to process</param>
        /// <returns>JSON response describing the result of the processing</returns>
        string Process(string json);
    }
}
