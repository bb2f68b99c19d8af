/*
 * Exercises the dashboard: how DashBoardLayout reads and writes its three-column settings string,
 * how added widgets are placed by height, grouped counts and view-name resolution in the census
 * data provider, the asset analytics check for lost devices seen lately, and how object security
 * hides saved widgets and views. The constructor opens a trusted session as the service account
 * for each test. Tests that add assets, analytics tables, security rows or a saved layout undo
 * them in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CyneZo;
using MqCenCore;
using MqDashBoard;
using Xunit;

namespace Tests
{
    public class MqDashBoardTests : IClassFixture<ProgramDatabases>
    {
        private readonly MqCensusSessionCore _session = new MqCensusSessionCore();

        public MqDashBoardTests(ProgramDatabases databases)
        {
            Assert.True(databases.Created);
            // The two-argument overload with an empty session file must succeed, since every test
            // here reads through the session.
            Assert.True(_session.OpenTrustedSession("MqService", ""));
        }

        /// <summary>
        /// Joins each Item's child values with '/' and the items with ';'; for example items 3,Lost
        /// and 2,In Stock give "3/Lost;2/In Stock", and no items give "".
        /// </summary>
        private static string Items(XElement data)
        {
            return String.Join(";", data.Elements("Item").Select(i => String.Join("/", i.Elements().Select(e => e.Value))));
        }

        [Fact]
        public void LayoutStrings_AreReadByColumnDigit_AndWrittenWithEveryColumn()
        {
            // Output always lists columns 1 to 3 in order, with an empty list for a column holding
            // no widgets.
            Assert.Equal("column1=1,4&column2=&column3=7", new DashBoardLayout("column1=1,4&column2=&column3=7").GetSettingsString());
            // Only the character before '=' names the column, so the setting's "&amp;" reads the same.
            Assert.Equal("column1=1&column2=15,17&column3=", new DashBoardLayout("column1=1&amp;column2=15,17&amp;column3=").GetSettingsString());
            // In "column12" the character before '=' is 2, so widget 5 goes to column 2 and
            // columns 1 and 3 are written empty.
            Assert.Equal("column1=&column2=5&column3=", new DashBoardLayout("column12=5").GetSettingsString());
            DashBoardLayout layout = new DashBoardLayout("column1=1,4&column3=7");
            // Empty entries in the list are skipped and 9 isn't installed, so only 4 leaves column
            // 1.
            layout.RemoveWidgets("4,,9,");
            Assert.Equal("column1=1&column2=&column3=7", layout.GetSettingsString());
            // Widget IDs are parsed as integers, so a non-number throws FormatException in the
            // constructor.
            Assert.Throws<FormatException>(() => new DashBoardLayout("column1=x"));
        }

        [Fact]
        public void AddWidgets_PutsTheHeaderFirst_AndOthersInTheShortestColumn()
        {
            // Heights: widget 1 is 50, widget 5 is 300, widgets 7 and 8 are 100.
            XElement available = new XElement("UserWidgets", new[] { 1, 5, 7, 8 }.Select(id =>
                new XElement("UserWidget", new XElement("ID", id), new XElement("Height", id == 5 ? 300 : id == 1 ? 50 : 100))));
            DashBoardLayout layout = new DashBoardLayout("column2=5");
            // Trace: column 2 holds 5 (300). The header 1 goes to column 1 (50), 7 then goes to
            // column 3 (0, now 100), and 8 goes to column 1 (50 is the least), giving column1=1,8.
            layout.AddWidgets("7,1,8", available);
            Assert.Equal("column1=1,8&column2=5&column3=7", layout.GetSettingsString());
            // Position 0 is the top of the column.
            Assert.Equal(0, layout.InstalledWidgets.Single(w => w.WidgetID == 1).Position);
        }

        /// <summary>
        /// Adds one asset per status given, passes the census data provider to the test, and
        /// deletes those assets even if an assertion fails.
        /// </summary>
        private void WithAssets(Action<IDashBoardDataProvider> test, params Asset.StatusLifeCycle[] statuses)
        {
            VNProject assets = _session.Projects.Get(VNProject.ProjTemplate.Asset);
            int[] ids = statuses.Select(s =>
            {
                FieldValueCollection values = assets.FieldValuesToSave();
                values.Add(Asset.DtsFields.Status, s);
                return assets.Records.Create(values);
            }).ToArray();
            try
            {
                test(DashBoardFactory.CreateDashBoardDataProvider(DashBoardProvider.Census, _session));
            }
            finally
            {
                List<string> errors = null;
                assets.Records.Delete(ids, ref errors);
            }
        }

        [Fact]
        public void TopRecordsLimit_KeepsTheLargestGroups_AndSumsTheRestAsOther()
        {
            WithAssets(data =>
            {
                // Six assets: Lost 3, In Stock 2, For Repair 1. With a limit of 2 the two largest
                // groups come largest first; with the last argument true the remaining 1 appears
                // as Other, with false it is dropped.
                Assert.Equal("3/Lost;2/In Stock;1/Other", Items(data.GetCountGroupByTop("Assets", 0, 15040, 2, true)));
                Assert.Equal("3/Lost;2/In Stock", Items(data.GetCountGroupByTop("Assets", 0, 15040, 2, false)));
                // Up to the limit, or with no limit, the groups come in query order with no Other.
                Assert.Equal("2/In Stock;1/For Repair;3/Lost", Items(data.GetCountGroupByTop("Assets", 0, 15040, 3, true)));
                Assert.Equal("2/In Stock;1/For Repair;3/Lost", Items(data.GetCountGroupBy("Assets", 0, 15040)));
            }, Asset.StatusLifeCycle.Lost, Asset.StatusLifeCycle.In_Stock, Asset.StatusLifeCycle.Lost,
               Asset.StatusLifeCycle.ForRepair, Asset.StatusLifeCycle.In_Stock, Asset.StatusLifeCycle.Lost);
        }

        [Fact]
        public void ProjectNames_VIEWIDn_AreResolvedThroughTheViews()
        {
            WithAssets(data =>
            {
                // Both "viewid1" and "VIEWID1" resolve, so the prefix match ignores case; with the
                // two assets added GetData gives 2 and GetPercentage gives 50.
                Assert.Equal("2", Items(data.GetData("viewid1", 0)));
                Assert.Equal("50", Items(data.GetPercentage("VIEWID1", 0, "Assets", 1)));
                // An unknown view leaves the name as it is: no such project.
                Assert.Equal("", Items(data.GetCount("VIEWID99", 0)));
                // For the same unknown view GetCount returns an empty result while GetData throws
                // NullReferenceException.
                Assert.Throws<NullReferenceException>(() => data.GetData("VIEWID99", 0));
                // The text after VIEWID is parsed as a number, so "x" throws FormatException.
                Assert.Throws<FormatException>(() => data.GetData("VIEWIDx", 0));
            }, Asset.StatusLifeCycle.Lost, Asset.StatusLifeCycle.In_Stock);
        }

        [Fact]
        public void LostDevicesWithRecentActivity_FlagsTheLostAssetsActiveInTheLastDay()
        {
            VNProject assets = _session.Projects.Get(VNProject.ProjTemplate.Devices);
            // A lost asset active now, a lost one active three days ago, one in stock active now.
            int[] ids = Enumerable.Range(0, 3).Select(i =>
            {
                FieldValueCollection values = assets.FieldValuesToSave();
                values.Add(Asset.DtsFields.Status, i < 2 ? Asset.StatusLifeCycle.Lost : Asset.StatusLifeCycle.In_Stock);
                // Only the second asset (i == 1) is dated three days back; the first and third are
                // active now.
                values.Add(Asset.DtsFields.LastActiveTime, DateTime.Now.AddDays(i == 1 ? -3 : 0));
                return assets.Records.Create(values);
            }).ToArray();
            AssetAnalytics analytics = new AssetAnalytics(_session);
            // CreateTable must come first: the check writes its findings into AnalyticsResults.
            analytics.CreateTable();
            List<string> errors = null;
            try
            {
                analytics.LostDevicesWithRecentActivity();
                // Only the first asset is both lost and active within the last day; Output00 holds
                // its ID as text.
                Assert.Equal(new object[] { ids[0].ToString() }, assets.ExecuteQuery("SELECT Output00 FROM AnalyticsResults").Tables[0].Rows.Cast<System.Data.DataRow>().Select(r => r[0]));
            }
            finally
            {
                assets.Records.Delete(ids, ref errors);
                // The results table is dropped so the next CreateTable starts from nothing.
                assets.DataStore().ExecuteNonQuery("DROP TABLE AnalyticsResults");
            }
        }

        /// <summary>
        /// With restrict true, adds a tblObjectSecurity row with security type 99 for the feature
        /// and object, which hides that object from this session's user. With false, the delete is
        /// given no condition, and the cleanup call passes 0 for both feature and ID.
        /// </summary>
        private void Restrict(MqSecurityManager.SecurityFeature feature, int objectID, bool restrict)
        {
            SQLStatementBuilder st = new SQLStatementBuilder();
            if (restrict)
            {
                st.Start_Insert("tblObjectSecurity");
                st.AddInsertField("nFeature", (int)feature);
                st.AddInsertField("nObjectID", objectID);
                st.AddInsertField("nSecurityType", 99);
            }
            else
                st.Start_Delete("tblObjectSecurity");
            _session.DataStore(VNDataStore.DataStoreType.cenDef).ExecuteNonQuery(st);
        }

        [Fact]
        public void SavedWidgets_NoLongerAvailable_AreLeftOut_AndBreakAddingWidgets()
        {
            IDashBoardPreferences prefs = DashBoardFactory.CreateDashBoardPreferences(DashBoardProvider.Census, _session);
            Func<XElement, string> ids = x => String.Join(",", x.Elements("UserWidget").Select(w => w.Element("ID").Value));
            // Saves a layout with widget 1 in column 1 and widgets 15 and 17 in column 2.
            prefs.SetSettingsString("column1=1&column2=15,17&column3=");
            try
            {
                Assert.Equal("1,15,17", ids(prefs.GetInstalledWidgets()));
                // Widget 15 kept for users of another security type.
                Restrict(MqSecurityManager.SecurityFeature.Widget, 15, true);
                // Hiding 15 removes it from the available list; 16 and 18 are available but not
                // installed.
                Assert.Equal("1,16,17,18", ids(prefs.GetAvailableWidgets()));
                // The installed list drops 15 even though the saved string still names it.
                Assert.Equal("1,17", ids(prefs.GetInstalledWidgets()));
                // A layout built from the saved string still holds 15, which the available list no
                // longer has, so AddWidgets throws NullReferenceException.
                Assert.Throws<NullReferenceException>(() =>
                    new DashBoardLayout(prefs.GetSettingsString()).AddWidgets("16", prefs.GetAvailableWidgets()));
                // View 1 likewise: its widgets go, and it has no URL for this user.
                Restrict(MqSecurityManager.SecurityFeature.View, 1, true);
                // With view 1 hidden, widgets 16, 17 and 18 go too, leaving only 1.
                Assert.Equal("1", ids(prefs.GetAvailableWidgets()));
                // A hidden view gives an empty URL, not null.
                Assert.Equal("", new WebViewsManager(_session).GetViewURL(1, 0));
            }
            finally
            {
                // Deletes every security row and clears the saved layout, whatever step failed.
                Restrict(0, 0, false);
                prefs.SetSettingsString("");
            }
        }
    }
}
