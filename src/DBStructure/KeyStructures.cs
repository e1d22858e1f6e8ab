namespace DBStructure
{
    /// <summary>
    /// Represents the information about an index
    /// </summary>
    public class IndexStructure
    {
        /// <param name="expression">Index columns joined by ';'</param>
        public IndexStructure(string name, bool primary, string expression, string filter,
            bool unique, bool clustered, bool ascending, bool partial)
        {
            Name = name;
            Primary = primary;
            Expression = expression;
            Filter = filter;
            Unique = unique;
            Clustered = clustered;
            Ascending = ascending;
            Partial = partial;
        }

        public string Name { get; private set; }
        public bool Primary { get; private set; }
        public string Expression { get; private set; }
        public string Filter { get; private set; }
        public bool Unique { get; private set; }
        public bool Clustered { get; private set; }
        public bool Ascending { get; private set; }
        public bool Partial { get; private set; }
    }

    /// <summary>
    /// Represents the information about a foreign key
    /// </summary>
    public class ForeignKeyStructure
    {
        /// <param name="indexName">Key columns joined by ';'</param>
        /// <param name="onDelete">1 for cascade, 0 for no action</param>
        /// <param name="onUpdate">1 for cascade, 0 for no action</param>
        public ForeignKeyStructure(string name, string primaryTable, string foreignTable,
            string indexName, int onDelete, int onUpdate)
        {
            Name = name;
            PrimaryTable = primaryTable;
            ForeignTable = foreignTable;
            IndexName = indexName;
            OnDelete = onDelete;
            OnUpdate = onUpdate;
            Checked = true;
        }

        public string Name { get; private set; }
        public string PrimaryTable { get; private set; }
        public string ForeignTable { get; private set; }
        public string IndexName { get; private set; }
        public int OnDelete { get; private set; }
        public int OnUpdate { get; private set; }
        public bool Checked { get; set; }
    }

    /// <summary>
    /// Represents the information about a check constraint
    /// </summary>
    public class ConstraintStructure
    {
        public ConstraintStructure(string name, string expression, string description)
        {
            Name = name;
            Expression = expression;
            Description = description;
        }

        public string Name { get; private set; }
        public string Expression { get; private set; }
        public string Description { get; private set; }
    }
}
