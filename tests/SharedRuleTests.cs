/*
 * Runs the same checks over all eleven rule classes through reflection, one theory row per class
 * from RuleClasses. Each class is created through one of its non-public constructors, matched by
 * exact parameter types. Its first non-public static field ending in "Property" names both the
 * property to register and the non-public getter to read. The theories cover a context missing
 * from the catalogs, the rule-only and rule-and-project constructors, null-argument checks, and
 * how the context and project constructors bind file and item.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reflection;

using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.Properties;
using Xunit;

namespace VisualStudioNativeProj.Tests
{
    /// <summary>
    /// The rules that every rule class shares, each checked on all eleven classes, since each class
    /// holds its own copy of them. A class is read through its first typed property.
    /// </summary>
    public class SharedRuleTests
    {
        /// <summary>
        /// Parameter types of the catalog constructor in order: project, catalog dictionary,
        /// context key, file, item type, item name.
        /// </summary>
        private static readonly Type[] CatalogArguments =
        {
            typeof(ConfiguredProject), typeof(IImmutableDictionary<string, IPropertyPagesCatalog>),
            typeof(string), typeof(string), typeof(string), typeof(string),
        };

        public static IEnumerable<object[]> RuleClasses()
        {
            return new[]
            {
                typeof(CCompile), typeof(CppCompile), typeof(PublishPartGenerated), typeof(Script), typeof(None),
                typeof(Folder), typeof(ConfigurationGeneral), typeof(ConfigurationGeneralFile),
                typeof(ConfigurationGeneralBrowseObject), typeof(DebuggerGeneralProperties), typeof(ScriptDebugger),
            }.Select(type => new object[] { type });
        }

        [Theory]
        [MemberData(nameof(RuleClasses))]
        public void AContextMissingFromTheCatalogsFallsBack(Type type)
        {
            var project = new ConfiguredProject();
            var bound = new ProjectPropertiesContext(false, "a.txt", "None", "a.txt");
            var catalogs = Host.Catalogs(project, "File", SchemaName(type), PropertyName(type));

            // Only "File" is in the dictionary, so the "Browse" key is missing. The view's Rule
            // must be null while the first property still falls back, bound to a.txt, None, a.txt.
            object view = Create(type, CatalogArguments, project, catalogs, "Browse", "a.txt", "None", "a.txt");

            Assert.Null(RuleOf(view));
            Host.FromFallback(project, Read(view), PropertyName(type), SchemaName(type), bound);
        }

        [Theory]
        [MemberData(nameof(RuleClasses))]
        public void TheRuleOnlyConstructorHasNoFallback(Type type)
        {
            var project = new ConfiguredProject();
            var bound = new ProjectPropertiesContext(false, "a.txt", "None", "a.txt");
            IRule defining = Host.Catalogs(project, "File", SchemaName(type), PropertyName(type))["File"]
                .BindToContext(SchemaName(type), "a.txt", "None", "a.txt");
            // A second definition of the same schema with no properties, registered under "Other"
            // so that it sits in its own catalog apart from the defining one.
            IRule lacking = Host.Catalogs(project, "Other", SchemaName(type))["Other"]
                .BindToContext(SchemaName(type), "a.txt", "None", "a.txt");

            // Casting null to IRule makes params build a one-element array holding null instead of
            // passing a null array. With the rule-only constructor there is no fallback: a null
            // rule, or one lacking the property, reads as null.
            Assert.Null(Read(Create(type, new[] { typeof(IRule) }, (IRule)null)));
            Assert.Null(Read(Create(type, new[] { typeof(IRule) }, lacking)));
            Host.FromProject(Read(Create(type, new[] { typeof(IRule) }, defining)), PropertyName(type), SchemaName(type), bound);
        }

        [Theory]
        [MemberData(nameof(RuleClasses))]
        public void TheRuleAndProjectConstructorNeedsBothAndBindsTheFallbackToTheRule(Type type)
        {
            var project = new ConfiguredProject();
            var bound = new ProjectPropertiesContext(false, "a.txt", "None", "a.txt");
            IRule lacking = Host.Catalogs(project, "File", SchemaName(type))["File"]
                .BindToContext(SchemaName(type), "a.txt", "None", "a.txt");
            var arguments = new[] { typeof(IRule), typeof(ConfiguredProject) };

            // Each null argument must raise ArgumentNullException naming that parameter. With both
            // given, the lacking rule's property falls back, bound to that rule's file and item.
            Assert.Equal("rule", Assert.Throws<ArgumentNullException>(() => Create(type, arguments, null, project)).ParamName);
            Assert.Equal("configuredProject", Assert.Throws<ArgumentNullException>(() => Create(type, arguments, lacking, null)).ParamName);
            Host.FromFallback(project, Read(Create(type, arguments, lacking, project)), PropertyName(type), SchemaName(type), bound);
        }

        [Theory]
        [MemberData(nameof(RuleClasses))]
        public void TheCatalogConstructorNeedsAProject(Type type)
        {
            var catalogs = Host.Catalogs(new ConfiguredProject(), "File", SchemaName(type), PropertyName(type));

            var error = Assert.Throws<ArgumentNullException>(
                () => Create(type, CatalogArguments, null, catalogs, "File", "a.txt", "None", "a.txt"));
            Assert.Equal("configuredProject", error.ParamName);
        }

        [Theory]
        [MemberData(nameof(RuleClasses))]
        public void TheContextConstructorBindsAProjectFileWithNoFile(Type type)
        {
            var project = new ConfiguredProject();
            var catalogs = Host.Catalogs(project, "File", SchemaName(type), PropertyName(type));
            var arguments = new[] { CatalogArguments[0], CatalogArguments[1], typeof(string), typeof(IProjectPropertiesContext) };
            var projectFile = new ProjectPropertiesContext(true, "app.proj", "Project", "app.proj");
            var item = new ProjectPropertiesContext(false, "a.txt", "None", "a.txt");

            // For a project-file context the binding drops the file but keeps item type and item
            // name, so app.proj/Project/app.proj becomes null/Project/app.proj. An item context is
            // bound with all three unchanged.
            Host.BoundTo(new ProjectPropertiesContext(true, null, "Project", "app.proj"), RuleOf(Create(type, arguments, project, catalogs, "File", projectFile)));
            Host.BoundTo(item, RuleOf(Create(type, arguments, project, catalogs, "File", item)));
        }

        [Theory]
        [MemberData(nameof(RuleClasses))]
        public void TheProjectConstructorBindsTheProjectContextWithNoFileOrItem(Type type)
        {
            var project = new ConfiguredProject();
            var projectLevel = new ProjectPropertiesContext(true, null, null, null);
            // Registering no properties forces the first property to fall back. The view's own
            // rule must still be found under "Project" and bound with null file, item type and
            // item name.
            var catalogs = Host.Catalogs(project, "Project", SchemaName(type));
            var arguments = new[] { CatalogArguments[0], CatalogArguments[1] };

            object view = Create(type, arguments, project, catalogs);

            Host.BoundTo(projectLevel, RuleOf(view));
            Host.FromFallback(project, Read(view), PropertyName(type), SchemaName(type), projectLevel);
        }

        private static string SchemaName(Type type)
        {
            return (string)type.GetField("SchemaName", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        }

        /// <summary>
        /// Returns the first non-public static field whose name ends in "Property". Its value is
        /// the property name, and its name less the suffix is the getter name.
        /// </summary>
        private static FieldInfo FirstPropertyConstant(Type type)
        {
            return type.GetFields(BindingFlags.Static | BindingFlags.NonPublic).First(field => field.Name.EndsWith("Property"));
        }

        private static string PropertyName(Type type)
        {
            return (string)FirstPropertyConstant(type).GetValue(null);
        }

        /// <summary>
        /// Looks up a non-public instance constructor with exactly these parameter types. It
        /// rethrows the inner exception of a TargetInvocationException, so Assert.Throws sees the
        /// constructor's own ArgumentNullException.
        /// </summary>
        private static object Create(Type type, Type[] parameters, params object[] arguments)
        {
            try
            {
                return type.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, parameters, null).Invoke(arguments);
            }
            catch (TargetInvocationException error)
            {
                throw error.InnerException;
            }
        }

        private static IRule RuleOf(object view)
        {
            return (IRule)view.GetType().GetProperty("Rule").GetValue(view);
        }

        private static IEvaluatedProperty Read(object view)
        {
            string constant = FirstPropertyConstant(view.GetType()).Name;
            // Strips the 8-character suffix: a field named LinkProperty, 12 characters long, gives
            // the getter Link.
            string getter = constant.Substring(0, constant.Length - "Property".Length);
            return (IEvaluatedProperty)view.GetType().GetProperty(getter, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(view);
        }
    }
}
