using System.Collections.Generic;

namespace FTPRushCore.Settings
{
    /// <summary>
    /// The interface texts of one language, keyed by L member name. A key the language file lacks
    /// gives its own name, so a missing text shows instead of failing.
    /// </summary>
    public class LangTable
    {
        private readonly Dictionary<string, string> _texts;

        public LangTable(Dictionary<string, string> texts)
        {
            _texts = texts;
        }

        public string this[L key] => _texts.TryGetValue(key.ToString(), out var text) ? text : key.ToString();
    }
}
