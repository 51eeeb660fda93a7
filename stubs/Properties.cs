// Stand-in for Visual Studio's project system: catalogs of rule definitions, rules bound to a file
// or item, and the properties such a rule defines. Property values are not evaluated.
using System.Collections.Generic;
using System.Linq;

using Microsoft.Build.Framework.XamlTypes;

namespace Microsoft.VisualStudio.ProjectSystem.Properties
{
    public interface IPropertyPagesCatalog
    {
        IRule BindToContext(string schemaName, string file, string itemType, string itemName);
    }

    public interface IRule
    {
        string Name { get; }

        string File { get; }

        string ItemType { get; }

        string ItemName { get; }

        object GetProperty(string propertyName);
    }

    public interface IEvaluatedProperty
    {
        string Name { get; }

        IRule Rule { get; }
    }

    public interface IProjectPropertiesContext
    {
        bool IsProjectFile { get; }

        string File { get; }

        string ItemType { get; }

        string ItemName { get; }
    }

    public class ProjectPropertiesContext : IProjectPropertiesContext
    {
        public ProjectPropertiesContext(bool isProjectFile, string file, string itemType, string itemName)
        {
            IsProjectFile = isProjectFile;
            File = file;
            ItemType = itemType;
            ItemName = itemName;
        }

        public bool IsProjectFile { get; }

        public string File { get; }

        public string ItemType { get; }

        public string ItemName { get; }
    }

    internal class PropertyPagesCatalog : IPropertyPagesCatalog
    {
        private readonly Dictionary<string, Rule> rules = new Dictionary<string, Rule>();

        // A rule registered again under its name replaces the earlier definition.
        internal void Add(Rule rule)
        {
            rules[rule.Name] = rule;
        }

        public IRule BindToContext(string schemaName, string file, string itemType, string itemName)
        {
            Rule schema;
            if (!rules.TryGetValue(schemaName, out schema))
            {
                return null;
            }

            return new BoundRule(schema, file, itemType, itemName);
        }
    }

    internal class BoundRule : IRule
    {
        private readonly Rule schema;

        internal BoundRule(Rule schema, string file, string itemType, string itemName)
        {
            this.schema = schema;
            File = file;
            ItemType = itemType;
            ItemName = itemName;
        }

        public string Name
        {
            get { return schema.Name; }
        }

        public string File { get; }

        public string ItemType { get; }

        public string ItemName { get; }

        public object GetProperty(string propertyName)
        {
            BaseProperty definition = schema.Properties.FirstOrDefault(p => p.Name == propertyName);
            return definition == null ? null : new EvaluatedProperty(definition.Name, this);
        }
    }

    internal class EvaluatedProperty : IEvaluatedProperty
    {
        internal EvaluatedProperty(string name, IRule rule)
        {
            Name = name;
            Rule = rule;
        }

        public string Name { get; }

        public IRule Rule { get; }
    }
}
