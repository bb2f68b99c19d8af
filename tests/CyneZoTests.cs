/*
 * xUnit tests that run the CyneZo and MqUtilsNET data classes against test databases, in-memory
 * DataTables and temporary files, and compare results by value. The choice-table tests share one
 * ChoiceStores instance, because xUnit builds a class fixture once for all tests of that class. A
 * row, column or table that one test adds therefore stays for the tests that run after it. The
 * other classes build their own data: a separate database, tables from People, and temporary files
 * that finally blocks delete. The SQL builders and the rewriter are checked by exact text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using CyneZo;
using MqUtilsNET;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A definitions store with two fields (tblDtsFields rows 101 Status, a choice field on
    /// tblStatus, and 102 Title) and an empty users store.
    /// </summary>
    public sealed class ChoiceStores : IDisposable
    {
        /// <summary>
        /// The other tests expect this script to give tblDtsFields rows 101 and 102 with nProjectID
        /// 1, and a tblDtsFieldValueTables that has a tDependentTable column.
        /// </summary>
        public readonly TestDatabase Def = new TestDatabase("MqCenDef", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "TestFields.sql"));
        public readonly TestDatabase Users = new TestDatabase();
        public readonly VNDataStoreCollection Stores = new VNDataStoreCollection();

        public ChoiceStores()
        {
            // Both stores are in the collection before CreateAndRegister runs. The first test
            // shows that the registration row lands in Def, the store that DSType cenDef names.
            Stores.Add(VNDataStore.DataStoreType.cenDef, Def.Store);
            Stores.Add(VNDataStore.DataStoreType.cenUsers, Users.Store);
            // The tests expect the defaults to get choice IDs in list order, so Open is 1 and
            // Closed is 2.
            ChoiceTable.CreateAndRegister(new ChoiceTableDef
            {
                ID = 1, SourceTableName = "tblStatus", DSType = VNDataStore.DataStoreType.cenDef, Caption = "Status",
                DefaultChoices = new[] { "Open", "Closed" }
            }, Stores);
        }

        /// <summary>
        /// Each call builds a new FieldCollection read from Def, so a test never reuses one that
        /// another test has already loaded.
        /// </summary>
        public FieldCollection Fields()
        {
            return new FieldCollection(Def.Store, Stores, 1);
        }

        public void Dispose()
        {
            // xUnit calls this once, after the last test of the class.
            Def.Dispose();
            Users.Dispose();
        }
    }

    public class ChoiceTableTests : IClassFixture<ChoiceStores>
    {
        private readonly ChoiceStores _db;

        public ChoiceTableTests(ChoiceStores db)
        {
            _db = db;
        }

        [Fact]
        public void ChoiceTable_FindsListOfField_LooksUpAddsAndUpdates()
        {
            // CreateAndRegister made the table, registered it and filled it with its defaults.
            Assert.Equal("Status", _db.Def.Store.ExecuteScalar("SELECT tCaption FROM tblDtsFieldValueTables WHERE tSourceTableName = 'tblStatus'"));

            // Field 101 reaches tblStatus through the registration the fixture made.
            ChoiceTable choices = _db.Fields().GetField(101).ChoiceValues;
            Assert.Equal("tblStatus", choices.SourceTableName);
            Assert.Equal(2, choices.GetID("Closed"));
            Assert.Equal("Open", choices.GetName(1));
            // An unknown name gives the ID_NotFound constant instead of throwing.
            Assert.Equal(ChoiceTable.ID_NotFound, choices.GetID("Nope"));
            bool isID;
            // Because isID comes back false, Closed was accepted as a name and not as a numeric
            // ID.
            Assert.True(choices.IsValidValue("Closed", out isID) && !isID);
            Assert.False(choices.IsValidValue("Purple", out isID));

            // The apostrophe and the backslash must survive the write and the lookup. The new
            // choice gets 3, the next ID after the two defaults, and its CustomID is 3 too.
            int added = choices.AddChoiceToDB("Won't \\ fix");
            Assert.Equal(3, added);
            Assert.Equal(added, choices.GetID("Won't \\ fix"));
            Assert.Equal(3, choices.GetChoice(added).CustomID);

            choices.UpdateChoice(added, "Waiting");
            Assert.Equal("Waiting", choices.GetName(added));
            // A second ChoiceTable built on the same table also sees the new name, so the rename
            // was stored in the database.
            Assert.Equal("Waiting", new ChoiceTable("tblStatus", VNDataStore.DataStoreType.cenDef, _db.Stores).GetName(added));

            // The alias column is filled by plain SQL. FirstNameFromAlias finds the row with alias
            // Shut and returns that row's name, Closed, and its ID, 2, through aliasID.
            choices.Table.AddField("Alias_1", DataType.Text);
            _db.Def.Store.ExecuteNonQuery("UPDATE tblStatus SET Alias_1 = 'Shut' WHERE nID = 2");
            int aliasID;
            Assert.Equal("Closed", choices.FirstNameFromAlias("Shut", out aliasID));
            Assert.Equal(2, aliasID);
        }

        [Fact]
        public void CreateAndRegister_GivesATableThatSavesItsListTypeAndDependency()
        {
            // ID 2 keeps this registration apart from the fixture's ID 1.
            ChoiceTable kinds = ChoiceTable.CreateAndRegister(new ChoiceTableDef { ID = 2, SourceTableName = "tblKinds", DSType = VNDataStore.DataStoreType.cenDef, Caption = "Kinds" }, _db.Stores);
            kinds.SetListType(ChoiceTable.Type.Long_Dynamic_1Col);
            kinds.CreateDependentValueColumnInTable("tblStatus");
            // The list type is stored as 3 in nType, and tDependentTable holds the name that was
            // passed in.
            Assert.Equal(new object[] { 3, "tblStatus" }, _db.Def.Store.ExecuteQuery("SELECT nType, tDependentTable FROM tblDtsFieldValueTables WHERE tSourceTableName = 'tblKinds'").Tables[0].Rows[0].ItemArray);
        }

        [Fact]
        public void Field_ConvertsChoiceNamesAndIDs()
        {
            Field status = _db.Fields().GetField("GID-STATUS", false);
            Assert.Equal(2, status.ConvertToChoiceIDIfNeeded("Closed"));
            // A value that is already a number is returned as that number, even though no choice 7
            // exists.
            Assert.Equal(7, status.ConvertToChoiceIDIfNeeded("7"));
            Assert.Equal("Closed", status.ConvertToChoiceNameIfNeeded("2"));
            // A list is converted item by item, and an unknown name keeps its place as
            // ID_NotFound.
            Assert.Equal(new List<int> { 1, ChoiceTable.ID_NotFound }, status.ConvertToChoiceIDs(new[] { "Open", "Nope" }));

            Field title = _db.Fields().GetField("title", true);
            // Title has no choice table, so a single value gives ID_NotFound and a list gives
            // null.
            Assert.Equal(ChoiceTable.ID_NotFound, title.ConvertToChoiceIDIfNeeded("Closed"));
            Assert.Null(title.ConvertToChoiceIDs(new[] { "Open" }));
        }

        [Fact]
        public void VNDtsDataReader_ReadsAndWritesByGIDOrID()
        {
            DataTable table = new DataTable();
            table.Columns.Add("Status");
            table.Columns.Add("Title");
            DataRow row = table.Rows.Add("1", "First");
            // The reader finds the DataTable column by the field's name, Status or Title, whether
            // it is asked by GID or by field ID.
            VNDtsDataReader reader = new VNDtsDataReader(_db.Fields(), null);

            Assert.Equal("First", reader.GetItem("GID-TITLE", row));
            Assert.Equal("1", reader.GetItem(101, row));
            Assert.True(reader.SetItem("GID-TITLE", row, "Second"));
            Assert.Equal("Second", row["Title"]);
            // An unknown GID reads as null, and a write to it returns false instead of throwing.
            Assert.Null(reader.GetItem("GID-NONE", row));
            Assert.False(reader.SetItem("GID-NONE", row, "x"));
        }

        [Fact]
        public void DataStore_FailuresAreReportedNotThrown()
        {
            // Each failing call here must not throw. It returns null, -1 or ID_NotFound instead,
            // and keeps the server's message in LastErrorMessage.
            Assert.Null(_db.Def.Store.ExecuteQuery("SELECT * FROM tblMissing"));
            Assert.Contains("tblMissing", _db.Def.Store.LastErrorMessage);
            Assert.Equal(-1, _db.Def.Store.ExecuteNonQuery("DELETE FROM tblMissing"));
            Assert.Null(_db.Def.Store.GetRow("SELECT * FROM tblDtsFields WHERE nID = 999"));
            Assert.Equal(ChoiceTable.ID_NotFound, _db.Def.Store.Execute_GetID("SELECT nID FROM tblDtsFields WHERE nID = 999"));
            Assert.Equal(new[] { 101, 102 }, _db.Def.Store.Execute_GetIDs("SELECT nID FROM tblDtsFields WHERE nProjectID = 1 ORDER BY nID"));
            // A store for a database that does not exist fails its connection test with false.
            Assert.False(new VNDataStore(MqDBTools404.SQLServerManager.ConnectionString(""), "no_such_db").TestConnection());
        }
    }

    public class VNDBScripterTests
    {
        [Fact]
        public void CreatesDatabaseFromScriptsFolder_AndRefusesAnExistingOne()
        {
            // This uses the same script as the fixture, in a database of its own that is disposed
            // when the using block ends.
            using (TestDatabase db = new TestDatabase("MqCenDef", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "TestFields.sql")))
            {
                Assert.True(db.Created);
                Assert.Equal(new[] { 101, 102 }, db.Store.Execute_GetIDs("SELECT nID FROM tblDtsFields WHERE nProjectID = 1 ORDER BY nID"));
                Assert.True(db.Store.GetTable("tblDtsFieldValueTables").FieldExists("tDependentTable"));

                // This builds a scripts root with one folder whose DBInfo.ini names the database
                // just made. CreateDBsFromFolder must then return false for that existing
                // database.
                string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Path.Combine(root, "again", "Schema"));
                Directory.CreateDirectory(Path.Combine(root, "again", "Data"));
                File.WriteAllText(Path.Combine(root, "again", "DBInfo.ini"), "[DBInfo]\nName=" + db.Name + "\n");
                Assert.False(new VNDBScripter().CreateDBsFromFolder(root, "127.0.0.1"));
                Directory.Delete(root, true);
            }
        }
    }

    public class RowAndTableTests
    {
        /// <summary>
        /// Columns added without a type hold strings, so IDs are compared as text.
        /// </summary>
        private static DataTable People(params string[][] rows)
        {
            DataTable table = new DataTable();
            table.Columns.Add("ID");
            table.Columns.Add("Name");
            table.Columns.Add("Seen");
            foreach (string[] r in rows)
                table.Rows.Add(r);
            return table;
        }

        [Fact]
        public void VNDataRow_TypedReadsTolerateMissingColumns_AndCompareRows()
        {
            DataTable table = new DataTable();
            table.Columns.Add("n", typeof(int));
            table.Columns.Add("b", typeof(string));
            table.Columns.Add("d", typeof(DateTime));
            table.Columns.Add("c", typeof(decimal));
            DateTime when = new DateTime(2024, 5, 6, 7, 8, 9);
            // The string -1 is expected to read as true through GetB.
            VNDataRow row = new VNDataRow(table.Rows.Add(42, "-1", when, 1.5m));

            Assert.Equal(42, row.GetL("n"));
            Assert.True(row.GetB("b"));
            Assert.Equal(when, row.GetD("d"));
            Assert.Equal(1.5m, row.GetC("c"));
            bool exists;
            // A missing column never throws. Get gives an empty string with exists false, and the
            // typed reads give 0, a DateTime of zero ticks and null.
            Assert.Equal("", row.Get("missing", out exists));
            Assert.False(exists);
            Assert.Equal(0, row.GetL("missing"));
            Assert.Equal(new DateTime(0), row.GetD("missing"));
            Assert.Null(row.GetO("missing"));

            DataTable last = People(new[] { "1", "Ann", "mon" }, new[] { "2", "Bob", "mon" });
            DataTable now = People(new[] { "1", "Ann", "tue" }, new[] { "2", "Rob", "tue" }, new[] { "3", "Cy", "tue" });
            string[] skipSeen = { "SEEN" };
            // Rows are matched on ID, and the skipped column is written in capitals against the
            // column Seen. Row 1 differs only in Seen, so it is Same. Row 2's name changed, so it
            // is Different. ID 3 has no match, so it is NotFound. Without the skip list, the
            // changed Seen makes row 1 Different.
            Assert.Equal(ComparisonResults.Same, new VNDataRow(now.Rows[0]).IsChangedInTable(last, "ID", skipSeen));
            Assert.Equal(ComparisonResults.Different, new VNDataRow(now.Rows[1]).IsChangedInTable(last, "ID", skipSeen));
            Assert.Equal(ComparisonResults.NotFound, new VNDataRow(now.Rows[2]).IsChangedInTable(last, "ID", skipSeen));
            Assert.Equal(ComparisonResults.Different, new VNDataRow(now.Rows[0]).IsChangedInTable(last, "ID", null));

            DataSet set = new DataSet();
            set.Tables.Add(now);
            // The collection walks the rows of the set's only table, in order.
            Assert.Equal(new[] { "1", "2", "3" }, new VNDataRowCollection(set).Cast<VNDataRow>().Select(r => r.Get("ID")));
        }

        [Fact]
        public void VNDataTable_DropsUnchangedRows_AgainstTableAndADOXMLFile()
        {
            string[] skipSeen = { "Seen" };
            VNDataTable now = new VNDataTable(People(new[] { "1", "Ann", "tue" }, new[] { "2", "Rob", "tue" }, new[] { "3", "Cy", "tue" }));
            TableComparisonResults results;
            // Row 1 is unchanged and is removed, while row 2 stays as changed and row 3 as not
            // found. That gives ChangedCount 1 and IDsNotFound holding only 3.
            now.CompareAndRemoveUnchanged(People(new[] { "1", "Ann", "mon" }, new[] { "2", "Bob", "mon" }), "ID", skipSeen, out results);
            Assert.Equal(new[] { "2", "3" }, now.Table.Rows.Cast<DataRow>().Select(r => (string)r["ID"]));
            Assert.Equal(1, results.ChangedCount);
            Assert.Equal(new List<string> { "3" }, results.IDsNotFound);

            string file = Path.GetTempFileName();
            try
            {
                // The &, < and ' in this name must come back from the ADO XML file unchanged, or
                // row 2 would count as changed.
                new VNDataTable(People(new[] { "1", "Ann", "mon" }, new[] { "2", "Bob & <Co> 'x'", "mon" })).SaveToADOXML(file);
                VNDataTable again = new VNDataTable(People(new[] { "1", "Ann", "tue" }, new[] { "2", "Bob & <Co> 'x'", "tue" }, new[] { "3", "Cy", "tue" }));
                // Against the saved file, rows 1 and 2 differ only in Seen and are dropped, while
                // ID 3 is not in the file and stays.
                again.CompareAndRemoveUnchanged(file, new List<string> { "1", "2", "3" }, "ID", skipSeen, out results);
                Assert.Equal(new[] { "3" }, again.Table.Rows.Cast<DataRow>().Select(r => (string)r["ID"]));
                Assert.Equal(new List<string> { "3" }, results.IDsNotFound);

                // A missing file finds none of the rows, so the search goes on to the next file.
                VNDataTable search = new VNDataTable(People(new[] { "1", "Ann", "tue" }, new[] { "2", "Bob & <Co> 'x'", "tue" }, new[] { "3", "Cy", "tue" }));
                // The results from the comparison above are passed by ref, and after the search
                // they hold only 3 as not found.
                search.SearchRowsInFiles(new[] { file + ".missing", file }, new List<string> { "1", "2", "3" }, "ID", skipSeen, ref results);
                Assert.Equal(new[] { "3" }, search.Table.Rows.Cast<DataRow>().Select(r => (string)r["ID"]));
                Assert.Equal(new List<string> { "3" }, results.IDsNotFound);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void VNDataTable_ExportsADOXMLWithMergedSID_AndJSONList()
        {
            DataTable table = People(new[] { "1", "Ann", "mon" }, new[] { "2", "Bob", "tue" }, new[] { "3", "Cy", "wed" });
            table.Columns.Add("tSID");
            string file = Path.GetTempFileName();
            try
            {
                // ID and Name are joined with _ into tSID, so row 1 gets 1_Ann. The read-back
                // shows that the column order is kept.
                new VNDataTable(table).SaveToADOXML(file, new[] { "ID", "Name" }, "tSID", "_");
                DataTable read = XML.XMLADOFileToDataSet(file).Tables[0];
                Assert.Equal(new[] { "ID", "Name", "Seen", "tSID" }, read.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
                Assert.Equal(new[] { "1_Ann", "2_Bob", "3_Cy" }, read.Rows.Cast<DataRow>().Select(r => (string)r["tSID"]));
            }
            finally
            {
                File.Delete(file);
            }

            // The count is the number of rows taken, and each row becomes a dictionary keyed by
            // column name; asking for 0 rows gives an empty list.
            var json = (List<Dictionary<string, object>>)new VNDataTable(table).ToJSON(2);
            Assert.Equal(2, json.Count);
            Assert.Equal("Bob", json[1]["Name"]);
            Assert.Empty((List<Dictionary<string, object>>)new VNDataTable(table).ToJSON(0));
        }

        [Fact]
        public void VNDataSet_ToCSV_QuotesValuesAndEndsEveryLine()
        {
            // A null cell is written as an empty value. With quoting on, a header row comes first
            // and inner quotes are doubled. With quoting off there is no header and values are
            // written as they are. Every line, including the last, ends with the given line end.
            DataTable table = People(new[] { "1", "Ann \"A\"", null });
            Assert.Equal("\"ID\",\"Name\",\"Seen\"\n\"1\",\"Ann \"\"A\"\"\",\"\"\n", VNDataSet.ToCSV(table, true, "\n", ",", "\""));
            Assert.Equal("1;Ann \"A\";\r\n", VNDataSet.ToCSV(table, false, "\r\n", ";", ""));
        }
    }

    public class SqlTextTests
    {
        [Fact]
        public void Builder_WritesSelectWithValuesAsLiteralsOrParameters()
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            // The 1 passed here becomes TOP 1.
            st.SelectAll("tblStatus", 1);
            st.AddEqualCondition("tName", "O'Neil");
            st.AddLTCondition("nChoiceID", 5);
            st.Sort("nChoiceID", OrderDirection.Descending);
            // As literals, the apostrophe is doubled and the number is written bare.
            Assert.Equal("SELECT TOP 1 * FROM [tblStatus] WHERE [tName] = 'O''Neil' AND [nChoiceID] < 5 ORDER BY [nChoiceID] DESC", st.GetSQL());

            var parameters = new List<KeyValuePair<string, object>>();
            // Given a list, the same builder writes @p0 and @p1 in the order the conditions were
            // added, and puts the raw values in the list.
            Assert.Equal("SELECT TOP 1 * FROM [tblStatus] WHERE [tName] = @p0 AND [nChoiceID] < @p1 ORDER BY [nChoiceID] DESC", st.GetSQL(parameters));
            Assert.Equal(new object[] { "O'Neil", 5 }, parameters.Select(p => p.Value));

            SQLStatementBuilder dup = new SQLStatementBuilder();
            dup.SelectDuplicates("HWMAIN", new[] { "PCSERIALNUM" });
            Assert.Equal("SELECT [PCSERIALNUM] FROM [HWMAIN] GROUP BY [PCSERIALNUM] HAVING COUNT(*) > 1", dup.GetSQL());
        }

        [Fact]
        public void Builder_WritesInsertUpdateDeleteAndWhereText()
        {
            SQLStatementBuilder ins = new SQLStatementBuilder();
            ins.Start_Insert("tblStatus");
            ins.AddInsertField("nID", 3);
            ins.AddInsertField("fEditable", true);
            ins.AddInsertField("dWhen", new DateTime(2024, 1, 2, 3, 4, 5));
            ins.FinishInsert();
            // true is written as 1, and the DateTime as quoted text in year-month-day
            // hour:minute:second form.
            Assert.Equal("INSERT INTO [tblStatus] ([nID], [fEditable], [dWhen]) VALUES (3, 1, '2024-01-02 03:04:05')", ins.GetSQL());

            SQLStatementBuilder upd = new SQLStatementBuilder();
            upd.Start_Update("tblDts");
            upd.AddUpdateSet("tName", "x");
            upd.AddUpdateSetToNull("UIDAcceptAsset");
            upd.AddEqualCondition("nID", 7);
            var parameters = new List<KeyValuePair<string, object>>();
            // A set to NULL is written directly and takes no parameter, so the condition gets @p1.
            Assert.Equal("UPDATE [tblDts] SET [tName] = @p0, [UIDAcceptAsset] = NULL WHERE [nID] = @p1", upd.GetSQL(parameters));

            SQLStatementBuilder del = new SQLStatementBuilder();
            del.Start_Delete("tblStatus");
            del.AddCondition_IsNull("tName");
            Assert.Equal("DELETE FROM [tblStatus] WHERE [tName] IS NULL", del.GetSQL());

            SQLStatementBuilder where = new SQLStatementBuilder();
            where.AndToAllWhere("a = 1 OR b = 2");
            where.AddNotLikeCondition("ProductName0", ".net", true);
            // The earlier text is bracketed before AND is added, and the NOT LIKE value gets % on
            // both sides. Where and WhereCondition give the same text.
            Assert.Equal("(a = 1 OR b = 2) AND [ProductName0] NOT LIKE '%.net%'", where.Where);
            Assert.Equal(where.Where, where.WhereCondition);
        }

        [Fact]
        public void TSqlRewriter_TurnsTheProgramsTSqlIntoMariaDB()
        {
            // Only the matched words are replaced, so the rest of the condition after = is kept as
            // written.
            Assert.Equal("SELECT COUNT(*) FROM information_schema.SCHEMATA WHERE SCHEMA_NAME ='x'",
                SqlServer.TSqlRewriter.Rewrite("SELECT COUNT(*) FROM sys.databases WHERE Name='x'"));
            // The whole AUTO_CLOSE statement becomes the no-op DO 0.
            Assert.Equal("DO 0", SqlServer.TSqlRewriter.Rewrite("ALTER DATABASE [x] SET AUTO_CLOSE OFF"));
            // The newlines before and after survive, because $1 keeps the leading whitespace.
            // [dbo]. is removed, and INSERT gets INTO.
            Assert.Equal("\nINSERT INTO [tblA] ([nID]) VALUES (1)\n", SqlServer.TSqlRewriter.Rewrite("\nINSERT [dbo].[tblA] ([nID]) VALUES (1)\n"));
            // In CREATE TABLE the bracketed type names lose their brackets, and CLUSTERED is
            // dropped after PRIMARY KEY.
            Assert.Equal("CREATE TABLE [t]( [nID]int NOT NULL, [tName] varchar (255) NULL, CONSTRAINT [PK_t] PRIMARY KEY ( [nID] ASC))",
                SqlServer.TSqlRewriter.Rewrite("CREATE TABLE [t]( [nID][int] NOT NULL, [tName] [varchar] (255) NULL, CONSTRAINT [PK_t] PRIMARY KEY CLUSTERED ( [nID] ASC))"));
            // TOP 20 is removed from the front and becomes LIMIT 20 at the end.
            Assert.Equal("SELECT [a] FROM [t] ORDER BY [a] DESC LIMIT 20", SqlServer.TSqlRewriter.Rewrite("SELECT TOP 20 [a] FROM [t] ORDER BY [a] DESC"));
            // Outside CREATE or ALTER TABLE, [int] stays a bracketed column name.
            Assert.Equal("SELECT [int] FROM [t]", SqlServer.TSqlRewriter.Rewrite("SELECT [int] FROM [t]"));
        }
    }
}
