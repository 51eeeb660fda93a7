/*
 * Exposes the DebuggerGeneralProperties rule's SymbolsPath, DebuggerFlavor and ImageClrType
 * properties as IEvaluatedProperty values for one configured project and an optional file or item
 * context. A constructor either binds the primary rule from the property-pages catalog chosen by
 * context name or takes a rule that is already bound. Each property getter asks that rule first.
 * When the rule is null or lacks the property, the getter turns to a fallback rule. The fallback
 * is built lazily under a per-instance lock: a schema is read from an embedded XAML resource into
 * a static cache, registered as an additional rule definition, and bound from a memory-only
 * catalog with the same file, item type and item name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Framework.XamlTypes;
using Microsoft.VisualStudio.ProjectSystem;  
using Microsoft.VisualStudio.ProjectSystem.Properties;  
using System.Reflection;
using System.Collections.Immutable;
using System.Xaml;

using System.ComponentModel.Composition;
namespace VisualStudioNativeProj
{
    internal class DebuggerGeneralProperties
    {
        /// <summary>
        /// Shared by all instances: once the embedded XAML has been parsed, this holds the matched
        /// and renamed Rule so that later InitializeFallbackRule calls skip reading the resource;
        /// nothing clears it.
        /// </summary>
        private static Rule deserializedFallbackRule = null;  
        /// <summary>
        /// Passed to BindToContext on the context catalog; InitializeFallbackRule also matches it,
        /// ignoring case, against the rules found in the embedded schema.
        /// </summary>
        internal const string SchemaName = "DebuggerGeneralProperties";
        internal const string PrimaryDataSourceItemType = null;
        internal const string PrimaryDataSourceLabel = "";
        /// <summary>
        /// Each getter below passes one of these names to GetProperty, first on the primary rule
        /// and then, if needed, on the fallback rule.
        /// </summary>
        internal const string SymbolsPathProperty = "SymbolsPath";
        internal const string DebuggerFlavorProperty = "DebuggerFlavor";
        internal const string ImageClrTypeProperty = "ImageClrType";
        /// <summary>
        /// Primary rule, either bound from the context catalog or passed in; it is null when the
        /// dictionary held no catalog for the context, and then every getter goes straight to the
        /// fallback.
        /// </summary>
        private IRule rule = null;
        /// <summary>
        /// These hold the binding context of the primary rule; InitializeFallbackRule reuses them
        /// so the fallback rule binds to the same file and item.
        /// </summary>
        private string file = null;
        private string itemType = null;
        private string itemName = null;
        /// <summary>
        /// Required to build the fallback; it stays null only through the single-rule constructor,
        /// and then GeneratedFallbackRule returns null.
        /// </summary>
        private ConfiguredProject configuredProject = null;
        private IImmutableDictionary<string, IPropertyPagesCatalog> catalogs = null;
        /// <summary>
        /// Per-instance lock that guards the lazy creation of fallbackRule.
        /// </summary>
        private object locker = new object();
        private IRule fallbackRule;

        /// <summary>
        /// Wraps an existing rule without a project, so no fallback can ever be built: getters
        /// return null when this rule is null or lacks the property.
        /// </summary>
        internal DebuggerGeneralProperties(IRule rule)
        {
            this.rule = rule;
        }
        /// <summary>
        /// Looks up the catalog for context, for example "Project". A missing entry gives GetRule a
        /// null catalog, so the primary rule stays null. The chained call binds the rule before
        /// configuredProject is checked.
        /// </summary>
        internal DebuggerGeneralProperties(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs, string context, string file, string itemType, string itemName)
            : this(GetRule(catalogs.GetValueOrDefault(context), file, itemType, itemName))
        {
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
        /// Rejects a null rule or project, then copies file, item type and item name from the rule
        /// itself, so a later fallback binds to the same context as this rule.
        /// </summary>
        internal DebuggerGeneralProperties(IRule rule, ConfiguredProject configuredProject)
            : this(rule)
        {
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
            this.file = this.rule.File;
            this.itemType = this.rule.ItemType;
            this.itemName = this.rule.ItemName;

        }
        /// <summary>
        /// Takes file, item type and item name from the properties context; for the project file
        /// itself the file is passed on as null.
        /// </summary>
        internal DebuggerGeneralProperties(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs, string context, IProjectPropertiesContext propertyContext)
            : this(configuredProject, catalogs, context, GetContextFile(propertyContext), propertyContext.ItemType, propertyContext.ItemName)
        {
        }

        /// <summary>
        /// Project-level binding: uses the "Project" catalog with no file, item type or item name.
        /// </summary>
        internal DebuggerGeneralProperties(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs)
            : this(configuredProject, catalogs, "Project", null, null, null)
        {
        }

        public IRule Rule
        {
            get
            {
                return this.rule;
            }
        }
        /// <summary>
        /// Example: a primary rule is bound but has no SymbolsPath, so GetProperty returns null,
        /// the fallback is built, and SymbolsPath is read from it; the getter returns null only
        /// when both rules lack the property.
        /// </summary>
        internal IEvaluatedProperty SymbolsPath
        {
            get
            {
                IRule localrule = this.rule;
                if (localrule == null)
                {
                    localrule = this.GeneratedFallbackRule;
                }
                if (localrule == null)
                {
                    return null;
                }

                IEvaluatedProperty property = (IEvaluatedProperty)localrule.GetProperty(SymbolsPathProperty);
                // Reading GeneratedFallbackRule here can start InitializeFallbackRule, which loads
                // and registers the embedded schema the first time it runs.
                if (property == null && this.GeneratedFallbackRule != null)
                {
                    localrule = this.GeneratedFallbackRule;
                    property = (IEvaluatedProperty)localrule.GetProperty(SymbolsPathProperty);
                }
                return property;
            }
        }
        /// <summary>
        /// Same two-step lookup as SymbolsPath, applied to DebuggerFlavor.
        /// </summary>
        internal IEvaluatedProperty DebuggerFlavor
        {
            get
            {
                IRule localrule = this.rule;
                if (localrule == null)
                {
                    localrule = this.GeneratedFallbackRule;
                }
                if (localrule == null)
                {
                    return null;
                }

                IEvaluatedProperty property = (IEvaluatedProperty)localrule.GetProperty(DebuggerFlavorProperty);
                if (property == null && this.GeneratedFallbackRule != null)
                {
                    localrule = this.GeneratedFallbackRule;
                    property = (IEvaluatedProperty)localrule.GetProperty(DebuggerFlavorProperty);
                }
                return property;
            }
        }
        /// <summary>
        /// Same two-step lookup, applied to ImageClrType.
        /// </summary>
        internal IEvaluatedProperty ImageClrType
        {
            get
            {
                IRule localrule = this.rule;
                if (localrule == null)
                {
                    localrule = this.GeneratedFallbackRule;
                }
                if (localrule == null)
                {
                    return null;
                }

                IEvaluatedProperty property = (IEvaluatedProperty)localrule.GetProperty(ImageClrTypeProperty);
                if (property == null && this.GeneratedFallbackRule != null)
                {
                    localrule = this.GeneratedFallbackRule;
                    property = (IEvaluatedProperty)localrule.GetProperty(ImageClrTypeProperty);
                }
                return property;
            }
        }

        /// <summary>
        /// Double-checked creation: the unlocked test skips the lock once a fallback exists, and
        /// the test inside the lock stops two threads from both initializing. If initialization
        /// leaves fallbackRule null, the next access tries again.
        /// </summary>
        private IRule GeneratedFallbackRule
        {
            get
            {
                if (this.fallbackRule == null && configuredProject != null)
                {
                    lock (this.locker)
                    {
                        if (this.fallbackRule == null)
                        {
                            this.InitializeFallbackRule();
                        }
                    }
                }
                return this.fallbackRule;
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the context has no catalog; otherwise binds
        /// SchemaName to the given file, item type and item name.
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
        /// For the project file itself, returns a null file, the same as the project-level
        /// constructor; for any other file it returns that context's File.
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

        /// <summary>
        /// Builds the fallback from the schema embedded in this assembly; without a project nothing
        /// can be registered, so it returns and fallbackRule stays null.
        /// </summary>
        private void InitializeFallbackRule()
        {
            if (this.configuredProject == null)
            {
                return;
            }
            Rule rule = deserializedFallbackRule;
            if (rule == null)
            {
                // Parses the embedded resource and keeps the first Rule whose name equals
                // SchemaName, ignoring case; any other rules in the schema are skipped.
                using (Stream schemaXml = Assembly.GetExecutingAssembly().GetManifestResourceStream("XamlRuleToCode:debugger_general.xaml"))
                {
                    IProjectSchemaNode schemaNode = (IProjectSchemaNode)XamlServices.Load(schemaXml);
                    foreach (Rule schemaRule in schemaNode.GetSchemaObjects(typeof(Rule)))
                    {
                        if (StringComparer.OrdinalIgnoreCase.Equals(schemaRule.Name, SchemaName))
                        {
                            rule = schemaRule;
                            // Renames the matched rule to a fixed string before caching it; the
                            // binding below finds the rule by this new Name rather than by
                            // SchemaName.
                            rule.Name = "053e14e6b55ad354c177356f9a59e2e8cc11fb778a286ba7b71455265869d4db";
                            deserializedFallbackRule = rule;
                            break;
                        }
                    }
                }
            }
            // Registers the rule under a named context and binds it from that context's
            // memory-only catalog with the stored file, item type and item name; this runs on each
            // instance's first fallback, even when the rule came from the static cache.
            this.configuredProject.Services.AdditionalRuleDefinitions.AddRuleDefinition(rule, "FallbackRuleCodeGenerationContext");
            IPropertyPagesCatalog catalog = this.configuredProject.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("FallbackRuleCodeGenerationContext");
            this.fallbackRule = catalog.BindToContext(rule.Name, file, itemType, itemName);
        }
        /// <summary>
        /// String constants for ImageClrType values; the private constructor means the class cannot
        /// be instantiated.
        /// </summary>
        internal class ImageClrTypeValues
        {
            internal const string Native = "Native";
            internal const string Mixed = "Mixed";
            internal const string Managed = "Managed";
            private ImageClrTypeValues() { }
        }
    }
}
