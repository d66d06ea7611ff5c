/*
 * Hands back a JsonEventParser whatever component type and name are given.
 */
using ParserInterfaces;

namespace ComponentParserFactory
{
    public class ParserFactory
    {
        public IParser GetParser(string compType, string compName)
        {
            return new JsonEventParser();
        }
    }
}
