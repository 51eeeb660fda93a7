// Stand-in for Visual Studio's project system: a configured project whose services keep rule
// definitions in named contexts and hand out each context's catalog. Evaluation, saving and
// property pages are not rebuilt.
using System.Collections.Generic;

using Microsoft.Build.Framework.XamlTypes;
using Microsoft.VisualStudio.ProjectSystem.Properties;

namespace Microsoft.VisualStudio.ProjectSystem
{
    public class ConfiguredProject
    {
        public ConfiguredProjectServices Services { get; } = new ConfiguredProjectServices();
    }

    public class ConfiguredProjectServices
    {
        private readonly Dictionary<string, PropertyPagesCatalog> catalogs = new Dictionary<string, PropertyPagesCatalog>();

        public ConfiguredProjectServices()
        {
            AdditionalRuleDefinitions = new AdditionalRuleDefinitionsService(this);
            PropertyPagesCatalog = new PropertyPagesCatalogProvider(this);
        }

        public AdditionalRuleDefinitionsService AdditionalRuleDefinitions { get; }

        public PropertyPagesCatalogProvider PropertyPagesCatalog { get; }

        internal PropertyPagesCatalog GetCatalog(string context)
        {
            PropertyPagesCatalog catalog;
            if (!catalogs.TryGetValue(context, out catalog))
            {
                catalog = new PropertyPagesCatalog();
                catalogs.Add(context, catalog);
            }

            return catalog;
        }
    }

    public class AdditionalRuleDefinitionsService
    {
        private readonly ConfiguredProjectServices services;

        internal AdditionalRuleDefinitionsService(ConfiguredProjectServices services)
        {
            this.services = services;
        }

        public void AddRuleDefinition(Rule rule, string context)
        {
            services.GetCatalog(context).Add(rule);
        }
    }

    public class PropertyPagesCatalogProvider
    {
        private readonly ConfiguredProjectServices services;

        internal PropertyPagesCatalogProvider(ConfiguredProjectServices services)
        {
            this.services = services;
        }

        public IPropertyPagesCatalog GetMemoryOnlyCatalog(string context)
        {
            return services.GetCatalog(context);
        }
    }
}
