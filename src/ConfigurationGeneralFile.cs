/*
 * Exposes item-level properties of the "ConfigurationGeneralFile" schema ({ItemType},
 * DependentUpon, Visible and Link) as evaluated properties. On construction it binds a rule from
 * the catalog chosen by a context, or it takes a given rule. It records the file, item type and
 * item name it bound to. The getters read from the primary rule first and from a fallback rule
 * when that rule is absent or lacks the property. The fallback comes from the embedded
 * general_file.xaml: it is deserialized once into a static cache, registered on the configured
 * project under a fixed context name, and bound through a memory-only catalog. This work is lazy,
 * under a per-instance lock, and needs a configured project.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xaml;

using Microsoft.Build.Framework.XamlTypes;
using Microsoft.VisualStudio.ProjectSystem.Properties;

namespace VisualStudioNativeProj
{
    internal class ConfigurationGeneralFile
    {
        /// <summary>
        /// Lock object private to this instance; it serializes only this instance's fallback
        /// creation.
        /// </summary>
        private object locker = new object();
        /// <summary>
        /// Static cache of the renamed Rule, shared by every ConfigurationGeneralFile, so
        /// general_file.xaml is parsed again only while this stays null.
        /// </summary>
        private static global::Microsoft.Build.Framework.XamlTypes.Rule deserializedFallbackRule;

        // Schema Name
        internal const string SchemaName = "ConfigurationGeneralFile";

        // TypeRuleData
        internal const string PrimaryDataSourceItemType = "{AnyType}";
        internal const string PrimaryDataSourceLabel = "";

        // Properties
        internal const string ItemTypeProperty = "{ItemType}";
        /// <summary>
        /// Names handed to IRule.GetProperty for both the primary and the fallback rule.
        /// </summary>
        internal const string DependentUponProperty = "DependentUpon";
        internal const string VisibleProperty = "Visible";
        internal const string LinkProperty = "Link";

        /// <summary>
        /// Null when the chosen context has no catalog or the binding produced no rule; the getters
        /// then go straight to the fallback.
        /// </summary>
        private IRule rule;
        /// <summary>
        /// file, itemType and itemName are reused when binding the fallback rule, and stay null for
        /// an instance created from a rule alone.
        /// </summary>
        private string file;
        private string itemType;
        private string itemName;
        private global::Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject;
        private IImmutableDictionary<string, IPropertyPagesCatalog> catalogs;
        /// <summary>
        /// Created lazily through GeneratedFallbackRule, and kept once non-null.
        /// </summary>
        private IRule fallbackRule;

        #region Constructors

        /// <summary>
        /// With no configured project, no fallback is ever built, so getters return only what this
        /// rule holds, or null.
        /// </summary>
        internal ConfigurationGeneralFile(IRule rule)
        {
            this.rule = rule;
        }

        /// <summary>
        /// Constructor chaining binds the rule before configuredProject is validated; an unknown
        /// context gives a null catalog and so a null rule.
        /// </summary>
        internal ConfigurationGeneralFile(global::Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs, string context, string file, string itemType, string itemName)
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
        /// The file, item type and item name are taken from the supplied rule, so a later fallback
        /// binds to the same item.
        /// </summary>
        internal ConfigurationGeneralFile(IRule rule, global::Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject) : this(rule)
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
            file = this.rule.File;
            itemType = this.rule.ItemType;
            itemName = this.rule.ItemName;
        }

        /// <summary>
        /// GetContextFile turns the project file into a null file; the item type and item name pass
        /// through unchanged.
        /// </summary>
        internal ConfigurationGeneralFile(global::Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs, string context, global::Microsoft.VisualStudio.ProjectSystem.Properties.IProjectPropertiesContext propertyContext)
            : this(configuredProject, catalogs, context, GetContextFile(propertyContext), propertyContext.ItemType, propertyContext.ItemName)
        {
        }

        /// <summary>
        /// Uses the "Project" catalog with no file, item type or item name.
        /// </summary>
        internal ConfigurationGeneralFile(global::Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs)
                            : this(configuredProject, catalogs, "Project", null, null, null)
        {
        }

        #endregion

        /// <summary>
        /// The bound primary rule only; the fallback is not exposed, and this may be null.
        /// </summary>
        public IRule Rule
        {
            get
            {
                return rule;
            }
        }

        #region Properties

        /// <summary>
        /// Worked case: when rule holds "{ItemType}", its value wins; when it returns null, the
        /// fallback is queried; when rule itself is null, both lookups hit the fallback. The result
        /// is null when no project was given.
        /// </summary>
        internal IEvaluatedProperty ItemType
        {
                        get
            {
                IRule ruleObject = rule ?? GeneratedFallbackRule;
                if(ruleObject == null)
                {
                    return null;
                }
                var temporaryProperty = (IEvaluatedProperty)ruleObject.GetProperty(ItemTypeProperty);
                if(temporaryProperty == null && GeneratedFallbackRule != null)
                {
                    ruleObject = GeneratedFallbackRule;
                    temporaryProperty = (IEvaluatedProperty)ruleObject.GetProperty(ItemTypeProperty);
                }
                return temporaryProperty;
            }
        }

        /// <summary>
        /// Rule-then-fallback lookup for DependentUpon.
        /// </summary>
        internal IEvaluatedProperty DependentUpon
        {
            get
            {
                IRule ruleObject = rule ?? GeneratedFallbackRule;
                if(ruleObject == null)
                {
                    return null;
                }
                var temporaryProperty = (IEvaluatedProperty)ruleObject.GetProperty(DependentUponProperty);
                if(temporaryProperty == null && GeneratedFallbackRule != null)
                {
                    ruleObject = GeneratedFallbackRule;
                    temporaryProperty = (IEvaluatedProperty)ruleObject.GetProperty(DependentUponProperty);
                }
                return temporaryProperty;
            }
        }

        /// <summary>
        /// Rule-then-fallback lookup for Visible.
        /// </summary>
        internal IEvaluatedProperty Visible
        {
            get
            {
                IRule ruleObject = rule ?? GeneratedFallbackRule;
                if(ruleObject == null)
                {
                    return null;
                }
                var temporaryProperty = (IEvaluatedProperty)ruleObject.GetProperty(VisibleProperty);
                if(temporaryProperty == null && GeneratedFallbackRule != null)
                {
                    ruleObject = GeneratedFallbackRule;
                    temporaryProperty = (IEvaluatedProperty)ruleObject.GetProperty(VisibleProperty);
                }
                return temporaryProperty;
            }
        }

        /// <summary>
        /// Rule-then-fallback lookup for Link.
        /// </summary>
        internal IEvaluatedProperty Link
        {
            get
            {
                IRule ruleObject = rule ?? GeneratedFallbackRule;
                if(ruleObject == null)
                {
                    return null;
                }
                var temporaryProperty = (IEvaluatedProperty)ruleObject.GetProperty(LinkProperty);
                if(temporaryProperty == null && GeneratedFallbackRule != null)
                {
                    ruleObject = GeneratedFallbackRule;
                    temporaryProperty = (IEvaluatedProperty)ruleObject.GetProperty(LinkProperty);
                }
                return temporaryProperty;
            }
        }
        #endregion

        /// <summary>
        /// The fast path avoids the lock after creation, and the recheck inside the lock keeps two
        /// threads from both initializing; a null binding result leaves it open to retry on the
        /// next read.
        /// </summary>
        private IRule GeneratedFallbackRule
        {
            get
            {
                if(fallbackRule == null && configuredProject != null)
                {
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
        /// A null catalog gives a null rule through the null-conditional call.
        /// </summary>
        private static IRule GetRule(IPropertyPagesCatalog catalog, string file, string itemType, string itemName)
        {
            return catalog?.BindToContext(SchemaName, file, itemType, itemName);
        }

        /// <summary>
        /// Project-file contexts bind with a null file; other contexts use their own file path.
        /// </summary>
        private static String GetContextFile(global::Microsoft.VisualStudio.ProjectSystem.Properties.IProjectPropertiesContext propertiesContext)
        {
            // ProjectXml rules are not file-context-specific, and evaluated value will be false
            // as context is not set for them anyway.
            if (propertiesContext.IsProjectFile)
            {
                return null;
            }

            return propertiesContext.File;
        }
        /// <summary>
        /// Even with the static cache warm, each call registers the rule definition and binds a new
        /// fallback for this instance's context.
        /// </summary>
        private void InitializeFallbackRule()
        {
            // We cant create a rule if the project is not specified.
            if(configuredProject == null)
            {
                return;
            }

            // Once cached, the rule already has its replacement name, so the search and rename are
            // skipped.
            global::Microsoft.Build.Framework.XamlTypes.Rule generatedRule = ConfigurationGeneralFile.deserializedFallbackRule;
            if (generatedRule == null)
            {
                Stream stream = null;
                Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                    
                try
                {
                           
                    // Only general_file.xaml is read here, from the resources of the executing
                    // assembly.
                    stream = assembly.GetManifestResourceStream("XamlRuleToCode:general_file.xaml");
                    // The loaded XAML is treated as a project schema node, and its Rule objects
                    // are enumerated below.
                    IProjectSchemaNode schemaNode = XamlServices.Load(stream) as IProjectSchemaNode;

                    foreach (object schemaObject in schemaNode.GetSchemaObjects(typeof(global::Microsoft.Build.Framework.XamlTypes.Rule)))
                    {
                        global::Microsoft.Build.Framework.XamlTypes.Rule rule = schemaObject as global::Microsoft.Build.Framework.XamlTypes.Rule;
                        // Names are compared with OrdinalIgnoreCase; the first match is taken, and
                        // the break stops the search.
                        if (rule != null && StringComparer.OrdinalIgnoreCase.Equals(rule.Name, SchemaName))
                        {
                            // The fallback rule's name is unknown at this time as it is meant to be unique for property context.  
                            // The base file is common for each context so we need a unique name.
                            generatedRule = rule;
                            // This replacement name is the one used to bind through the
                            // memory-only catalog below.
                            generatedRule.Name = "cf19b52e435ff1c30017ecc400267f1c7635f759a43254bfdb0c3cd23f2c18b7";
                            // We'll save the deserialized version in a static so future invocations don't take the perf hit.
                            ConfigurationGeneralFile.deserializedFallbackRule = generatedRule;
                            break;
                        }
                    }

                }
                finally
                {
                    // The stream is released whether parsing succeeds or throws.
                    if (stream != null)
                    {
                        stream.Dispose();
                    }
                }

            }

            // Rule context names only have to be unique within the same rule (name).
            configuredProject.Services.AdditionalRuleDefinitions.AddRuleDefinition(generatedRule, "FallbackRuleCodeGenerationContext");
            // This catalog uses the same context name as the registration, so the rule definition
            // added just before is found.
            global::Microsoft.VisualStudio.ProjectSystem.Properties.IPropertyPagesCatalog localCatalog = configuredProject.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("FallbackRuleCodeGenerationContext");
            // Binds the renamed definition to this instance's file, item type and item name.
            fallbackRule = localCatalog.BindToContext(generatedRule.Name, file, itemType, itemName);
        }
    }
}
