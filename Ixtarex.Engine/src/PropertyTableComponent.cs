/*
 * Binds a component to one table of a spreadsheet-backed Database. DatabasePath loads the
 * database, and Table selects a table by name. RefreshTable turns each column field of the table
 * into property references on this component. ApplyPropertiesFromRow then converts each value of a
 * row and writes it into those properties, raising OnPropertyApplied for each one. Once the
 * component is created it listens for TablesLoaded and refreshes when the tables reload;
 * OnTableRefreshed lets subclasses react after a successful refresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    [Component("Property Table", true)]
    public class PropertyTableComponent : Component
    {
        public delegate void PropertyApplied(PropertyReference property, object value);

        /// <summary>
        /// Raised after each property is set successfully, with the converted value.
        /// </summary>
        public event PropertyApplied OnPropertyApplied;

        private string databasePath;
        private Database database;

        [FileName("Excel Sheet", "*.xls;*.xlsx")]
        public string DatabasePath
        {
            get { return databasePath; }
            set
            {
                databasePath = value;
                // An empty or null path is stored, but the current Database is left unchanged.
                if (string.IsNullOrEmpty(databasePath))
                    return;

                Database = Database.GetDatabase(value);
            }
        }

        [DoNotSerialize, Browsable(false), PassCheckSum]
        public Database Database
        {
            get { return database; }
            set
            {
                // Assigning the same database does nothing, so there is no refresh and no
                // resubscription.
                if (database != value)
                {
                    // Before creation only the field is set, and OnCreate adds the TablesLoaded
                    // subscription later, so the handler is never attached twice.
                    if (Created)
                    {
                        if (database != null)
                            database.TablesLoaded -= database_TablesLoaded;

                        if (value != null)
                            value.TablesLoaded += database_TablesLoaded;
                    }

                    database = value;
                    RefreshTable();
                }
            }
        }

        void database_TablesLoaded(object sender, EventArgs e)
        {
            RefreshTable();
        }

        protected override void OnCreate()
        {
            if (database != null)
                database.TablesLoaded += database_TablesLoaded;
        }

        protected override void OnDestroy()
        {
            if (database != null)
                database.TablesLoaded -= database_TablesLoaded;
        }
        
        /// <summary>
        /// Null when there is no database, no table name, or the name is not in the database.
        /// </summary>
        protected Database.Table table;
        
        private string tableName;
        
        [Choice("Table_Values")]
        public string Table
        {
            get { return tableName; }
            set
            {
                if (tableName != value)
                {
                    tableName = value;
                    RefreshTable();
                }
            }
        }

        [DoNotSerialize, PassCheckSum]
        public Dictionary<string, string> Table_Values
        {
            get
            {
                Dictionary<string, string> tables = new Dictionary<string, string>();
                if (database != null)
                {
                    // With a database, "(None)" maps to "", and choosing it makes RefreshTable
                    // stop early; the real names follow in sorted order. Without a database the
                    // dictionary is empty.
                    tables["(None)"] = "";
                    foreach (string tableName in database.Tables.Keys.OrderBy((x) => x))
                        tables[tableName] = tableName;
                }
                return tables;
            }
        }

        /// <summary>
        /// Runs before a derived constructor, such as AdsComponent's, sets the path and the table.
        /// </summary>
        public PropertyTableComponent()
        {
            Database = Database.GetDatabase(DatabasePath);
            RefreshTable();
        }

        public override void OnStart()
        {
            // Fetches the database again from a set path, then refreshes even if the database did
            // not change.
            if (!string.IsNullOrEmpty(DatabasePath))
                Database = Database.GetDatabase(DatabasePath);
            RefreshTable();
        }

        private void RefreshTable()
        {
            // Both are cleared first, so an early return leaves no references from an earlier
            // table.
            table = null;
            propertyReferences = null;
            if (database == null || string.IsNullOrEmpty(tableName))
                return;

            // validate table
            if (!database.Tables.TryGetValue(tableName, out table))
                return;

            string[] fields = table.Fields;
            // Entry i holds the references for field i, which is how ApplyPropertiesFromRow pairs
            // them with row[i].
            propertyReferences = new IEnumerable<PropertyReference>[fields.Length];
            for (int i = 0; i < fields.Length; i++)
            {
                propertyReferences[i] = CreatePropertyReferences(fields[i]);
            }

            OnTableRefreshed();
        }

        IEnumerable<PropertyReference>[] propertyReferences;

        protected virtual void OnTableRefreshed() { }
        
        /// <summary>
        /// The row has to be in the table's field order. With no row, or no resolved table, nothing
        /// happens.
        /// </summary>
        public void ApplyPropertiesFromRow(object[] row)
        {
            if (row == null || propertyReferences == null)
                return;

            for (int i = 0; i < propertyReferences.Length; i++)
            {
                foreach (PropertyReference propertyReference in propertyReferences[i])
                {
                    object columnValue = row[i];
                    // A null or unresolved reference is skipped, and the other references of the
                    // same column are still applied.
                    if(propertyReference == null || !propertyReference.IsResolved)
                    {
                        continue;
                    }

                    object convertedValue = null;
                    // The column value is converted to the property's own type; if it cannot be
                    // converted, that property is skipped.
                    if (!Database.TryConvert(propertyReference.PropertyType, columnValue, ref convertedValue))
                    {
                        continue;
                    }

                    // An exception from SetValue or from a handler is caught and ignored, and the
                    // loop moves on to the next reference.
                    try
                    {
                        propertyReference.SetValue(convertedValue);
                        if (OnPropertyApplied != null)
                            OnPropertyApplied(propertyReference, convertedValue);
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
