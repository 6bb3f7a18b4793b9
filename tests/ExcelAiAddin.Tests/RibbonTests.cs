/*
 * Parses the ribbon XML returned for a workbook and checks it sets onLoad, has exactly one "AI
 * Assistant" tab, and that tab's one button calls OnToggleChat.
 */
using System.Xml.Linq;
using Xunit;

namespace ExcelAiAddin.Tests
{
    public class RibbonTests
    {
        [Fact]
        public void CustomUiHasAnAiAssistantTabWithTheToggleButton()
        {
            var ui = XDocument.Parse(new ExcelAiRibbon().GetCustomUI("Microsoft.Excel.Workbook"));
            // Element names must carry this namespace or the lookups match nothing.
            XNamespace ns = "http://schemas.microsoft.com/office/2009/07/customui";
            Assert.Equal("OnLoad", (string)ui.Root.Attribute("onLoad"));
            var tab = Assert.Single(ui.Descendants(ns + "tab"));
            Assert.Equal("AI Assistant", (string)tab.Attribute("label"));
            Assert.Equal("OnToggleChat", (string)Assert.Single(tab.Descendants(ns + "button")).Attribute("onAction"));
        }
    }
}
