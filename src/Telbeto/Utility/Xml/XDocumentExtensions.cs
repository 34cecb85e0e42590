/*
 * Maps each leaf element's local name to its text, so a repeated name keeps the last one in
 * document order (A=1 then A=2 gives 2).
 */
using System.Xml.Linq;

namespace Telbeto.Utility.Xml
{
    public static class XDocumentExtensions
    {
        public static Dictionary<string, string> Convert(this XDocument document)
        {
            return document.Descendants()
                .Where(x => !x.HasElements)
                .GroupBy(x => x.Name.LocalName)
                .ToDictionary(x => x.Key, x => x.Last().Value);
        }
    }
}
