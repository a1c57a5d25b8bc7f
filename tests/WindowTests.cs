using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Privatise.Tests
{
    /// <summary>
    /// WPF does not run under Mono, so the client's windows are read instead of shown.
    /// </summary>
    public class WindowTests
    {
        [Fact]
        public void EveryWindowLoadsAndEachMouseHandlerHasSomethingDrawnToClick()
        {
            string src = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "BelteVia", "src"));
            foreach (string file in Directory.GetFiles(src, "*.xaml"))
            {
                XElement window = XElement.Load(file);
                // The build keeps an enum value as text, and a wrong one makes InitializeComponent throw.
                string resizeMode = (string)window.Attribute("ResizeMode");
                Assert.True(resizeMode == null || new[] { "NoResize", "CanMinimize", "CanResize", "CanResizeWithGrip" }.Contains(resizeMode), file + ": " + resizeMode);

                foreach (XElement clickable in window.Descendants().Where(e => e.Attributes().Any(a => a.Name.LocalName.Contains("MouseDown") || a.Name.LocalName.Contains("MouseLeftButtonDown"))))
                {
                    // A control draws its own frame; an image needs a picture, a panel a picture, a text or a sized background.
                    bool drawn = clickable.Name.LocalName != "Image" && clickable.Name.LocalName != "StackPanel"
                        || clickable.DescendantsAndSelf().Any(e => e.Attribute("Source") != null || e.Attribute("Text") != null || e.Attribute("Background") != null && e.Attribute("Width") != null);
                    Assert.True(drawn, file + ": " + clickable.Attribute(XName.Get("Name", "http://schemas.microsoft.com/winfx/2006/xaml")));
                }
                foreach (XAttribute source in window.Descendants().Attributes("Source"))
                {
                    Assert.True(File.Exists(Path.Combine(src, "images", Path.GetFileName(source.Value))), file + ": " + source.Value);
                }
            }
        }
    }
}
