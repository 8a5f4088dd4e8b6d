// Stand-in for the maker's logging package SelneTro.LogFactory: only the members this library calls.
using System;

namespace SelneTro.LogFactory.ITF
{
    /// <summary>
    /// log writer, handed in by the caller
    /// </summary>
    public interface ILog
    {
        /// <summary>
        /// write one entry
        /// </summary>
        void Log(LogType type, string message, Exception ex);
    }
}
