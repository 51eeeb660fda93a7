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
    /// Script Debugger
    /// </summary>
    /// <remarks>
    /// Values that may be set on this rule:
    /// 
    /// Page Properties:
    ///     PriorityOrder
    /// </remarks>
    internal class ScriptDebugger
    {
        /// <summary>
        /// The rule schema name.
        /// </summary>
        internal const string SchemaName = "ScriptDebugger";

        /// <summary>
        /// The itemtype of the primary data source.
        /// </summary>
        internal const string PrimaryDataSourceItemType = null;

        /// <summary>
        /// The itemName of the primary data source.
        /// </summary>
        internal const string PrimaryDataSourceLabel = "";

        /// <summary>
        /// The property that returns the value of the RunCommand property.
        /// </summary>
        internal const string RunCommandProperty = "RunCommand";

        /// <summary>
        /// The property that returns the value of the RunCommandArguments property.
        /// </summary>
        internal const string RunCommandArgumentsProperty = "RunCommandArguments";

        /// <summary>
        /// The property that returns the value of the RunWorkingDirectory property.
        /// </summary>
        internal const string RunWorkingDirectoryProperty = "RunWorkingDirectory";

        /// <summary>
        /// This is parsed once from ScriptDebugger.xaml and shared by all instances.
        /// </summary>
        private static Rule deserializedFallbackRule;

        /// <summary>
        /// This is null when the context has no catalog. The launch-setting getters then read from
        /// the fallback rule.
        /// </summary>
        private IRule rule;

        private string file;

        private string itemType;

        private string itemName;

        private ConfiguredProject configuredProject;

        private IImmutableDictionary<string, IPropertyPagesCatalog> catalogs;

        /// <summary>
        /// This is created on first access through GeneratedFallbackRule. It stays null without a
        /// ConfiguredProject.
        /// </summary>
        private IRule fallbackRule;

        private object locker = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="ScriptDebugger"/> class.
        /// </summary>
        internal ScriptDebugger(IRule rule)
        {
            // A null rule is accepted. Reads of RunCommand and the other properties go through the
            // fallback.
            this.rule = rule;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ScriptDebugger"/> class.
        /// </summary>
        internal ScriptDebugger(
            ConfiguredProject configuredProject,
            IImmutableDictionary<string, IPropertyPagesCatalog> catalogs,
            string context,
            string file,
            string itemType,
            string itemName)
            : this(GetRule(catalogs.GetValueOrDefault(context), file, itemType, itemName))
        {
            // By this point, catalogs has already been dereferenced through GetValueOrDefault in
            // the chained call.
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
        /// Initializes a new instance of the <see cref="ScriptDebugger"/> class.
        /// 
        /// Used for Rule inheritance.
        /// </summary>
        internal ScriptDebugger(IRule rule, ConfiguredProject configuredProject)
            : this(rule)
        {
            // This overload must have a rule, because its File, ItemType and ItemName define the
            // binding.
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
            file = this.rule.File;
            itemType = this.rule.ItemType;
            itemName = this.rule.ItemName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ScriptDebugger"/> class.
        /// </summary>
        internal ScriptDebugger(
            ConfiguredProject configuredProject,
            IImmutableDictionary<string, IPropertyPagesCatalog> catalogs,
            string context,
            IProjectPropertiesContext propertyContext)
            : this(configuredProject, catalogs, context, GetContextFile(propertyContext), propertyContext.ItemType, propertyContext.ItemName)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ScriptDebugger"/> class.
        /// </summary>
        internal ScriptDebugger(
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
        /// Gets the IEvaluatedProperty for the DebuggerStartOptions Rule.
        /// </summary>
        internal IEvaluatedProperty RunCommand
        {
            get
            {
                // The bound rule is tried first. The embedded definition answers when there is no
                // rule or it lacks RunCommand.
                IRule rule = this.rule ?? GeneratedFallbackRule;
                if (rule == null)
                {
                    return null;
                }

                IEvaluatedProperty prop = (IEvaluatedProperty)rule.GetProperty(RunCommandProperty);
                if (prop == null && GeneratedFallbackRule != null)
                {
                    rule = GeneratedFallbackRule;
                    prop = (IEvaluatedProperty)rule.GetProperty(RunCommandProperty);
                }

                return prop;
            }
        }

        /// <summary>
        /// Gets the IEvaluatedProperty for the DebuggerStartOptions Rule.
        /// </summary>
        internal IEvaluatedProperty RunCommandArguments
        {
            get
            {
                // This uses the same lookup order as RunCommand, applied to the arguments
                // property.
                IRule rule = this.rule ?? GeneratedFallbackRule;
                if (rule == null)
                {
                    return null;
                }

                IEvaluatedProperty prop = (IEvaluatedProperty)rule.GetProperty(RunCommandArgumentsProperty);
                if (prop == null && GeneratedFallbackRule != null)
                {
                    rule = GeneratedFallbackRule;
                    prop = (IEvaluatedProperty)rule.GetProperty(RunCommandArgumentsProperty);
                }

                return prop;
            }
        }

        /// <summary>
        /// Gets the IEvaluatedProperty for the DebuggerStartOptions Rule.
        /// </summary>
        internal IEvaluatedProperty RunWorkingDirectory
        {
            get
            {
                // This uses the same lookup order as RunCommand, applied to the working directory
                // property.
                IRule rule = this.rule ?? GeneratedFallbackRule;
                if (rule == null)
                {
                    return null;
                }

                IEvaluatedProperty prop = (IEvaluatedProperty)rule.GetProperty(RunWorkingDirectoryProperty);
                if (prop == null && GeneratedFallbackRule != null)
                {
                    rule = GeneratedFallbackRule;
                    prop = (IEvaluatedProperty)rule.GetProperty(RunWorkingDirectoryProperty);
                }

                return prop;
            }
        }

        /// <summary>
        /// This returns null without a ConfiguredProject, so all three getters may return null.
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
                        // The field is re-checked inside the lock so that only one fallback rule
                        // is registered and bound per instance.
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
        /// A missing catalog gives null, which routes the getters to the fallback rule.
        /// </summary>
        private static IRule GetRule(IPropertyPagesCatalog catalog, string file, string itemType, string itemName)
        {
            if (catalog == null)
            {
                return null;
            }

            return catalog.BindToContext(SchemaName, file, itemType, itemName);
        }

        /// <summary>
        /// The project file binds with a null file. Other contexts bind to their own file.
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

            // If a rule was already cached by an earlier instance, parsing is skipped and only
            // registration and binding follow.
            Rule rule = deserializedFallbackRule;
            if (rule == null)
            {
                Stream ruleStream = null;
                Assembly assembly = Assembly.GetExecutingAssembly();

                try
                {
                    // Each rule class reads its own embedded XAML. This one is
                    // ScriptDebugger.xaml.
                    ruleStream = assembly.GetManifestResourceStream("XamlRuleToCode:ScriptDebugger.xaml");
                    IProjectSchemaNode projectSchemaNode = (IProjectSchemaNode)(System.Xaml.XamlServices.Load(ruleStream));
                    foreach (Rule schemaRule in projectSchemaNode.GetSchemaObjects(typeof(Rule)))
                    {
                        // Matching is case-insensitive, and only the first rule named
                        // ScriptDebugger is used.
                        if (StringComparer.OrdinalIgnoreCase.Equals(schemaRule.Name, ScriptDebugger.SchemaName))
                        {
                            rule = schemaRule;
                            // Unique all the things so that we can distinguish them if necessary.
                            rule.Name = @"b040a220e8b66928ba079892a8913f8d69323dbe556a1d9a7729da19777e84bd";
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

            // The definition registered just above, under the same context string, is what makes
            // this catalog able to bind it.
            IPropertyPagesCatalog catalog = configuredProject.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("FallbackRuleCodeGenerationContext");
            // The bind uses the renamed rule, with the file and item recorded at construction.
            this.fallbackRule = catalog.BindToContext(rule.Name, file, itemType, itemName);
        }
    }
}
