using System.IO;
using YamlDotNet.RepresentationModel;

namespace Dorrevio.Net.Utility
{
    /// <summary>
    /// Holds the YAML configuration of this run: a mapping of sections, each a mapping of scalars.
    /// </summary>
    public static class YamlConfManager
    {
        private static YamlMappingNode _mRoot = new YamlMappingNode();

        public static void LoadYamlConfiguration(string _path)
        {
            YamlStream yaml = new YamlStream();
            using (StreamReader reader = new StreamReader(_path))
            {
                yaml.Load(reader);
            }
            _mRoot = (YamlMappingNode)yaml.Documents[0].RootNode;
        }

        /// <summary>
        /// The value of _key under _section, or null where either is missing.
        /// </summary>
        public static string GetScalarValue(string _section, string _key)
        {
            if (_mRoot.Children.TryGetValue(new YamlScalarNode(_section), out YamlNode section)
                && section is YamlMappingNode keys
                && keys.Children.TryGetValue(new YamlScalarNode(_key), out YamlNode value))
            {
                return (value as YamlScalarNode)?.Value;
            }
            return null;
        }
    }
}
