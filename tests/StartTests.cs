using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace SkidHubSetup.Tests
{
    public class StartTests
    {
        static readonly XNamespace Wpf = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

        // WPF can't run here, so the built exe is read as a file, with the resource names the
        // window asks for, and its layout is held against every FindName in Setup.cs.
        [Fact]
        public void WindowHoldsEveryElementTheCodeLooksUp()
        {
            string dir = Path.GetDirectoryName(typeof(StartTests).Assembly.Location);
            var setup = Assembly.LoadFile(Path.Combine(dir, "Skid-Hub-Agent-Setup.exe"));
            foreach (var name in new[] { "logo.png", "icon.ico", "payload.exe" })
                Assert.True(setup.GetManifestResourceStream(name)?.Length > 0, name + " is not embedded");

            XDocument xaml;
            using (var s = setup.GetManifestResourceStream("Setup.xaml"))
                xaml = XDocument.Load(s);
            Assert.Equal(Wpf + "Window", xaml.Root.Name);
            Assert.Equal("Root", (string)xaml.Root.Elements().Single().Attribute(X + "Name"));

            var lookups = Regex.Matches(File.ReadAllText(Path.Combine(dir, "Setup.cs")), @"\((\w+)\)w\.FindName\(""(\w+)""\)");
            Assert.NotEmpty(lookups);
            foreach (Match m in lookups)
            {
                var element = xaml.Descendants().SingleOrDefault(e => (string)e.Attribute(X + "Name") == m.Groups[2].Value);
                Assert.True(element != null, m.Groups[2].Value + " is missing");
                Assert.Equal(Wpf + m.Groups[1].Value, element.Name);
            }
        }
    }
}
