using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Lorvatra.Soly;
using SuperDog;
using Xunit;
using ZalvaTia.MapSky.Controls;
using ZalvaTia.Resources.Models;

namespace ZalvaTia.Tests
{
    /// <summary>
    /// The admin tools' logic that runs without WPF: the solution tree's .solu file, and the package
    /// jobs of Function, which stop at the licence gate here (no dongle attached, no connection).
    /// </summary>
    public class SolutionTreeTests
    {
        private const string NoDongle = "未检测到掌图软件狗，请插入后重试！";
        private readonly string _folder = TestData.NewFolder();
        private readonly Function _function = new Function(new Dog(new DogFeature(0)));

        [Fact]
        public void SaveSolu_ThenOpenSolu_GivesTheSameTree()
        {
            NodeClass project = new NodeClass(null) { Name = "城区" };
            NodeClass traffic = new NodeClass(project) { Name = "交通" };
            project.Children.Add(traffic);
            project.Children.Add(new NodeClass(project) { Name = "水系" });
            traffic.Children.Add(new NodeClass(traffic) { Name = "道路@城区" });
            traffic.Children.Add(new NodeClass(traffic) { Name = "铁路" });
            string path = Path.Combine(_folder, "城区.solu");

            Assert.True(project.SaveSolu(path));
            NodeClass opened = NodeClass.OpenSolu(path);

            Assert.Equal("城区:project(交通:group(道路@城区:layer(),铁路:layer()),水系:group())", Describe(opened));
            Assert.Same(opened, opened.Children[0].Children[1].Parent.Parent);
        }

        [Fact]
        public void Rename_StopsAtTheLicenceGate_AndWritesNoCopy()
        {
            string source = WritePackage("道路@城区.soly");
            string renamed = Path.Combine(_folder, "公路@城区.soly");

            Exception refused = Assert.Throws<Exception>(() => _function.CopySoly(source, renamed));

            Assert.Equal(NoDongle, refused.Message);
            Assert.False(File.Exists(renamed));
        }

        [Fact]
        public void MergeAndFullText_StopAtTheLicenceGate_BeforeTouchingTheTarget()
        {
            string source = WritePackage("道路@城区.soly");
            using (SQLiteConnection target = new SQLiteConnection())
            {
                Assert.Equal(NoDongle, Assert.Throws<Exception>(() => _function.MergeSoly(target, source)).Message);
                Assert.Equal(NoDongle, Assert.Throws<Exception>(() => _function.MergeSolyFTS(target, source, SolyType.PolyLine)).Message);
                Assert.Equal(ConnectionState.Closed, target.State);
            }
        }

        private string WritePackage(string name)
        {
            string path = Path.Combine(_folder, name);
            File.WriteAllText(path, "a package whose key only the licence gives");
            return path;
        }

        private static string Describe(NodeClass node)
        {
            return node.Name + ":" + node.GetNodeType() + "(" + string.Join(",", node.Children.Select(Describe)) + ")";
        }
    }
}
