/*
 * The tests take one of two approaches. Some call a public Function entry point and check both the
 * no-dongle message and that nothing was written or opened. Others build two packages with the
 * test's own Key, attach the second to the first as db, and invoke one private merge step by
 * reflection to check the merged rows. Trees are compared as a single string rendered by Describe.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lorvatra.Soly;
using SuperDog;
using Xunit;
using ZalvaTia.DataProcess.Conversions;
using ZalvaTia.MapSky.Controls;
using ZalvaTia.Resources.Models;

namespace ZalvaTia.Tests
{
    /// <summary>
    /// The admin tools' logic that runs without WPF: the solution tree's .solu file, and the package
    /// jobs of Function, which stop at the licence gate here (no dongle attached, no connection);
    /// their merge steps are run behind it on packages of the test's own key.
    /// </summary>
    public class SolutionTreeTests
    {
        /// <summary>
        /// The exact message that every licence-gated call must throw.
        /// </summary>
        private const string NoDongle = "未检测到掌图软件狗，请插入后重试！";
        private const string Key = "merge-test";
        private readonly string _folder = TestData.NewFolder();
        /// <summary>
        /// Built over a Dog for feature 0; every gated call on it is expected to refuse.
        /// </summary>
        private readonly Function _function = new Function(new Dog(new DogFeature(0)));

        [Fact]
        public void SaveSolu_ThenOpenSolu_GivesTheSameTree()
        {
            // Project 城区 holds the groups 交通 and 水系, and the children of 交通 are leaves. The saved
            // tree must come back with the same names, order and parent links.
            NodeClass project = new NodeClass(null) { Name = "城区" };
            NodeClass traffic = new NodeClass(project) { Name = "交通" };
            project.Children.Add(traffic);
            project.Children.Add(new NodeClass(project) { Name = "水系" });
            traffic.Children.Add(new NodeClass(traffic) { Name = "道路@城区" });
            traffic.Children.Add(new NodeClass(traffic) { Name = "铁路" });
            string path = Path.Combine(_folder, "城区.solu");

            Assert.True(project.SaveSolu(path));
            NodeClass opened = NodeClass.OpenSolu(path);

            // The test never sets any node types; they come from the reopened tree. Note that 水系
            // is a group even though it has no children.
            Assert.Equal("城区:project(交通:group(道路@城区:layer(),铁路:layer()),水系:group())", Describe(opened));
            // The second child of 交通 climbs back to the opened root, which shows that OpenSolu
            // restores the Parent links.
            Assert.Same(opened, opened.Children[0].Children[1].Parent.Parent);
        }

        [Fact]
        public void Rename_StopsAtTheLicenceGate_AndWritesNoCopy()
        {
            string source = WritePackage("道路@城区.soly");
            string renamed = Path.Combine(_folder, "公路@城区.soly");

            // CopySoly must throw the no-dongle message before it writes the renamed copy.
            Exception refused = Assert.Throws<Exception>(() => _function.CopySoly(source, renamed));

            Assert.Equal(NoDongle, refused.Message);
            Assert.False(File.Exists(renamed));
        }

        [Fact]
        public void MergeAndFullText_StopAtTheLicenceGate_BeforeTouchingTheTarget()
        {
            string source = WritePackage("道路@城区.soly");
            // The target connection is never opened. Its state still being Closed shows that
            // neither call used it before refusing.
            using (SQLiteConnection target = new SQLiteConnection())
            {
                Assert.Equal(NoDongle, Assert.Throws<Exception>(() => _function.MergeSoly(target, source)).Message);
                Assert.Equal(NoDongle, Assert.Throws<Exception>(() => _function.MergeSolyFTS(target, source, SolyType.PolyLine)).Message);
                Assert.Equal(ConnectionState.Closed, target.State);
            }
        }

        [Fact]
        public void MergeStep_NewPositionsSharingATile_CopyItsImageOnce()
        {
            // Main has the one tile 'a'. The attached package has tile 't' at two new map
            // positions, with its image stored once.
            using (SQLiteConnection main = Attach("INSERT INTO map VALUES(1,0,0,'a');INSERT INTO images VALUES(x'00','a');",
                "INSERT INTO map VALUES(1,1,0,'t');INSERT INTO map VALUES(1,1,1,'t');INSERT INTO images VALUES(x'01','t');"))
            using (SQLiteCommand cmd = main.CreateCommand())
            {
                // Called with the connection, a command on it, the attached schema name db, and no
                // cancellation.
                Step("ApendMapAndImages", main, cmd, "db", null);

                // Images are keyed by tile, so 't' is copied once, while map receives both of its
                // positions.
                Assert.Equal(new[] { "a", "t" }, TestData.Rows(main, "SELECT tile_id FROM images ORDER BY tile_id"));
                Assert.Equal(new[] { "a", "t", "t" }, TestData.Rows(main, "SELECT tile_id FROM map ORDER BY tile_id"));
            }
        }

        [Fact]
        public void MergeStep_AfterAMainWhoseOnlyFeatureIsSpId0_ShiftsTheAttachedFeatures()
        {
            // Both packages have a feature with sp_id 0, so the attached features must be numbered
            // after the main one.
            using (SQLiteConnection main = Attach("INSERT INTO attribute(sp_id) VALUES(0);", "INSERT INTO attribute(sp_id) VALUES(0);INSERT INTO attribute(sp_id) VALUES(1);"))
            using (SQLiteCommand cmd = main.CreateCommand())
            {
                Step("AppendData", cmd, "db", false, null);

                // The attached 0 and 1 become 1 and 2, after main's 0.
                Assert.Equal(new[] { "0", "1", "2" }, TestData.Rows(main, "SELECT sp_id FROM attribute ORDER BY sp_id"));
            }
        }

        [Fact]
        public void MergeStep_CancelledWhileReadingTheColumns_CopiesNoRow()
        {
            using (SQLiteConnection main = Attach("", "INSERT INTO attribute(sp_id, dtMark) VALUES(0, '界桩');"))
            using (SQLiteCommand cmd = main.CreateCommand())
            {
                CancellationTokenSource cancellation = new CancellationTokenSource();
                // Trace fires for every statement, so the token is cancelled at the first
                // statement that touches db.attribute.
                main.Trace += (sender, e) => { if (e.Statement.Contains("db.attribute")) cancellation.Cancel(); };

                Step("AppendData", cmd, "db", false, cancellation);

                // The step was cancelled before copying, so main's attribute table stays empty.
                Assert.Empty(TestData.Rows(main, "SELECT sp_id FROM attribute"));
            }
        }

        /// <summary>Two packages of the test's own key, filled by the SQL given, the second attached to the first as "db".</summary>
        private SQLiteConnection Attach(string mainSql, string attachedSql)
        {
            string attached = KeyedPackage("attached.soly", attachedSql);
            // Returned open. The caller's using disposes it, and that also drops the attachment.
            SQLiteConnection main = LayerConversion.OpenSoly(KeyedPackage("main.soly", mainSql), Key);
            // ATTACH with KEY opens the second encrypted file under the schema name db, which the
            // merge steps read from.
            using (SQLiteCommand attach = new SQLiteCommand("ATTACH DATABASE @path AS db KEY @key", main))
            {
                attach.Parameters.AddWithValue("@path", attached);
                attach.Parameters.AddWithValue("@key", Key);
                attach.ExecuteNonQuery();
            }
            return main;
        }

        private string KeyedPackage(string name, string sql)
        {
            string path = Path.Combine(_folder, name);
            LayerConversion.CreateSoly(path, Key);
            using (SQLiteConnection conn = LayerConversion.OpenSoly(path, Key))
            using (SQLiteCommand command = new SQLiteCommand(sql, conn))
            {
                command.ExecuteNonQuery();
            }
            return path;
        }

        private void Step(string name, params object[] arguments)
        {
            // Invokes a private instance method of _function by name, with the arguments of its
            // own signature.
            typeof(Function).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_function, arguments);
        }

        private string WritePackage(string name)
        {
            string path = Path.Combine(_folder, name);
            // Plain text rather than a package: the gated calls must refuse before they depend on
            // its content.
            File.WriteAllText(path, "a package whose key only the licence gives");
            return path;
        }

        private static string Describe(NodeClass node)
        {
            // Renders the tree recursively as name:type(child,child), so whole trees can be
            // compared as one string.
            return node.Name + ":" + node.GetNodeType() + "(" + string.Join(",", node.Children.Select(Describe)) + ")";
        }
    }
}
