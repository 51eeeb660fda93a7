using System;
using System.Collections.Immutable;
using System.IO;
using System.Reflection;
using System.Xaml;

using Microsoft.Build.Framework.XamlTypes;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.Properties;       
#pragma warning disable 414
namespace VisualStudioNativeProj
{
    /// <summary>
    /// Typed wrapper over the PublishPartGenerated rule schema. It reads Visible, DependentUpon,
    /// Link and SubType from a rule bound to one file or item, and falls back to a rule definition
    /// loaded from an embedded resource when the bound rule is missing or lacks a property.
    /// </summary>
    internal class PublishPartGenerated
    {
        // Backing field to cache the deserialized rule, if the code-based factory
        // methods are used. Since this mode only deserializes the rule once, it
        // can be static for quick acccess in the future.
        private static Rule deserializedFallbackRule = null;

        // Name of the rule schema. This can be used outside of the class to identify
        // the schema in property pages catalogs.
        internal const string SchemaName = "PublishPartGenerated";

        // Name of the data source object that would be serialized into the file and the item type that the serialized item's metadata would be set to.
        internal const string PrimaryDataSourceItemType = "PublishPartGenerated";

        // Name of the data source that is represented by this rule schema.
        internal const string PrimaryDataSourceLabel = "Configuration";

        // Names of the properties exposed by this rule.
        internal const string VisibleProperty = "Visible";

        internal const string DependentUponProperty = "DependentUpon";

        internal const string LinkProperty = "Link";

        internal const string SubTypeProperty = "SubType";

        private IRule rule = null;

        // Arguments for binding to the right file, itemtype and itemname.
        private string file = null;

        private string itemType = null;

        private string itemName = null;

        // Extra fields used for fallback cases when the Rule is not provided in constructor.
        // These allow binding the rule when queried for a property, rather then at construction.
        private ConfiguredProject configuredProject = null;

        private IImmutableDictionary<string, IPropertyPagesCatalog> catalogs;

        private object locker = new object();

        // Extra field used for the fallback case of providing the rule from the generated
        // code, which is only used when the rule is not passed in at creation time.
        private IRule fallbackRule = null;

        // Some helpers to better export the supported sub-type values.
        internal class SubTypeValues
        {
            internal const string Designer = "Designer";

            internal const string Component = "Component";

            internal const string Control = "Control";

            internal const string Form = "Form";

            internal const string Code = "Code";

            private SubTypeValues()
            {
            }
        }

        // Internal constructor allowing the rules to be generated directly from the Rule
        // object.
        internal PublishPartGenerated(IRule rule)
        {
            // Use the provided rule.
            this.rule = rule;
        }

        // Internal constructor used to get a rule for a context (instead of an explicit rule).
        internal PublishPartGenerated(
            ConfiguredProject configuredProject,
            IImmutableDictionary<string, IPropertyPagesCatalog> catalogs,
            string context,
            string file,
            string itemType,
            string itemName)
            : this(GetRule(
                 ImmutableDictionary.GetValueOrDefault(catalogs, context),
                file,
                itemType,
                itemName))
        {
            // GetRule has already run in the chained constructor. The project is still required,
            // because the fallback path registers the rule with it.
            if (configuredProject == null)
            {
                throw new ArgumentNullException("configuredProject");
            }

            // The binding arguments are kept so that the fallback rule binds to the same file and
            // item as the catalog rule.
            this.configuredProject = configuredProject;
            this.catalogs = catalogs;
            this.file = file;
            this.itemType = itemType;
            this.itemName = itemName;
        }

        // Internal constructor used when a rule is provided together with its project,
        // so that no context needs to be provided.
        internal PublishPartGenerated(IRule rule, ConfiguredProject configuredProject)
            : this(rule)
        {
            // The rule is checked before rule.File is read below, so a null rule gives an
            // ArgumentNullException rather than a NullReferenceException.
            if (rule == null)
            {
                throw new ArgumentNullException("rule");
            }

            if (configuredProject == null)
            {
                throw new ArgumentNullException("configuredProject");
            }

            // Use the provided rule and ConfiguredProject for query asnd binding.
            this.configuredProject = configuredProject;
            this.rule = rule;
            // The binding target is taken from the rule itself, so a fallback rule built later
            // points at the same file and item.
            this.file = this.rule.File;
            this.itemType = this.rule.ItemType;
            this.itemName = this.rule.ItemName;
        }

        /// <summary>
        /// propertyContext is read in the initializer before any check, so it must not be null. A
        /// project-file context binds with a null file.
        /// </summary>
        internal PublishPartGenerated(
            ConfiguredProject configuredProject,
            IImmutableDictionary<string, IPropertyPagesCatalog> catalogs,
            string context,
            IProjectPropertiesContext propertyContext)
            : this(
                configuredProject,
                catalogs,
                context,
                GetContextFile(propertyContext),
                propertyContext.ItemType,
                propertyContext.ItemName)
        {
        }

        /// <summary>
        /// Project-level binding uses the "Project" context with no file, item type or item name.
        /// </summary>
        internal PublishPartGenerated(
            ConfiguredProject configuredProject,
            IImmutableDictionary<string, IPropertyPagesCatalog> catalogs)
            : this(configuredProject, catalogs, "Project", null, null, null)
        {
        }

        // This rule object represents a single instance of the PublishPartGenerated schema.
        public IRule Rule
        {
            get { return rule; }
        }

        // Each rule data descriptor can be expressed as a strongly-typed wrapper property
        // that forwards the Rule instance instead of computing the property itself. In this
        // case, the fallback-rule mechanism will supply the property if one is not provided.
        internal IEvaluatedProperty Visible
        {
            get
            {
                // The bound rule is preferred. A null result means there is neither a rule nor a
                // project to build a fallback from.
                var fallback = this.rule ?? GeneratedFallbackRule;
                if (fallback == null)
                {
                    return null;
                }

                var prop = (IEvaluatedProperty)fallback.GetProperty(VisibleProperty);
                // The fallback rule is also consulted when the primary rule lacks this property.
                // It is cached after its first build, so this second read does not rebuild it.
                if (prop == null && GeneratedFallbackRule != null)
                {
                    fallback = GeneratedFallbackRule;
                    prop = (IEvaluatedProperty)fallback.GetProperty(VisibleProperty);
                }

                return prop;
            }
        }

        internal IEvaluatedProperty DependentUpon
        {
            get
            {
                var fallback = this.rule ?? GeneratedFallbackRule;
                if (fallback == null)
                {
                    return null;
                }

                var prop = (IEvaluatedProperty)fallback.GetProperty(DependentUponProperty);
                if (prop == null && GeneratedFallbackRule != null)
                {
                    fallback = GeneratedFallbackRule;
                    prop = (IEvaluatedProperty)fallback.GetProperty(DependentUponProperty);
                }

                return prop;
            }
        }

        internal IEvaluatedProperty Link
        {
            get
            {
                var fallback = this.rule ?? GeneratedFallbackRule;
                if (fallback == null)
                {
                    return null;
                }

                var prop = (IEvaluatedProperty)fallback.GetProperty(LinkProperty);
                if (prop == null && GeneratedFallbackRule != null)
                {
                    fallback = GeneratedFallbackRule;
                    prop = (IEvaluatedProperty)fallback.GetProperty(LinkProperty);
                }

                return prop;
            }
        }

        internal IEvaluatedProperty SubType
        {
            get
            {
                var fallback = this.rule ?? GeneratedFallbackRule;
                if (fallback == null)
                {
                    return null;
                }

                var prop = (IEvaluatedProperty)fallback.GetProperty(SubTypeProperty);
                if (prop == null && GeneratedFallbackRule != null)
                {
                    fallback = GeneratedFallbackRule;
                    prop = (IEvaluatedProperty)fallback.GetProperty(SubTypeProperty);
                }

                return prop;
            }
        }

        // This helper is only used to expose the fallback rule, which is only needed when
        // a project is known. The rule will be read from the embedded resource.
        private IRule GeneratedFallbackRule
        {
            get
            {
                // Generate the fallback rule once when first needed.
                if (fallbackRule == null && configuredProject != null)
                {
                    // Double-checked locking, so concurrent first reads on one instance initialize
                    // once. Without a project, fallbackRule stays null and null is returned.
                    lock (locker)
                    {
                        if (fallbackRule == null)
                        {
                            InitializeFallbackRule();
                        }
                    }
                }

                return fallbackRule;
            }
        }

        private static IRule GetRule(
            IPropertyPagesCatalog catalog,
            string file,
            string itemType,
            string itemName)
        {
            // Normalize the null catalog to null rule.
            if (catalog == null)
            {
                return null;
            }

            // Bind the rule to the requested file, item type and name.
            return catalog.BindToContext(SchemaName, file, itemType, itemName);
        }

        /// <summary>
        /// A project-file context maps to a null file, so binding targets the project rather than
        /// the project file's path.
        /// </summary>
        private static string GetContextFile(IProjectPropertiesContext propertiesContext)
        {
            if (propertiesContext.IsProjectFile)
            {
                return null;
            }
            else
            {
                return propertiesContext.File;
            }
        }

        // Initializes the insert-time fallback rule, usually only used when the rule
        // is not provided in the constructor.
        private void InitializeFallbackRule()
        {
            if (configuredProject == null)
            {
                return;
            }

            // The deserialized rule is static and shared by all instances of this class. Each
            // instance still registers it and binds its own copy.
            if (deserializedFallbackRule == null)
            {
                Stream resourceStream = null;
                Assembly assembly = Assembly.GetExecutingAssembly();

                try
                {
                    // Deserialize the rule just once.
                    resourceStream = assembly.GetManifestResourceStream("XamlRuleToCode:compile.xaml");

                    // The resource must hold an IProjectSchemaNode, otherwise this cast throws.
                    // The stream is disposed in the finally block regardless.
                    var schemaNode = (IProjectSchemaNode)XamlServices.Load(resourceStream);

                    // Pick out the rule that has matching name (should only have one if the generator
                    // created a legal rule set).
                    foreach (Rule rule in schemaNode.GetSchemaObjects(typeof(Rule)))
                    {
                        // The match is case-insensitive against SchemaName, and the first matching
                        // rule wins.
                        if (StringComparer.OrdinalIgnoreCase.Equals(rule.Name, SchemaName))
                        {
                            // The rule gets a fixed name distinct from SchemaName. The
                            // BindToContext call below looks it up by this name, so the two must
                            // stay in step.
                            rule.Name = "47d155e9e914fc7809005c11c5b185898441f6c79b85ba672877bcb8bb8288fc";
                            // Shared only once renamed, so another instance never binds it by SchemaName.
                            deserializedFallbackRule = rule;
                            break;
                        }
                    }
                }
                finally
                {
                    if (resourceStream != null)
                    {
                        resourceStream.Dispose();
                    }
                }
            }

            // Add the fallback rule to make this type safe for insert-time use.
            this.configuredProject.Services.AdditionalRuleDefinitions.AddRuleDefinition(
                deserializedFallbackRule,
                "FallbackRuleCodeGenerationContext");

            // The catalog name must equal the context passed to AddRuleDefinition above, otherwise
            // the registered rule will not be found when binding.
            IPropertyPagesCatalog codeGenerationCatalog =
                this.configuredProject.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("FallbackRuleCodeGenerationContext");

            // Bind the fallback rule to the requested file, item type and name.
            this.fallbackRule = codeGenerationCatalog.BindToContext(
                deserializedFallbackRule.Name,
                this.file,
                this.itemType,
                this.itemName);
        }
    }
}
#pragma warning restore 414
