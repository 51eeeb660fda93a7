/*
 * Exposes the project-level properties StartItem, ProjectGuid, ShowAllFiles and AutoRefresh as
 * evaluated properties of the "ConfigurationGeneral" schema. A constructor either binds a rule
 * from the catalog picked by a context name or wraps a rule it is given, and keeps the file, item
 * type and item name used for binding. Each property getter reads from that rule first. When the
 * rule is null or lacks the property, the getter reads from a fallback rule that is built lazily
 * under a per-instance lock. To build it, the embedded general.xaml is deserialized and cached in
 * a static field, registered on the project as an extra rule definition, and bound through a
 * memory-only catalog. Instances with no configured project never get a fallback.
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
    internal class ConfigurationGeneral
    {
        /// <summary>
        /// Guards only this instance's lazy creation of fallbackRule; other instances lock on their
        /// own object.
        /// </summary>
        private object locker = new object();
        /// <summary>
        /// Shared by all instances; holds the renamed Rule after the first successful load, so
        /// later InitializeFallbackRule calls skip reading and parsing the resource.
        /// </summary>
        private static global::Microsoft.Build.Framework.XamlTypes.Rule deserializedFallbackRule;

        // Schema Name
        internal const string SchemaName = "ConfigurationGeneral";

        // TypeRuleData
        internal const string PrimaryDataSourceItemType = null;
        internal const string PrimaryDataSourceLabel = "Configuration";

        // Properties
        internal const string StartItemProperty = "StartItem";
        /// <summary>
        /// These property names are passed to IRule.GetProperty by the getters below, for both the
        /// primary rule and the fallback rule.
        /// </summary>
        internal const string ProjectGuidProperty = "ProjectGuid";
        internal const string ShowAllFilesProperty = "ShowAllFiles";
        internal const string AutoRefreshProperty = "AutoRefresh";

        /// <summary>
        /// Primary rule; it is null when the context has no catalog or the catalog binds nothing,
        /// and the getters then use the fallback alone.
        /// </summary>
        private IRule rule;
        /// <summary>
        /// file, itemType and itemName are the binding context; InitializeFallbackRule reuses them
        /// so the fallback sees the same item as the primary rule.
        /// </summary>
        private string file;
        private string itemType;
        private string itemName;
        private global::Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject;
        private IImmutableDictionary<string, IPropertyPagesCatalog> catalogs;
        /// <summary>
        /// Set at most once per instance while it is non-null, and only through
        /// GeneratedFallbackRule; it stays null while binding keeps returning null.
        /// </summary>
        private IRule fallbackRule;

        #region Constructors

        /// <summary>
        /// Leaves configuredProject null, so no fallback can be built: a getter returns null when
        /// rule is null or when rule lacks the property.
        /// </summary>
        internal ConfigurationGeneral(IRule rule)
        {
            this.rule = rule;
        }

        /// <summary>
        /// The chained call runs first, so the catalog lookup and binding happen before
        /// configuredProject is checked; GetValueOrDefault yields null for an unknown context,
        /// which gives a null rule rather than an exception.
        /// </summary>
        internal ConfigurationGeneral(global::Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs, string context, string file, string itemType, string itemName)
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
        /// The binding context is copied from the given rule, so any fallback built later binds to
        /// the same file, item type and item name.
        /// </summary>
        internal ConfigurationGeneral(IRule rule, global::Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject) : this(rule)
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
        /// The project file itself maps to a null file through GetContextFile, and the item type
        /// and item name come straight from the properties context.
        /// </summary>
        internal ConfigurationGeneral(global::Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs, string context, global::Microsoft.VisualStudio.ProjectSystem.Properties.IProjectPropertiesContext propertyContext)
            : this(configuredProject, catalogs, context, GetContextFile(propertyContext), propertyContext.ItemType, propertyContext.ItemName)
        {
        }

        /// <summary>
        /// Builds a project-level instance: it binds through the "Project" catalog with no file,
        /// item type or item name.
        /// </summary>
        internal ConfigurationGeneral(global::Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs)
                            : this(configuredProject, catalogs, "Project", null, null, null)
        {
        }

        #endregion

        /// <summary>
        /// Returns only the primary rule, never the fallback, so it can be null even when the
        /// property getters return values.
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
        /// Lookup order: with rule set and the property found there, that result is returned; with
        /// the property missing, the fallback is asked; with rule null, ruleObject already is the
        /// fallback, so the second lookup repeats the first. The cast throws if a property is not
        /// an IEvaluatedProperty.
        /// </summary>
        internal IEvaluatedProperty StartItem
        {
            get
            {
                IRule ruleObject = rule ?? GeneratedFallbackRule;
                if(ruleObject == null)
                {
                    return null;
                }
                var temporaryProperty = (IEvaluatedProperty)ruleObject.GetProperty(StartItemProperty);
                if(temporaryProperty == null && GeneratedFallbackRule != null)
                {
                    ruleObject = GeneratedFallbackRule;
                    temporaryProperty = (IEvaluatedProperty)ruleObject.GetProperty(StartItemProperty);
                }
                return temporaryProperty;
            }
        }

        /// <summary>
        /// Same rule-then-fallback lookup as StartItem, for the ProjectGuid property.
        /// </summary>
        internal IEvaluatedProperty ProjectGuid
        {
            get
            {
                IRule ruleObject = rule ?? GeneratedFallbackRule;
                if(ruleObject == null)
                {
                    return null;
                }
                var temporaryProperty = (IEvaluatedProperty)ruleObject.GetProperty(ProjectGuidProperty);
                if(temporaryProperty == null && GeneratedFallbackRule != null)
                {
                    ruleObject = GeneratedFallbackRule;
                    temporaryProperty = (IEvaluatedProperty)ruleObject.GetProperty(ProjectGuidProperty);
                }
                return temporaryProperty;
            }
        }

        /// <summary>
        /// Same rule-then-fallback lookup, for the ShowAllFiles property.
        /// </summary>
        internal IEvaluatedProperty ShowAllFiles
        {
                        get
            {
                IRule ruleObject = rule ?? GeneratedFallbackRule;
                if(ruleObject == null)
                {
                    return null;
                }
                var temporaryProperty = (IEvaluatedProperty)ruleObject.GetProperty(ShowAllFilesProperty);
                if(temporaryProperty == null && GeneratedFallbackRule != null)
                {
                    ruleObject = GeneratedFallbackRule;
                    temporaryProperty = (IEvaluatedProperty)ruleObject.GetProperty(ShowAllFilesProperty);
                }
                return temporaryProperty;
            }
        }

        /// <summary>
        /// Same rule-then-fallback lookup, for the AutoRefresh property.
        /// </summary>
        internal IEvaluatedProperty AutoRefresh
        {
            get
            {
                IRule ruleObject = rule ?? GeneratedFallbackRule;
                if(ruleObject == null)
                {
                    return null;
                }
                var temporaryProperty = (IEvaluatedProperty)ruleObject.GetProperty(AutoRefreshProperty);
                if(temporaryProperty == null && GeneratedFallbackRule != null)
                {
                    ruleObject = GeneratedFallbackRule;
                    temporaryProperty = (IEvaluatedProperty)ruleObject.GetProperty(AutoRefreshProperty);
                }
                return temporaryProperty;
            }
        }
        #endregion

        /// <summary>
        /// Double-checked initialization: the outer test skips the lock once the fallback exists,
        /// and the inner test stops a second build by a thread that waited on the lock. If binding
        /// returns null, later reads try again and register the definition again.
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
        /// A null catalog short-circuits through ?. and yields a null rule instead of throwing.
        /// </summary>
        private static IRule GetRule(IPropertyPagesCatalog catalog, string file, string itemType, string itemName)
        {
            return catalog?.BindToContext(SchemaName, file, itemType, itemName);
        }

        /// <summary>
        /// Returns null for the project file so the rule binds without a file context; for any
        /// other item it returns that item's file.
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
        /// The resource is deserialized at most once while the static cache holds a rule;
        /// registration and binding still run on each call.
        /// </summary>
        private void InitializeFallbackRule()
        {
            // We cant create a rule if the project is not specified.
            if(configuredProject == null)
            {
                return;
            }

            // A cached rule already carries its new name, so the rename below runs only on the
            // first successful load.
            global::Microsoft.Build.Framework.XamlTypes.Rule generatedRule = ConfigurationGeneral.deserializedFallbackRule;
            if (generatedRule == null)
            {
                Stream stream = null;
                // The XAML is read from the manifest resources of the assembly that contains this
                // code.
                Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                    
                try
                {
                           
                    stream = assembly.GetManifestResourceStream("XamlRuleToCode:general.xaml");
                    IProjectSchemaNode schemaNode = XamlServices.Load(stream) as IProjectSchemaNode;

                    foreach (object schemaObject in schemaNode.GetSchemaObjects(typeof(global::Microsoft.Build.Framework.XamlTypes.Rule)))
                    {
                        global::Microsoft.Build.Framework.XamlTypes.Rule rule = schemaObject as global::Microsoft.Build.Framework.XamlTypes.Rule;
                        // Matching is case-insensitive and the loop breaks at the first rule whose
                        // name equals SchemaName, so later matches in the resource are ignored.
                        if (rule != null && StringComparer.OrdinalIgnoreCase.Equals(rule.Name, SchemaName))
                        {
                            // The fallback rule's name is unknown at this time as it is meant to be unique for property context.  
                            // The base file is common for each context so we need a unique name.
                            generatedRule = rule;
                            // BindToContext below looks the rule up by this assigned name.
                            generatedRule.Name = "f24e290d7494f9706ece1e46fb307840b4acc6dc19fb4c3d6fa85f83b45d9f47";
                            // We'll save the deserialized version in a static so future invocations don't take the perf hit.
                            ConfigurationGeneral.deserializedFallbackRule = generatedRule;
                            break;
                        }
                    }

                }
                finally
                {
                    // The stream is disposed even when loading throws; the exception still
                    // propagates to the caller of the property getter.
                    if (stream != null)
                    {
                        stream.Dispose();
                    }
                }

            }

            // Rule context names only have to be unique within the same rule (name).
            configuredProject.Services.AdditionalRuleDefinitions.AddRuleDefinition(generatedRule, "FallbackRuleCodeGenerationContext");
            // The catalog is requested under the same context name that was just used for
            // registration, so it holds the added definition.
            global::Microsoft.VisualStudio.ProjectSystem.Properties.IPropertyPagesCatalog localCatalog = configuredProject.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("FallbackRuleCodeGenerationContext");
            // Binds the renamed rule to the stored context, which makes fallback values refer to
            // the same item as the primary rule.
            fallbackRule = localCatalog.BindToContext(generatedRule.Name, file, itemType, itemName);
        }
    }
}
