/*
 * Launch sets read from XML, where each set has a name and <e> instance items naming an instance
 * and its service class, filled field by field through Util.
 */
using System.Xml;

namespace LocalServiceContainer
{
    /// <summary>The launch sets of ServiceConfig.xml.</summary>
    class ServiceConfig
    {
        public class InstanceData
        {
            public string Name;
            public string ServiceClass;
        }

        public class ServiceConfigData
        {
            public string Name;
            public InstanceData[] Instances = new InstanceData[0];

            public ServiceConfigData(XmlNode node)
            {
                EasyGame.Util.LoadObjectFromXML(this, node);
            }
        }
    }
}
