/*
 * Exposes the Identity, FullPath and FolderName properties of the "Folder" schema as evaluated
 * properties. An instance binds a rule from the catalog chosen by context, or it wraps a supplied
 * rule. It keeps the binding context so that a fallback rule can be bound the same way. Each
 * getter asks the primary rule first and falls back when that rule is null or lacks the property.
 * The fallback is made lazily under a per-instance lock: folder.xaml is loaded from embedded
 * resources and cached statically, registered on the configured project, and bound through a
 * memory-only catalog.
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
    internal class Folder
    {
        /// <summary>
        /// Per-instance lock used only by GeneratedFallbackRule.
        /// </summary>
        private object locker = new object();
        /// <summary>
        /// Static cache shared by all Folder instances; it holds the renamed Rule so that
        /// folder.xaml is parsed again only while this stays null.
        /// </summary>
        private static global::Microsoft.Build.Framework.XamlTypes.Rule deserializedFallbackRule;

        // Schema Name
        internal const string SchemaName = "Folder";

        // TypeRuleData
        internal const string PrimaryDataSourceItemType = "Folder";
        internal const string PrimaryDataSourceLabel = "";

        // Properties
        internal const string IdentityProperty = "Identity";
        /// <summary>
        /// These names are looked up on the primary rule and, when needed, on the fallback rule.
        /// </summary>
        internal const string FullPathProperty = "FullPath";
        internal const string FolderNameProperty = "FolderName";

        /// <summary>
        /// Null when the context has no catalog or binding produced nothing; every getter then
        /// relies on the fallback.
        /// </summary>
        private IRule rule;
        /// <summary>
        /// The binding context, reused verbatim when binding the fallback rule.
        /// </summary>
        private string file;
        private string itemType;
        private string itemName;
        private global::Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject;
        private IImmutableDictionary<string, IPropertyPagesCatalog> catalogs;
        /// <summary>
        /// Built lazily by GeneratedFallbackRule; it remains null for instances without a
        /// configured project.
        /// </summary>
        private IRule fallbackRule;

        #region Constructors

        /// <summary>
        /// No configured project is set, so these instances never build a fallback.
        /// </summary>
        internal Folder(IRule rule)
        {
            this.rule = rule;
        }

        /// <summary>
        /// The rule is bound by the chained call before configuredProject is checked; a missing
        /// context yields a null rule.
        /// </summary>
        internal Folder(global::Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs, string context, string file, string itemType, string itemName)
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
        /// Copies File, ItemType and ItemName from the given rule so that the fallback matches it.
        /// </summary>
        internal Folder(IRule rule, global::Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject) : this(rule)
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
        /// Maps a project-file context to a null file before delegating.
        /// </summary>
        internal Folder(global::Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs, string context, global::Microsoft.VisualStudio.ProjectSystem.Properties.IProjectPropertiesContext propertyContext)
            : this(configuredProject, catalogs, context, GetContextFile(propertyContext), propertyContext.ItemType, propertyContext.ItemName)
        {
        }

        /// <summary>
        /// A project-level binding with a null file, item type and item name.
        /// </summary>
        internal Folder(global::Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs)
                            : this(configuredProject, catalogs, "Project", null, null, null)
        {
        }

        #endregion

        /// <summary>
        /// Primary rule only; it is null whenever binding failed.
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
        /// Example: with rule null and a project present, ruleObject is the fallback and the same
        /// lookup runs twice; with rule present but missing Identity, the fallback supplies it.
        /// </summary>
        internal IEvaluatedProperty Identity
        {
            get
            {
                IRule ruleObject = rule ?? GeneratedFallbackRule;
                if(ruleObject == null)
                {
                    return null;
                }
                var temporaryProperty = (IEvaluatedProperty)ruleObject.GetProperty(IdentityProperty);
                if(temporaryProperty == null && GeneratedFallbackRule != null)
                {
                    ruleObject = GeneratedFallbackRule;
                    temporaryProperty = (IEvaluatedProperty)ruleObject.GetProperty(IdentityProperty);
                }
                return temporaryProperty;
            }
        }

        /// <summary>
        /// Rule-then-fallback lookup for FullPath.
        /// </summary>
        internal IEvaluatedProperty FullPath
        {
            get
            {
                IRule ruleObject = rule ?? GeneratedFallbackRule;
                if(ruleObject == null)
                {
                    return null;
                }
                var temporaryProperty = (IEvaluatedProperty)ruleObject.GetProperty(FullPathProperty);
                if(temporaryProperty == null && GeneratedFallbackRule != null)
                {
                    ruleObject = GeneratedFallbackRule;
                    temporaryProperty = (IEvaluatedProperty)ruleObject.GetProperty(FullPathProperty);
                }
                return temporaryProperty;
            }
        }

        /// <summary>
        /// Rule-then-fallback lookup for FolderName.
        /// </summary>
        internal IEvaluatedProperty FolderName
        {
            get
            {
                IRule ruleObject = rule ?? GeneratedFallbackRule;
                if(ruleObject == null)
                {
                    return null;
                }
                var temporaryProperty = (IEvaluatedProperty)ruleObject.GetProperty(FolderNameProperty);
                if(temporaryProperty == null && GeneratedFallbackRule != null)
                {
                    ruleObject = GeneratedFallbackRule;
                    temporaryProperty = (IEvaluatedProperty)ruleObject.GetProperty(FolderNameProperty);
                }
                return temporaryProperty;
            }
        }
        #endregion

        /// <summary>
        /// Double-checked lazy creation; if binding returns null, the next read enters the lock and
        /// initializes again.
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
        /// A null catalog makes the result null rather than throwing.
        /// </summary>
        private static IRule GetRule(IPropertyPagesCatalog catalog, string file, string itemType, string itemName)
        {
            return catalog?.BindToContext(SchemaName, file, itemType, itemName);
        }

        /// <summary>
        /// A null file is returned for the project file; any other context returns its file.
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
        /// Returns without effect when there is no configured project; otherwise it registers and
        /// binds on every call, reusing the static rule.
        /// </summary>
        private void InitializeFallbackRule()
        {
            // We cant create a rule if the project is not specified.
            if(configuredProject == null)
            {
                return;
            }

            // A cached rule is already renamed, so the resource is not read again.
            global::Microsoft.Build.Framework.XamlTypes.Rule generatedRule = Folder.deserializedFallbackRule;
            if (generatedRule == null)
            {
                Stream stream = null;
                Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                    
                try
                {
                           
                    // The folder.xaml resource is read from the assembly that contains this code.
                    stream = assembly.GetManifestResourceStream("XamlRuleToCode:folder.xaml");
                    // The deserialized root is used as a schema node whose Rule objects are
                    // searched.
                    IProjectSchemaNode schemaNode = XamlServices.Load(stream) as IProjectSchemaNode;

                    foreach (object schemaObject in schemaNode.GetSchemaObjects(typeof(global::Microsoft.Build.Framework.XamlTypes.Rule)))
                    {
                        global::Microsoft.Build.Framework.XamlTypes.Rule rule = schemaObject as global::Microsoft.Build.Framework.XamlTypes.Rule;
                        // The first rule whose name matches SchemaName, ignoring case, is used.
                        if (rule != null && StringComparer.OrdinalIgnoreCase.Equals(rule.Name, SchemaName))
                        {
                            // The fallback rule's name is unknown at this time as it is meant to be unique for property context.  
                            // The base file is common for each context so we need a unique name.
                            generatedRule = rule;
                            // This assigned name is later passed to BindToContext to find the
                            // registered definition.
                            generatedRule.Name = "83c5058bad8d6612e1f99ed2f3683ed1c4b5d1ffbcc0fb19b98b0a8bb0382a42";
                            // We'll save the deserialized version in a static so future invocations don't take the perf hit.
                            Folder.deserializedFallbackRule = generatedRule;
                            break;
                        }
                    }

                }
                finally
                {
                    // The stream is disposed even if loading throws.
                    if (stream != null)
                    {
                        stream.Dispose();
                    }
                }

            }

            // Rule context names only have to be unique within the same rule (name).
            configuredProject.Services.AdditionalRuleDefinitions.AddRuleDefinition(generatedRule, "FallbackRuleCodeGenerationContext");
            // The memory-only catalog is fetched under the registration's context name, so it
            // contains the definition just added.
            global::Microsoft.VisualStudio.ProjectSystem.Properties.IPropertyPagesCatalog localCatalog = configuredProject.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("FallbackRuleCodeGenerationContext");
            // The fallback binds to the same file, item type and item name as the primary rule.
            fallbackRule = localCatalog.BindToContext(generatedRule.Name, file, itemType, itemName);
        }
    }
}
