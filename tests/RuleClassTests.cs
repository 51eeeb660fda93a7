/*
 * Checks each of the eleven rule classes on its own. A fresh project registers that class's rule
 * defining one property (two for None), and the class is built through its catalog, context or
 * project constructor. Every typed property is then asserted to come either from that rule or from
 * a fallback, bound to the file and item the constructor was given. Only the dictionary returned
 * by Host.Catalogs is passed, so each class sees just the one context registered for it.
 */
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.Properties;
using Xunit;

namespace VisualStudioNativeProj.Tests
{
    /// <summary>
    /// One test a rule class: each typed property comes from the project's own rule where that rule
    /// defines it, and from the embedded fallback rule, bound to the same file and item, where not.
    /// </summary>
    public class RuleClassTests
    {
        /// <summary>
        /// The binding expected from the project-only constructors. BoundTo ignores the true flag,
        /// so these rules must carry null file, item type and item name.
        /// </summary>
        private static readonly IProjectPropertiesContext ProjectLevel = new ProjectPropertiesContext(true, null, null, null);

        [Fact]
        public void CCompile()
        {
            var project = new ConfiguredProject();
            // The expected binding mirrors the last three constructor arguments; the first string,
            // "File", only picks the catalog from the dictionary.
            var bound = new ProjectPropertiesContext(false, "main.c", "CCompile", "main.c");
            var view = new CCompile(project, Host.Catalogs(project, "File", "CCompile", "Link"), "File", "main.c", "CCompile", "main.c");

            Host.FromProject(view.Link, "Link", "CCompile", bound);
            Host.FromFallback(project, view.Visible, "Visible", "CCompile", bound);
            Host.FromFallback(project, view.DependentUpon, "DependentUpon", "CCompile", bound);
            Host.FromFallback(project, view.SubType, "SubType", "CCompile", bound);
        }

        [Fact]
        public void CppCompile()
        {
            var project = new ConfiguredProject();
            var bound = new ProjectPropertiesContext(false, "main.cpp", "CppCompile", "main.cpp");
            // The context overload is given the expected ProjectPropertiesContext itself; its
            // isProjectFile is false, so the file is kept in the binding.
            var view = new CppCompile(project, Host.Catalogs(project, "File", "CppCompile", "SubType"), "File", bound);

            Host.FromFallback(project, view.Visible, "Visible", "CppCompile", bound);
            Host.FromFallback(project, view.DependentUpon, "DependentUpon", "CppCompile", bound);
            Host.FromFallback(project, view.Link, "Link", "CppCompile", bound);
            Host.FromProject(view.SubType, "SubType", "CppCompile", bound);
        }

        [Fact]
        public void PublishPartGenerated()
        {
            var project = new ConfiguredProject();
            var bound = new ProjectPropertiesContext(false, "part.xml", "PublishPartGenerated", "part.xml");
            // Visible, expected from fallback in the two tests above, is registered here and so
            // must come from the project's rule.
            var catalogs = Host.Catalogs(project, "File", "PublishPartGenerated", "Visible");
            var view = new PublishPartGenerated(project, catalogs, "File", "part.xml", "PublishPartGenerated", "part.xml");

            Host.FromProject(view.Visible, "Visible", "PublishPartGenerated", bound);
            Host.FromFallback(project, view.DependentUpon, "DependentUpon", "PublishPartGenerated", bound);
            Host.FromFallback(project, view.Link, "Link", "PublishPartGenerated", bound);
            Host.FromFallback(project, view.SubType, "SubType", "PublishPartGenerated", bound);
        }

        [Fact]
        public void Script()
        {
            var project = new ConfiguredProject();
            var bound = new ProjectPropertiesContext(false, "build.js", "Script", "build.js");
            var view = new Script(project, Host.Catalogs(project, "File", "Script", "DependentUpon"), "File", bound);

            Host.FromFallback(project, view.Visible, "Visible", "Script", bound);
            Host.FromProject(view.DependentUpon, "DependentUpon", "Script", bound);
            Host.FromFallback(project, view.Link, "Link", "Script", bound);
            Host.FromFallback(project, view.SubType, "SubType", "Script", bound);
        }

        [Fact]
        public void None()
        {
            var project = new ConfiguredProject();
            var bound = new ProjectPropertiesContext(false, "readme.txt", "None", "readme.txt");
            // None registers two properties, so both Identity and FullPath are expected from the
            // project's rule and the remaining three from fallback.
            var catalogs = Host.Catalogs(project, "File", "None", "Identity", "FullPath");
            var view = new None(project, catalogs, "File", "readme.txt", "None", "readme.txt");

            Host.FromProject(view.Identity, "Identity", "None", bound);
            Host.FromProject(view.FullPath, "FullPath", "None", bound);
            Host.FromFallback(project, view.Visible, "Visible", "None", bound);
            Host.FromFallback(project, view.DependentUpon, "DependentUpon", "None", bound);
            Host.FromFallback(project, view.Link, "Link", "None", bound);
        }

        [Fact]
        public void Folder()
        {
            var project = new ConfiguredProject();
            var bound = new ProjectPropertiesContext(false, "docs", "Folder", "docs");
            var view = new Folder(project, Host.Catalogs(project, "File", "Folder", "FolderName"), "File", bound);

            // Identity and FullPath fall back here because only FolderName is registered, while in
            // the None test the same names come from the project's rule.
            Host.FromFallback(project, view.Identity, "Identity", "Folder", bound);
            Host.FromFallback(project, view.FullPath, "FullPath", "Folder", bound);
            Host.FromProject(view.FolderName, "FolderName", "Folder", bound);
        }

        [Fact]
        public void ConfigurationGeneral()
        {
            var project = new ConfiguredProject();
            // The project-only constructor takes no context string; the rule is registered under
            // "Project", and every property is expected bound at project level.
            var view = new ConfigurationGeneral(project, Host.Catalogs(project, "Project", "ConfigurationGeneral", "ProjectGuid"));

            Host.FromFallback(project, view.StartItem, "StartItem", "ConfigurationGeneral", ProjectLevel);
            Host.FromProject(view.ProjectGuid, "ProjectGuid", "ConfigurationGeneral", ProjectLevel);
            Host.FromFallback(project, view.ShowAllFiles, "ShowAllFiles", "ConfigurationGeneral", ProjectLevel);
            Host.FromFallback(project, view.AutoRefresh, "AutoRefresh", "ConfigurationGeneral", ProjectLevel);
        }

        [Fact]
        public void ConfigurationGeneralFile()
        {
            var project = new ConfiguredProject();
            // The item type is CCompile while the schema is ConfigurationGeneralFile: the binding
            // takes the item type from the constructor argument.
            var bound = new ProjectPropertiesContext(false, "main.c", "CCompile", "main.c");
            var catalogs = Host.Catalogs(project, "File", "ConfigurationGeneralFile", "{ItemType}");
            var view = new ConfigurationGeneralFile(project, catalogs, "File", "main.c", "CCompile", "main.c");

            // The typed property ItemType is expected under the literal name "{ItemType}", the
            // name the rule was registered with.
            Host.FromProject(view.ItemType, "{ItemType}", "ConfigurationGeneralFile", bound);
            Host.FromFallback(project, view.DependentUpon, "DependentUpon", "ConfigurationGeneralFile", bound);
            Host.FromFallback(project, view.Visible, "Visible", "ConfigurationGeneralFile", bound);
            Host.FromFallback(project, view.Link, "Link", "ConfigurationGeneralFile", bound);
        }

        [Fact]
        public void ConfigurationGeneralBrowseObject()
        {
            var project = new ConfiguredProject();
            var bound = new ProjectPropertiesContext(false, "main.c", "CCompile", "main.c");
            // The context key is "BrowseObject" rather than "File"; the constructor gets the same
            // string, so its lookup finds the registered catalog.
            var catalogs = Host.Catalogs(project, "BrowseObject", "ConfigurationGeneralBrowseObject", "FileName");
            var view = new ConfigurationGeneralBrowseObject(project, catalogs, "BrowseObject", bound);

            Host.FromProject(view.FileName, "FileName", "ConfigurationGeneralBrowseObject", bound);
            Host.FromFallback(project, view.FullPath, "FullPath", "ConfigurationGeneralBrowseObject", bound);
        }

        [Fact]
        public void DebuggerGeneralProperties()
        {
            var project = new ConfiguredProject();
            var view = new DebuggerGeneralProperties(project, Host.Catalogs(project, "Project", "DebuggerGeneralProperties", "SymbolsPath"));

            Host.FromProject(view.SymbolsPath, "SymbolsPath", "DebuggerGeneralProperties", ProjectLevel);
            Host.FromFallback(project, view.DebuggerFlavor, "DebuggerFlavor", "DebuggerGeneralProperties", ProjectLevel);
            Host.FromFallback(project, view.ImageClrType, "ImageClrType", "DebuggerGeneralProperties", ProjectLevel);
        }

        [Fact]
        public void ScriptDebugger()
        {
            var project = new ConfiguredProject();
            // Unlike the example program, this test registers RunCommand, so only the other two
            // properties are expected to fall back.
            var view = new ScriptDebugger(project, Host.Catalogs(project, "Project", "ScriptDebugger", "RunCommand"));

            Host.FromProject(view.RunCommand, "RunCommand", "ScriptDebugger", ProjectLevel);
            Host.FromFallback(project, view.RunCommandArguments, "RunCommandArguments", "ScriptDebugger", ProjectLevel);
            Host.FromFallback(project, view.RunWorkingDirectory, "RunWorkingDirectory", "ScriptDebugger", ProjectLevel);
        }
    }
}
