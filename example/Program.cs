/*
 * Builds one in-memory project, gives ten of the eleven rule classes a rule of the project's own
 * that defines only one or two of their properties, then constructs every class. For each typed
 * property it prints whether the property resolved to that rule or to a fallback, and what file
 * and item it is bound to. The catalog dictionary handed to each class holds the same per-context
 * catalogs that Register fills through the project's services. Most classes look their rule up by
 * a context key; the browse object takes a rule bound by hand.
 */
using System;
using System.Collections.Immutable;

using Microsoft.Build.Framework.XamlTypes;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.Properties;

namespace VisualStudioNativeProj.Example
{
    /// <summary>
    /// Does the host's part for a small project: registers the project's own rules, each defining
    /// only some of its schema's properties, and prints where each typed property of the eleven rule
    /// classes comes from.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            var project = new ConfiguredProject();
            // File-level schemas go into the "File" context and project-level ones into "Project".
            // SharedRuleTests shows that a class given a context key missing from the dictionary
            // gets no rule and falls back for every property.
            Register(project, "File", CCompile.SchemaName, "Link");
            Register(project, "File", CppCompile.SchemaName, "SubType");
            Register(project, "File", PublishPartGenerated.SchemaName, "Visible");
            Register(project, "File", Script.SchemaName, "DependentUpon");
            Register(project, "File", None.SchemaName, "Identity", "FullPath");
            Register(project, "File", Folder.SchemaName, "FolderName");
            Register(project, "File", ConfigurationGeneralFile.SchemaName, "{ItemType}");
            Register(project, "File", ConfigurationGeneralBrowseObject.SchemaName, "FileName");
            Register(project, "Project", ConfigurationGeneral.SchemaName, "ProjectGuid");
            Register(project, "Project", DebuggerGeneralProperties.SchemaName, "SymbolsPath");

            // The project has no ScriptDebugger rule of its own, so all of that class falls back.
            var catalogs = ImmutableDictionary<string, IPropertyPagesCatalog>.Empty
                .Add("File", project.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("File"))
                .Add("Project", project.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("Project"));

            // The arguments after the catalogs are context key, file, item type and item name.
            // Only Link is in the registered CCompile rule, so Link prints as the project's own
            // and the other three as fallback, all bound to main.c, CCompile, main.c.
            var cCompile = new CCompile(project, catalogs, "File", "main.c", "CCompile", "main.c");
            Print(CCompile.SchemaName, cCompile.Visible, cCompile.DependentUpon, cCompile.Link, cCompile.SubType);

            var utilCpp = new ProjectPropertiesContext(false, "util.cpp", "CppCompile", "util.cpp");
            var cppCompile = new CppCompile(project, catalogs, "File", utilCpp);
            Print(CppCompile.SchemaName, cppCompile.Visible, cppCompile.DependentUpon, cppCompile.Link, cppCompile.SubType);

            var part = new PublishPartGenerated(project, catalogs, "File", "part.xml", "PublishPartGenerated", "part.xml");
            Print(PublishPartGenerated.SchemaName, part.Visible, part.DependentUpon, part.Link, part.SubType);

            var script = new Script(project, catalogs, "File", "build.js", "Script", "build.js");
            Print(Script.SchemaName, script.Visible, script.DependentUpon, script.Link, script.SubType);

            var none = new None(project, catalogs, "File", "readme.txt", "None", "readme.txt");
            Print(None.SchemaName, none.Identity, none.FullPath, none.Visible, none.DependentUpon, none.Link);

            var folder = new Folder(project, catalogs, "File", "docs", "Folder", "docs");
            Print(Folder.SchemaName, folder.Identity, folder.FullPath, folder.FolderName);

            // Bound to a CCompile item: the printed item type comes from this argument, not from
            // the schema name.
            var file = new ConfigurationGeneralFile(project, catalogs, "File", "main.c", "CCompile", "main.c");
            Print(ConfigurationGeneralFile.SchemaName, file.ItemType, file.DependentUpon, file.Visible, file.Link);

            // The ConfigurationGeneralBrowseObject schema was registered under "File", so this
            // bind gives a rule rather than null, which the rule-and-project constructor requires.
            // FullPath is not in that rule and falls back, bound to the same main.c item.
            IRule browseRule = catalogs["File"].BindToContext(ConfigurationGeneralBrowseObject.SchemaName, "main.c", "CCompile", "main.c");
            var browse = new ConfigurationGeneralBrowseObject(browseRule, project);
            Print(ConfigurationGeneralBrowseObject.SchemaName, browse.FileName, browse.FullPath);

            // Project-level classes are bound with no file or item, so their lines print
            // "(project)" and "-" for the binding.
            var general = new ConfigurationGeneral(project, catalogs);
            Print(ConfigurationGeneral.SchemaName, general.StartItem, general.ProjectGuid, general.ShowAllFiles, general.AutoRefresh);

            var debugger = new DebuggerGeneralProperties(project, catalogs);
            Print(DebuggerGeneralProperties.SchemaName, debugger.SymbolsPath, debugger.DebuggerFlavor, debugger.ImageClrType);

            var scriptDebugger = new ScriptDebugger(project, catalogs);
            Print(ScriptDebugger.SchemaName, scriptDebugger.RunCommand, scriptDebugger.RunCommandArguments, scriptDebugger.RunWorkingDirectory);
        }

        /// <summary>
        /// Registers, in the given context of the project's services, a rule named after the schema
        /// whose only content is one StringProperty per given name.
        /// </summary>
        private static void Register(ConfiguredProject project, string context, string schemaName, params string[] properties)
        {
            var rule = new Rule { Name = schemaName };
            foreach (string property in properties)
            {
                rule.Properties.Add(new StringProperty { Name = property });
            }

            project.Services.AdditionalRuleDefinitions.AddRuleDefinition(rule, context);
        }

        /// <summary>
        /// Each property must be non-null, since its Rule is read directly, and a rule counts as
        /// the project's own only when its name equals the schema name. For CCompile's Link this
        /// prints "CCompile.Link: project's own rule, bound to file main.c, item CCompile main.c".
        /// </summary>
        private static void Print(string schemaName, params IEvaluatedProperty[] properties)
        {
            foreach (IEvaluatedProperty property in properties)
            {
                IRule rule = property.Rule;
                Console.WriteLine(
                    "{0}.{1}: {2} rule, bound to file {3}, item {4} {5}",
                    schemaName,
                    property.Name,
                    rule.Name == schemaName ? "project's own" : "fallback",
                    rule.File ?? "(project)",
                    rule.ItemType ?? "-",
                    rule.ItemName ?? "-");
            }
        }
    }
}
