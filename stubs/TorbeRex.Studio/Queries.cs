// A stand-in for TorbeRex Studio's query and engine types: the stand-in reads no M, it keeps the text.
namespace TorbeRex.Studio.Core.Queries
{
    /// <summary>A query: its name and its M.</summary>
    public sealed record QueryDefinition(string Name, string Text)
    {
        /// <summary>The query an M text makes; null when the text is blank.</summary>
        public static QueryDefinition? ParseM(string name, string m) => string.IsNullOrWhiteSpace(m) ? null : new(name, m);
    }
}

namespace TorbeRex.Studio.Core.Engine
{
    /// <summary>A column of a query's result and its engine type.</summary>
    public sealed record ResultColumn(string Name, string Type);
}
