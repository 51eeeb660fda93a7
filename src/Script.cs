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
    /// Script property page
    /// </summary>
    /// <remarks>
    /// Values that may be set on this rule:
    /// 
    /// Page Properties:
    ///     DataSource (required)
    /// </remarks>
    internal class Script
    {
        /// <summary>
        /// The rule schema name.
        /// </summary>
        internal const string SchemaName = "Script";

        /// <summary>
        /// The itemtype of the primary data source.
        /// </summary>
        internal const string PrimaryDataSourceItemType = "Script";

        /// <summary>
        /// The itemName of the primary data source.
        /// </summary>
        internal const string PrimaryDataSourceLabel = "Configuration";

        /// <summary>
        /// The property that returns the value of the Visible property.
        /// </summary>
        internal const string VisibleProperty = "Visible";

        /// <summary>
        /// The property that returns the value of the DependentUpon property.
        /// </summary>
        internal const string DependentUponProperty = "DependentUpon";

        /// <summary>
        /// The property that returns the value of the Link property.
        /// </summary>
        internal const string LinkProperty = "Link";

        /// <summary>
        /// The property that returns the value of the SubType property.
        /// </summary>
        internal const string SubTypeProperty = "SubType";
        /// <summary>
        /// These are the SubType string values the Script rule recognizes, exposed as constants for
        /// comparison with the evaluated property.
        /// </summary>
        internal class SubTypeValues
        {
            internal const string Designer = "Designer";
            internal const string Component = "Component";
            internal const string Control = "Control";
            internal const string Form = "Form";
            internal const string Code = "Code";

            /// <summary>
            /// The private constructor keeps this a holder of constants only.
            /// </summary>
            private SubTypeValues()
            {
            }
        }

        /// <summary>
        /// This is parsed once from the embedded script.xaml and then shared. Each instance still
        /// registers and binds it separately.
        /// </summary>
        private static Rule deserializedFallbackRule;

        /// <summary>
        /// This is null when no catalog exists for the context. The Visible, DependentUpon, Link
        /// and SubType getters then use the fallback rule.
        /// </summary>
        private IRule rule;

        private string file;

        private string itemType;

        private string itemName;

        private ConfiguredProject configuredProject;

        private IImmutableDictionary<string, IPropertyPagesCatalog> catalogs;

        /// <summary>
        /// This stays null without a ConfiguredProject, so getters can return null in that case.
        /// </summary>
        private IRule fallbackRule;

        /// <summary>
        /// This lock serializes only the creation of this instance's fallbackRule.
        /// </summary>
        private object locker = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="Script"/> class.
        /// </summary>
        internal Script(IRule rule)
        {
            // A null rule is allowed. The getters resolve properties through GeneratedFallbackRule
            // instead.
            this.rule = rule;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Script"/> class.
        /// </summary>
        internal Script(
            ConfiguredProject configuredProject,
            IImmutableDictionary<string, IPropertyPagesCatalog> catalogs,
            string context,
            string file,
            string itemType,
            string itemName)
            : this(GetRule(catalogs.GetValueOrDefault(context), file, itemType, itemName))
        {
            // GetRule in the chained call has already run by this point. A null catalogs
            // dictionary fails there before this check is reached.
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
        /// Initializes a new instance of the <see cref="Script"/> class.
        /// 
        /// Used for Rule inheritance.
        /// </summary>
        internal Script(IRule rule, ConfiguredProject configuredProject)
            : this(rule)
        {
            // This overload needs a rule, because the binding file, item type and item name are
            // taken from it.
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
            // The inherited rule's context is reused, so any fallback binds to the same script
            // item.
            file = this.rule.File;
            itemType = this.rule.ItemType;
            itemName = this.rule.ItemName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Script"/> class.
        /// </summary>
        internal Script(
            ConfiguredProject configuredProject,
            IImmutableDictionary<string, IPropertyPagesCatalog> catalogs,
            string context,
            IProjectPropertiesContext propertyContext)
            : this(configuredProject, catalogs, context, GetContextFile(propertyContext), propertyContext.ItemType, propertyContext.ItemName)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Script"/> class.
        /// </summary>
        internal Script(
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
        /// Gets the IEvaluatedProperty for the Script Rule.
        /// </summary>
        internal IEvaluatedProperty Visible
        {
            get
            {
                // The bound rule comes first. The embedded definition is used when there is no
                // rule, or when the rule has no Visible property.
                IRule rule = this.rule ?? GeneratedFallbackRule;
                if (rule == null)
                {
                    return null;
                }

                IEvaluatedProperty prop = (IEvaluatedProperty)rule.GetProperty(VisibleProperty);
                if (prop == null && GeneratedFallbackRule != null)
                {
                    rule = GeneratedFallbackRule;
                    prop = (IEvaluatedProperty)rule.GetProperty(VisibleProperty);
                }

                return prop;
            }
        }

        /// <summary>
        /// Gets the IEvaluatedProperty for the Script Rule.
        /// </summary>
        internal IEvaluatedProperty DependentUpon
        {
            get
            {
                // This uses the same two-step lookup as Visible, applied to DependentUpon.
                IRule rule = this.rule ?? GeneratedFallbackRule;
                if (rule == null)
                {
                    return null;
                }

                IEvaluatedProperty prop = (IEvaluatedProperty)rule.GetProperty(DependentUponProperty);
                if (prop == null && GeneratedFallbackRule != null)
                {
                    rule = GeneratedFallbackRule;
                    prop = (IEvaluatedProperty)rule.GetProperty(DependentUponProperty);
                }

                return prop;
            }
        }

        /// <summary>
        /// Gets the IEvaluatedProperty for the Script Rule.
        /// </summary>
        internal IEvaluatedProperty Link
        {
            get
            {
                // This uses the same two-step lookup as Visible, applied to Link.
                IRule rule = this.rule ?? GeneratedFallbackRule;
                if (rule == null)
                {
                    return null;
                }

                IEvaluatedProperty prop = (IEvaluatedProperty)rule.GetProperty(LinkProperty);
                if (prop == null && GeneratedFallbackRule != null)
                {
                    rule = GeneratedFallbackRule;
                    prop = (IEvaluatedProperty)rule.GetProperty(LinkProperty);
                }

                return prop;
            }
        }

        /// <summary>
        /// Gets the IEvaluatedProperty for the Script Rule.
        /// </summary>
        internal IEvaluatedProperty SubType
        {
            get
            {
                // This uses the same two-step lookup as Visible. The value can be compared against
                // SubTypeValues.
                IRule rule = this.rule ?? GeneratedFallbackRule;
                if (rule == null)
                {
                    return null;
                }

                IEvaluatedProperty prop = (IEvaluatedProperty)rule.GetProperty(SubTypeProperty);
                if (prop == null && GeneratedFallbackRule != null)
                {
                    rule = GeneratedFallbackRule;
                    prop = (IEvaluatedProperty)rule.GetProperty(SubTypeProperty);
                }

                return prop;
            }
        }

        /// <summary>
        /// This returns null when configuredProject is null, as with the IRule-only constructor.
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
                    Monitor.Enter(locker);
                    try
                    {
                        // The value is tested again under the lock so that a second caller does
                        // not register and bind a duplicate fallback.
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

        private static IRule GetRule(IPropertyPagesCatalog catalog, string file, string itemType, string itemName)
        {
            // A missing catalog yields null, so the property getters fall through to the fallback.
            if (catalog == null)
            {
                return null;
            }

            return catalog.BindToContext(SchemaName, file, itemType, itemName);
        }

        /// <summary>
        /// The project file maps to a null file, binding at project level. Any other context passes
        /// its file path.
        /// </summary>
        private static string GetContextFile(IProjectPropertiesContext propertiesContext)
        {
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

            // The static cached rule is reused, so the XAML is not reloaded for each instance.
            Rule rule = deserializedFallbackRule;
            if (rule == null)
            {
                Stream ruleStream = null;
                Assembly assembly = Assembly.GetExecutingAssembly();

                try
                {
                    // This resource name is specific to the Script rule. Each rule class loads its
                    // own resource.
                    ruleStream = assembly.GetManifestResourceStream("XamlRuleToCode:script.xaml");
                    IProjectSchemaNode projectSchemaNode = (IProjectSchemaNode)(System.Xaml.XamlServices.Load(ruleStream));
                    foreach (Rule schemaRule in projectSchemaNode.GetSchemaObjects(typeof(Rule)))
                    {
                        // The name comparison is case-insensitive, and the loop stops at the first
                        // match.
                        if (StringComparer.OrdinalIgnoreCase.Equals(schemaRule.Name, Script.SchemaName))
                        {
                            rule = schemaRule;
                            // Unique all the things so that we can distinguish them if necessary.
                            rule.Name = @"3e0b87a4b5034a4155f442760aae48e980591508c1c1541373f838d42dca56fd";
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

            // This catalog sees the definition only because AddRuleDefinition ran first, with the
            // same context string.
            IPropertyPagesCatalog catalog = configuredProject.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("FallbackRuleCodeGenerationContext");
            // The renamed rule name is used for the bind, so it resolves to the fallback
            // definition.
            this.fallbackRule = catalog.BindToContext(rule.Name, file, itemType, itemName);
        }
    }
}
