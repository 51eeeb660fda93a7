/*
 * Gives typed access to the Identity, FullPath, Visible, DependentUpon and Link properties of the
 * None rule as IEvaluatedProperty values. The primary rule either comes from the caller or is
 * bound from the catalog picked by context name, using a file, item type and item name. Each
 * getter reads the property from that rule. It falls back to a second rule when the first is null
 * or does not define the property. That second rule is created lazily under a per-instance lock.
 * It is parsed from the embedded none.xaml resource, kept in a static field, registered as an
 * additional rule definition and bound from a memory-only catalog.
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
    internal class None
    {
        /// <summary>
        /// Static cache of the parsed and renamed None rule; it is filled by the first successful
        /// InitializeFallbackRule in any instance, and later calls reuse it instead of reading the
        /// resource again.
        /// </summary>
        private static Rule deserializedFallbackRule = null;  
        /// <summary>
        /// Rule name that GetRule binds in the context catalog, and that InitializeFallbackRule
        /// matches, ignoring case, in the embedded schema.
        /// </summary>
        internal const string SchemaName = "None";
        internal const string PrimaryDataSourceItemType = "None";
        internal const string PrimaryDataSourceLabel = "";
        /// <summary>
        /// Names requested by the getters of the same names, first from the primary rule and then
        /// from the fallback.
        /// </summary>
        internal const string IdentityProperty = "Identity";
        internal const string FullPathProperty = "FullPath";
        internal const string VisibleProperty = "Visible";
        internal const string DependentUponProperty = "DependentUpon";
        internal const string LinkProperty = "Link";
        /// <summary>
        /// Null when the context had no catalog; the getters then rely only on the fallback rule.
        /// </summary>
        private IRule rule = null;
        /// <summary>
        /// Binding context shared by both rules; it is set from constructor arguments or copied
        /// from a supplied rule.
        /// </summary>
        private string file = null;
        private string itemType = null;
        private string itemName = null;
        private ConfiguredProject configuredProject = null;
        private IImmutableDictionary<string, IPropertyPagesCatalog> catalogs = null;
        /// <summary>
        /// Lock object used only by GeneratedFallbackRule, one per instance.
        /// </summary>
        private object locker = new object();
        private IRule fallbackRule;

        /// <summary>
        /// Stores the rule alone; with no project, GeneratedFallbackRule always returns null, so
        /// each getter yields only what this rule holds, or null when the rule itself is null.
        /// </summary>
        internal None(IRule rule)
        {
            this.rule = rule;
        }
        /// <summary>
        /// The primary rule is bound by the chained GetRule call before the project check. A
        /// context name with no catalog entry leaves it null instead of failing, and the getters
        /// then use the fallback.
        /// </summary>
        internal None(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs, string context, string file, string itemType, string itemName)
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
        /// Throws on a null rule or project. It copies the binding context from the rule, so a
        /// fallback, if one is ever built, targets the same file and item.
        /// </summary>
        internal None(IRule rule, ConfiguredProject configuredProject)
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
        /// The file comes from GetContextFile, so it is null when the context is the project file;
        /// item type and item name pass through unchanged.
        /// </summary>
        internal None(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs, string context, IProjectPropertiesContext propertyContext)
            : this(configuredProject, catalogs, context, GetContextFile(propertyContext), propertyContext.ItemType, propertyContext.ItemName)
        {
        }

        /// <summary>
        /// Binds at project scope through the "Project" catalog, with a null file, item type and
        /// item name.
        /// </summary>
        internal None(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs)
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
        /// Worked case: rule is null, so localrule becomes the fallback; if that is also null (no
        /// project), the getter returns null at once, otherwise Identity is read from the fallback.
        /// </summary>
        internal IEvaluatedProperty Identity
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

                IEvaluatedProperty property = (IEvaluatedProperty)localrule.GetProperty(IdentityProperty);
                // When the primary rule was null, localrule is already the fallback, so this
                // branch repeats the same lookup on the same rule.
                if (property == null && this.GeneratedFallbackRule != null)
                {
                    localrule = this.GeneratedFallbackRule;
                    property = (IEvaluatedProperty)localrule.GetProperty(IdentityProperty);
                }
                return property;
            }
        }
        /// <summary>
        /// Same primary-then-fallback lookup as Identity, for FullPath.
        /// </summary>
        internal IEvaluatedProperty FullPath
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

                IEvaluatedProperty property = (IEvaluatedProperty)localrule.GetProperty(FullPathProperty);
                if (property == null && this.GeneratedFallbackRule != null)
                {
                    localrule = this.GeneratedFallbackRule;
                    property = (IEvaluatedProperty)localrule.GetProperty(FullPathProperty);
                }
                return property;
            }
        }
        /// <summary>
        /// Same lookup, for Visible.
        /// </summary>
        internal IEvaluatedProperty Visible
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

                IEvaluatedProperty property = (IEvaluatedProperty)localrule.GetProperty(VisibleProperty);
                if (property == null && this.GeneratedFallbackRule != null)
                {
                    localrule = this.GeneratedFallbackRule;
                    property = (IEvaluatedProperty)localrule.GetProperty(VisibleProperty);
                }
                return property;
            }
        }
        /// <summary>
        /// Same lookup, for DependentUpon.
        /// </summary>
        internal IEvaluatedProperty DependentUpon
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

                IEvaluatedProperty property = (IEvaluatedProperty)localrule.GetProperty(DependentUponProperty);
                if (property == null && this.GeneratedFallbackRule != null)
                {
                    localrule = this.GeneratedFallbackRule;
                    property = (IEvaluatedProperty)localrule.GetProperty(DependentUponProperty);
                }
                return property;
            }
        }
        /// <summary>
        /// Same lookup, for Link.
        /// </summary>
        internal IEvaluatedProperty Link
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

                IEvaluatedProperty property = (IEvaluatedProperty)localrule.GetProperty(LinkProperty);
                if (property == null && this.GeneratedFallbackRule != null)
                {
                    localrule = this.GeneratedFallbackRule;
                    property = (IEvaluatedProperty)localrule.GetProperty(LinkProperty);
                }
                return property;
            }
        }

        /// <summary>
        /// Creates the fallback on first use: the outer check avoids locking once it exists, and
        /// the inner check keeps a second thread from initializing again. A null result is not
        /// remembered, so later reads retry.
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
        /// A null catalog, meaning no entry for the context, yields a null rule; otherwise the None
        /// schema is bound to the given file and item.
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
        /// Maps the project file to a null file; any other context passes its File through.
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
        /// Returns early without a project, leaving fallbackRule null. Otherwise it uses the cached
        /// rule or loads it, then registers and binds it.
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
                // Reads none.xaml from this assembly's manifest resources and takes the first Rule
                // whose name matches SchemaName, ignoring case.
                using (Stream schemaXml = Assembly.GetExecutingAssembly().GetManifestResourceStream("XamlRuleToCode:none.xaml"))
                {
                    IProjectSchemaNode schemaNode = (IProjectSchemaNode)XamlServices.Load(schemaXml);
                    foreach (Rule schemaRule in schemaNode.GetSchemaObjects(typeof(Rule)))
                    {
                        if (StringComparer.OrdinalIgnoreCase.Equals(schemaRule.Name, SchemaName))
                        {
                            rule = schemaRule;
                            // The matched rule is renamed before it is cached, so every later
                            // instance sees the new Name; BindToContext below uses that Name.
                            rule.Name = "5acc29c546ced88600769abcde4fcd0218f1f8c16be7e3304c81e028408e3d78";
                            deserializedFallbackRule = rule;
                            break;
                        }
                    }
                }
            }
            // Adds the rule under a named context and then binds it from that context's
            // memory-only catalog, reusing this instance's file, item type and item name.
            this.configuredProject.Services.AdditionalRuleDefinitions.AddRuleDefinition(rule, "FallbackRuleCodeGenerationContext");
            IPropertyPagesCatalog catalog = this.configuredProject.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("FallbackRuleCodeGenerationContext");
            this.fallbackRule = catalog.BindToContext(rule.Name, file, itemType, itemName);
        }
    }
}
