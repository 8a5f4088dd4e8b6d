// Stand-in for the maker's logging package SelneTro.LogFactory: only the members this library calls.
namespace SelneTro.LogFactory
{
    /// <summary>
    /// log level
    /// </summary>
    public enum LogType
    {
        Error
    }
}
