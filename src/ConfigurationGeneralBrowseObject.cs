namespace VisualStudioNativeProj
{
    using System;
    using System.Collections.Immutable;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using Microsoft.Build.Framework.XamlTypes;
    using Microsoft.VisualStudio.ProjectSystem;
    using Microsoft.VisualStudio.ProjectSystem.Properties;

    /// <summary>
    /// General Browse Object
    /// </summary>
    /// <remarks>
    /// Values that may be set on this rule:
    /// 
    /// Page Properties:
    ///     NameForDisplay (required)
    ///     PriorityOrder
    /// </remarks>
    internal class ConfigurationGeneralBrowseObject
    {
        /// <summary>
        /// The rule schema name.
        /// </summary>
        internal const string SchemaName = "ConfigurationGeneralBrowseObject";

        /// <summary>
        /// The itemtype of the primary data source.
        /// </summary>
        internal const string PrimaryDataSourceItemType = null;

        /// <summary>
        /// The itemName of the primary data source.
        /// </summary>
        internal const string PrimaryDataSourceLabel = "Configuration";

        /// <summary>
        /// The property that returns the value of the FileName property.
        /// </summary>
        internal const string FileNameProperty = "FileName";

        /// <summary>
        /// The property that returns the value of the FullPath property.
        /// </summary>
        internal const string FullPathProperty = "FullPath";

        /// <summary>
        /// Shared by every instance and parsed from the embedded XAML at most once per successful
        /// lookup. Later instances reuse it and skip the resource stream.
        /// </summary>
        private static Rule deserializedFallbackRule;

        /// <summary>
        /// This is null when the catalog for the requested context is missing. Property getters
        /// then fall back to GeneratedFallbackRule.
        /// </summary>
        private IRule rule;

        private string file;

        private string itemType;

        private string itemName;

        private ConfiguredProject configuredProject;

        private IImmutableDictionary<string, IPropertyPagesCatalog> catalogs;

        /// <summary>
        /// This is built lazily, on first need, from the embedded definition. It stays null when no
        /// ConfiguredProject was supplied.
        /// </summary>
        private IRule fallbackRule;

        /// <summary>
        /// This guards only the creation of fallbackRule for this instance, not the static
        /// deserializedFallbackRule.
        /// </summary>
        private object locker = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationGeneralBrowseObject"/> class.
        /// </summary>
        internal ConfigurationGeneralBrowseObject(IRule rule)
        {
            // A null rule is accepted here. Each property getter tolerates it by trying the
            // fallback rule.
            this.rule = rule;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationGeneralBrowseObject"/> class.
        /// </summary>
        internal ConfigurationGeneralBrowseObject(
            ConfiguredProject configuredProject,
            IImmutableDictionary<string, IPropertyPagesCatalog> catalogs,
            string context,
            string file,
            string itemType,
            string itemName)
            : this(GetRule(catalogs.GetValueOrDefault(context), file, itemType, itemName))
        {
            // This check runs after GetRule has already executed in the chained constructor. A
            // null catalogs dictionary therefore fails first, inside GetValueOrDefault.
            if (configuredProject == null)
            {
                throw new ArgumentNullException("configuredProject");
            }

            this.configuredProject = configuredProject;
            this.catalogs = catalogs;
            this.file = file;
            this.itemType = itemType;
            this.itemName = itemName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationGeneralBrowseObject"/> class.
        /// 
        /// Used for Rule inheritance.
        /// </summary>
        internal ConfigurationGeneralBrowseObject(IRule rule, ConfiguredProject configuredProject)
            : this(rule)
        {
            // Unlike the single-argument constructor, this one requires a rule, because file, item
            // type and item name are read from it.
            if (rule == null)
            {
                throw new ArgumentNullException("rule");
            }
            if (configuredProject == null)
            {
                throw new ArgumentNullException("configuredProject");
            }

            this.configuredProject = configuredProject;
            this.rule = rule;
            // The binding context is copied from the inherited rule, so a fallback rule binds to
            // the same file and item.
            file = this.rule.File;
            itemType = this.rule.ItemType;
            itemName = this.rule.ItemName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationGeneralBrowseObject"/> class.
        /// </summary>
        internal ConfigurationGeneralBrowseObject(
            ConfiguredProject configuredProject,
            IImmutableDictionary<string, IPropertyPagesCatalog> catalogs,
            string context,
            IProjectPropertiesContext propertyContext)
            : this(configuredProject, catalogs, context, GetContextFile(propertyContext), propertyContext.ItemType, propertyContext.ItemName)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationGeneralBrowseObject"/> class.
        /// </summary>
        internal ConfigurationGeneralBrowseObject(
            ConfiguredProject configuredProject,
            IImmutableDictionary<string, IPropertyPagesCatalog> catalogs)
            : this(configuredProject, catalogs, "Project", null, null, null)
        {
        }

        /// <summary>
        /// Gets the <see cref="IRule"/> code generated for the target <see cref="SchemaName"/>.
        /// </summary>
        public IRule Rule { get { return rule; } }

        /// <summary>
        /// Gets the IEvaluatedProperty for the GeneralBrowseObject Rule.
        /// </summary>
        internal IEvaluatedProperty FileName
        {
            get
            {
                // The bound rule is preferred. The fallback is consulted only when no rule was
                // bound at all, or when the bound rule lacks the property.
                IRule rule = this.rule ?? GeneratedFallbackRule;
                if (rule == null)
                {
                    return null;
                }

                IEvaluatedProperty prop = (IEvaluatedProperty)rule.GetProperty(FileNameProperty);
                // A rule from another source may not define FileName. In that case the embedded
                // definition supplies it.
                if (prop == null && GeneratedFallbackRule != null)
                {
                    rule = GeneratedFallbackRule;
                    prop = (IEvaluatedProperty)rule.GetProperty(FileNameProperty);
                }

                return prop;
            }
        }

        /// <summary>
        /// Gets the IEvaluatedProperty for the GeneralBrowseObject Rule.
        /// </summary>
        internal IEvaluatedProperty FullPath
        {
            get
            {
                // This follows the same lookup order as FileName: bound rule first, then the
                // fallback for a missing rule or property.
                IRule rule = this.rule ?? GeneratedFallbackRule;
                if (rule == null)
                {
                    return null;
                }

                IEvaluatedProperty prop = (IEvaluatedProperty)rule.GetProperty(FullPathProperty);
                if (prop == null && GeneratedFallbackRule != null)
                {
                    rule = GeneratedFallbackRule;
                    prop = (IEvaluatedProperty)rule.GetProperty(FullPathProperty);
                }

                return prop;
            }
        }

        /// <summary>
        /// This returns null whenever configuredProject is null, as it is after the IRule-only
        /// constructor. Callers must handle null.
        /// </summary>
        private IRule GeneratedFallbackRule
        {
            get
            {
                // In the case where there is no GetRule for this group but the code wants to refer to the rule
                // we will generate a fallback rule for the browsing and punt on proper project save for that
                // group.
                if (fallbackRule == null && configuredProject != null)
                {
                    // The second null test inside the lock keeps two threads from both registering
                    // and binding a fallback rule for this instance.
                    Monitor.Enter(locker);
                    try
                    {
                        if (fallbackRule == null)
                        {
                            InitializeFallbackRule();
                        }
                    }
                    finally
                    {
                        Monitor.Exit(locker);
                    }
                }

                return fallbackRule;
            }
        }

        /// <summary>
        /// With no catalog for the context, this yields null instead of throwing, which routes
        /// later reads to the fallback.
        /// </summary>
        private static IRule GetRule(IPropertyPagesCatalog catalog, string file, string itemType, string itemName)
        {
            if (catalog == null)
            {
                return null;
            }

            // The rule is bound by schema name to the given file and item. When all three are
            // null, as in the "Project" overload, it binds at project level.
            return catalog.BindToContext(SchemaName, file, itemType, itemName);
        }

        private static string GetContextFile(IProjectPropertiesContext propertiesContext)
        {
            // For the project file itself, no file is passed, so the binding targets the project
            // rather than a named item.
            if (propertiesContext.IsProjectFile)
            {
                return null;
            }

            return propertiesContext.File;
        }

        private void InitializeFallbackRule()
        {
            if (configuredProject == null)
            {
                // We need a ConfiguredProject to blindly copy the target so
                // bail in this rare case.
                return;
            }

            // The parsed rule is reused across instances. Only the per-instance binding below is
            // repeated.
            Rule rule = deserializedFallbackRule;
            if (rule == null)
            {
                Stream ruleStream = null;
                Assembly assembly = Assembly.GetExecutingAssembly();

                try
                {
                    // The resource name must match the embedded resource in this assembly. The
                    // name is not validated here.
                    ruleStream = assembly.GetManifestResourceStream("XamlRuleToCode:general.browseobject.xaml");
                    IProjectSchemaNode projectSchemaNode = (IProjectSchemaNode)(System.Xaml.XamlServices.Load(ruleStream));
                    foreach (Rule schemaRule in projectSchemaNode.GetSchemaObjects(typeof(Rule)))
                    {
                        // The match is case-insensitive. Only the first rule with this schema name
                        // is taken.
                        if (StringComparer.OrdinalIgnoreCase.Equals(schemaRule.Name, ConfigurationGeneralBrowseObject.SchemaName))
                        {
                            rule = schemaRule;
                            // Unique all the things so that we can distinguish them if necessary.
                            rule.Name = @"ab84080cc871142a9077ff0e8a37561ec785fe3744e0554a7fe725897a3612da";
                            // The renamed rule is cached, so every later instance registers and
                            // binds the renamed definition.
                            deserializedFallbackRule = rule;
                            break;
                        }
                    }
                }
                finally
                {
                    if (ruleStream != null)
                    {
                        ruleStream.Dispose();
                    }
                }
            }

            // Add rule to Rule Definitions as ItemGroupRuleProvider will check for the existence
            // and won't make a RuleDataSource if we blindly blast a schema in. 
            configuredProject.Services.AdditionalRuleDefinitions.AddRuleDefinition(rule, "FallbackRuleCodeGenerationContext");

            // The memory-only catalog for this context holds the definition registered just above.
            // Registration must come first, or the bind below finds no schema.
            IPropertyPagesCatalog catalog = configuredProject.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("FallbackRuleCodeGenerationContext");
            // The bind uses the renamed rule name, not SchemaName, so it resolves to the fallback
            // definition.
            this.fallbackRule = catalog.BindToContext(rule.Name, file, itemType, itemName);
        }
    }
}
