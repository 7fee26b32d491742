/*
 * Checks the PhotoManager entity model against the entity classes and against the database. The
 * first test loads the conceptual, store and mapping files embedded in the program assembly. It
 * has Entity Framework generate its views to bring out mapping errors, and compares each entity
 * type's members, primitive types and nullability with the matching class. The second test
 * creates, upgrades and cleans up a catalogue file with CreateDB, then checks that each table of
 * the store model has exactly that model's columns, in the same order.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Mapping;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using CyvaRia.Tests;
using Xunit;

namespace PhotoManager.Tests
{
    public class CatalogueModelTests
    {
        private static readonly Assembly Program = typeof(PhotoManagerEntities).Assembly;
        private static readonly Type[] Entities = { typeof(Camera), typeof(Directory), typeof(Face), typeof(File), typeof(Lens), typeof(Tag) };

        /// <summary>
        /// Each call opens a new resource stream because an XmlReader reads forward only once; the
        /// array form is what the item collection constructors take.
        /// </summary>
        private static XmlReader[] Read(string name) => new[] { XmlReader.Create(Program.GetManifestResourceStream(name)) };

        [Fact]
        public void MappingFilesLoadAndMapEveryEntityClass()
        {
            var conceptual = new EdmItemCollection(Read("PhotoManager.csdl"));
            var store = new StoreItemCollection(Read("PhotoManager.ssdl"));
            var mapping = new StorageMappingItemCollection(conceptual, store, Read("PhotoManager.msl"));
            var errors = new List<EdmSchemaError>();
            // GenerateViews checks the mapping against both models and collects problems in
            // errors, so an empty list means the three files agree.
            mapping.GenerateViews(errors);
            Assert.Empty(errors);

            foreach (Type type in Entities)
            {
                var entity = conceptual.GetItem<EntityType>("PhotoManagerModel." + type.Name);
                // Members include navigation properties, so every public property of the class
                // must appear in the model and the other way round.
                Assert.Equal(type.GetProperties().Select(p => p.Name).OrderBy(x => x), entity.Members.Select(m => m.Name).OrderBy(x => x));
                foreach (EdmProperty property in entity.Properties)
                {
                    Type clr = type.GetProperty(property.Name).PropertyType;
                    Assert.Equal(Nullable.GetUnderlyingType(clr) ?? clr, property.PrimitiveType.ClrEquivalentType);
                    // Only value types are checked for nullability: a Nullable<T> property must be
                    // nullable in the model and a plain one must not; reference types like string
                    // are skipped.
                    if (clr.IsValueType) Assert.True(property.Nullable == (Nullable.GetUnderlyingType(clr) != null), $"{type.Name}.{property.Name}");
                }
                foreach (NavigationProperty navigation in entity.NavigationProperties)
                {
                    Type clr = type.GetProperty(navigation.Name).PropertyType;
                    // A generic collection property is compared by its element type, so a
                    // collection of Tag must end at the Tag entity.
                    Assert.Equal(navigation.ToEndMember.GetEntityType().Name, (clr.IsGenericType ? clr.GetGenericArguments()[0] : clr).Name);
                }
            }
        }

        [SqliteFact]
        public void CatalogueIsCreatedUpgradedAndCleanedUpWithTheStoreModelsTables()
        {
            // Nothing here creates the new folder, so CreateDB.Create is expected to make it along
            // with the file.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "PhotoManager.db");
            CreateDB.Create(path);
            CreateDB.Upgrade(path);
            CreateDB.Cleanup(path, true);

            var store = new StoreItemCollection(Read("PhotoManager.ssdl"));
            using (var conn = new SQLiteConnection("Data Source=" + path))
            {
                conn.Open();
                var tables = store.GetItems<EntityContainer>().Single().BaseEntitySets.OfType<EntitySet>().ToList();
                // The store model holds eight entity sets, against six entity classes.
                Assert.Equal(8, tables.Count);
                foreach (EntitySet table in tables)
                {
                    var columns = new List<string>();
                    using (var cmd = new SQLiteCommand("select name from pragma_table_info(@table)", conn))
                    {
                        cmd.Parameters.AddWithValue("@table", table.Name);
                        using (var reader = cmd.ExecuteReader())
                            while (reader.Read())
                                columns.Add(reader.GetString(0));
                    }
                    Assert.Equal(columns, table.ElementType.Properties.Select(p => p.Name));
                }
            }
        }
    }
}
