/*
 * Helpers the rule-class tests share. Catalogs registers a project's own rule and returns the
 * single-context catalog dictionary a rule class takes. FromProject, FromFallback and BoundTo
 * check which rule an evaluated property came from and that the rule is bound to the expected file
 * and item.
 */
using System.Collections.Immutable;

using Microsoft.Build.Framework.XamlTypes;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.Properties;
using Xunit;

namespace VisualStudioNativeProj.Tests
{
    /// <summary>
    /// The host's part, as a caller does it: the project's own rules and the catalogs handed to the
    /// rule classes, and where a property turned out to come from.
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// The returned dictionary holds only the given context, so a class asked for any other
        /// context finds no catalog. Passing no property names registers a rule that defines
        /// nothing, so every typed property of that class has to fall back.
        /// </summary>
        internal static IImmutableDictionary<string, IPropertyPagesCatalog> Catalogs(
            ConfiguredProject project, string context, string schemaName, params string[] properties)
        {
            var rule = new Rule { Name = schemaName };
            foreach (string property in properties)
            {
                rule.Properties.Add(new StringProperty { Name = property });
            }

            project.Services.AdditionalRuleDefinitions.AddRuleDefinition(rule, context);
            return ImmutableDictionary<string, IPropertyPagesCatalog>.Empty
                .Add(context, project.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog(context));
        }

        internal static void FromProject(IEvaluatedProperty property, string name, string schemaName, IProjectPropertiesContext bound)
        {
            Assert.Equal(name, property.Name);
            Assert.Equal(schemaName, property.Rule.Name);
            BoundTo(bound, property.Rule);
        }

        internal static void FromFallback(
            ConfiguredProject project, IEvaluatedProperty property, string name, string schemaName, IProjectPropertiesContext bound)
        {
            Assert.Equal(name, property.Name);
            Assert.NotEqual(schemaName, property.Rule.Name);
            // A non-null bind in the FallbackRuleCodeGenerationContext catalog shows that the
            // fallback rule's schema is registered there for the same project. The null file and
            // item only probe for presence.
            Assert.NotNull(project.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("FallbackRuleCodeGenerationContext")
                .BindToContext(property.Rule.Name, null, null, null));
            BoundTo(bound, property.Rule);
        }

        internal static void BoundTo(IProjectPropertiesContext bound, IRule rule)
        {
            // Compares file, item type and item name in that order; IsProjectFile is never
            // compared.
            Assert.Equal(new[] { bound.File, bound.ItemType, bound.ItemName }, new[] { rule.File, rule.ItemType, rule.ItemName });
        }
    }
}
