/*
 * Checks the launcher window without running WPF by loading the markup resource embedded in the
 * engine's assembly as plain XML. It requires a Window root with no x:Class, named elements with
 * exactly the expected element types, some layout and item counts, two keyed styles, and icon
 * images bound through DynamicResource. It then checks that the fonts, images, square SVG icons
 * and slide content the launcher reads were copied beside the test output.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Xunit;

namespace FenroRio.Tests
{
    /// <summary>
    /// WPF does not run here, so the window is checked as the XML that Program.CreateWindow loads,
    /// with the files it reads beside the exe.
    /// </summary>
    public class WindowTests
    {
        /// <summary>
        /// Element names are matched with their namespace, so "Grid" must sit in this default
        /// presentation namespace and custom controls in the Launcher namespace.
        /// </summary>
        static readonly XNamespace Wpf = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";
        static readonly XNamespace Launcher = "clr-namespace:FenroRio;assembly=SOLBELOR Launcher";

        [Fact]
        public void WindowHoldsEveryPartProgramLooksUpAndTheFilesItReads()
        {
            XDocument window;
            using (Stream stream = typeof(UpdateEngine).Assembly.GetManifestResourceStream("Launcher.Window.xaml")) window = XDocument.Load(stream);
            Assert.Equal(Wpf + "Window", window.Root.Name);
            Assert.Null(window.Root.Attribute(Xaml + "Class"));
            // ToDictionary throws on a repeated x:Name, so a duplicate name also fails the test.
            var parts = window.Descendants().Where(e => e.Attribute(Xaml + "Name") != null).ToDictionary(e => (string)e.Attribute(Xaml + "Name"), e => e.Name);
            // Names are split on single spaces; each must exist and have exactly the given type,
            // so a StatusDot that is a Grid instead of a Border fails with its name in the
            // message.
            Action<XName, string> expect = (type, names) => { foreach (string name in names.Split(' ')) Assert.True(parts.ContainsKey(name) && parts[name] == type, name + " is not a " + type.LocalName); };
            expect(Wpf + "Grid", "Root DragArea LaunchPanel LaunchStatusPanel NewsPanel UpdateContent DownloadControls");
            expect(Wpf + "Border", "BannerPanel ContentOverlay SlideCaption StatusDot ServerStatusDot DownloadPanel");
            expect(Wpf + "Button", "MinimizeButton CloseButton FolderButton WebsiteButton TopupButton RegisterButton RecheckButton PlayButton VulkanModeStandard VulkanModeVulkan DownloadPauseButton " +
                "PreviousSlideButton NextSlideButton SlideDetailsButton HomeTab EventsTab HelpTab QuickNewsButton QuickEventsButton SettingsButton OverlayCloseButton GameSettingsSaveButton");
            expect(Launcher + "SmoothText", "LauncherVersionText BrandWordmark StatusText StatusDetail ServerStatusText SlideTitle SlideCounter OverlayTitle InstalledPatchText PatchTitleText " +
                "PatchIdentityText GameVersionText FilesText ServicesText ReadinessPercent VulkanStatusText DownloadHeading DownloadPercent DownloadBytes DownloadSpeed DownloadEta DownloadFile");
            expect(Wpf + "Image", "HeroImage HeroImageBack LogoImage BannerLogoImage NewsThumbnail EventsThumbnail");
            expect(Wpf + "StackPanel", "SlideDots OverlayBody");
            expect(Wpf + "ProgressBar", "DownloadProgressBar ReadinessBar UpdateBar");
            expect(Wpf + "CheckBox", "VulkanToggle");
            expect(Wpf + "ComboBox", "DownloadLimit");
            // Single throws when no element or more than one carries the name.
            XElement element(string name) => window.Descendants().Single(e => (string)e.Attribute(Xaml + "Name") == name);
            Assert.True(element("LaunchPanel").Descendants(Wpf + "RowDefinition").Count() >= 9);
            Assert.Equal(6, element("DownloadLimit").Elements(Wpf + "ComboBoxItem").Count());
            Assert.Equal("Collapsed", (string)element("ContentOverlay").Attribute("Visibility"));
            // Unkeyed styles map to an empty key, so two unkeyed styles would collide and throw;
            // TargetType is compared as its raw string, such as "Button".
            var styles = window.Root.Element(Wpf + "Window.Resources").Elements(Wpf + "Style").ToDictionary(s => (string)s.Attribute(Xaml + "Key") ?? "", s => (string)s.Attribute("TargetType"));
            Assert.Equal("Button", styles["SlideDotStyle"]);
            Assert.Equal("ComboBox", styles["DarkSelect"]);
            // Every Image Source is joined into one string, and each icon only has to appear
            // somewhere in it as a DynamicResource reference.
            string icons = string.Join(" ", window.Descendants(Wpf + "Image").Select(i => (string)i.Attribute("Source")));
            foreach (string icon in "SettingsIcon MinimizeIcon CloseIcon NextIcon AccentNextIcon PreviousIcon NewsIcon PromoIcon EventsIcon HelpIcon ContactIcon FolderIcon RecheckIcon RegisterIcon".Split(' '))
                Assert.Contains("{DynamicResource " + icon + "}", icons);

            // The assets are read from the test's base directory, so they must be copied to the
            // build output.
            string output = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string file in "Kanit-Regular.ttf Kanit-Medium.ttf Kanit-SemiBold.ttf Kanit-Bold.ttf RussoOne-Regular.ttf".Split(' '))
                Assert.True(File.Exists(Path.Combine(output, "assets", "fonts", file)), file);
            foreach (string file in "hero.png rp-shield.png split-news.png split-events.png".Split(' '))
                Assert.True(File.Exists(Path.Combine(output, "assets", file)), file);
            foreach (string icon in "settings subtract dismiss chevron_right chevron_left news tag calendar_ltr question_circle mail folder arrow_clockwise".Split(' '))
                using (XmlReader svg = XmlReader.Create(Path.Combine(output, "assets", "fluent", icon + ".svg"), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                    Assert.Equal("0 0 24 24", (string)XDocument.Load(svg).Root.Attribute("viewBox"));
            // The slide file must load and contain a slide whose Id is "events".
            Assert.Contains(CarouselContent.Load(Path.Combine(output, "content", "slides.json")), slide => slide.Id == "events");
        }
    }
}
