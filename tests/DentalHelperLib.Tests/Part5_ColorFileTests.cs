using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace DentalHelperLib.Tests
{
    public class Part5_ColorFileTests
    {
        // The colour file editor's file side: new, duplicated, edited and removed definitions are
        // written to the loaded file at once, each under a unique keyword. (Definitions in the file
        // are checked with WPF's ColorConverter when loading, which Mono lacks, so the file starts
        // without definitions here.)
        [Fact]
        public void EntriesAreAddedDuplicatedEditedAndRemovedInTheFile()
        {
            string path = Path.Combine(Path.GetTempPath(), "Part5_colors.xml");
            File.WriteAllText(path, "<ColorDefinitions>\n</ColorDefinitions>\n");
            var manager = new ColorFileXMLManager();
            Assert.Empty(manager.LoadFile(path));

            PrimaryColorFileEntry first = manager.AddEntry();
            PrimaryColorFileEntry second = manager.AddEntry();
            PrimaryColorFileEntry copy = manager.DuplicateEntry(first);

            string oldKeyword = copy.Keyword;
            copy.Keyword = "ToothPartType.Crown";
            copy.Value = "#FF8000";
            copy.ColorProperties.Add(new ColorFileEntry("#FFFFFF", "ColorSpecular"));
            manager.UpdateEntryInFile(copy, oldKeyword);
            manager.RemoveEntry(second);

            Assert.Equal("ToothPartType.Undefined", first.Keyword);
            Assert.Equal("ToothPartType.Undefined1", second.Keyword);
            Assert.Equal("ToothPartType.Undefined Copy", oldKeyword);
            var definitions = XDocument.Load(path).Root.Elements("ColorDefinition").ToList();
            Assert.Equal(new[] { "ToothPartType.Undefined", "ToothPartType.Crown" }, definitions.Select(d => (string)d.Element("Type")));
            Assert.Equal("#000000", (string)definitions[0].Element("Color"));
            Assert.Equal("#FF8000", (string)definitions[1].Element("Color"));
            Assert.Equal("#FFFFFF", (string)definitions[1].Element("ColorSpecular"));
        }

        // The manager writes an entry back whenever the entry reports a change; an edit of a child
        // property must reach the entry, and the backup taken at selection must not follow it.
        [Fact]
        public void ChildEditsNotifyTheEntryAndTheBackupCloneStaysApart()
        {
            var specular = new ColorFileEntry("#FFFFFF", "ColorSpecular");
            var opacity = new ColorFileEntry("1.0", "Opacity");
            var entry = new PrimaryColorFileEntry("#ff8000", "ToothPartType.Crown", new List<ColorFileEntry> { specular }, new List<ColorFileEntry> { opacity });
            var backup = entry.Clone();
            var changed = new List<string>();
            entry.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            specular.Value = "#000000";
            opacity.Value = "0.500";
            entry.NumericProperties.Add(new ColorFileEntry("2", "Shine"));
            entry.NumericProperties[1].Value = "3";

            Assert.Equal("#FF8000", entry.Value);
            Assert.Equal(new[] { "ColorProperties", "NumericProperties", "NumericProperties", "NumericProperties" }, changed);
            Assert.Equal("#FFFFFF", backup.ColorProperties[0].Value);
            Assert.Equal("1.0", backup.NumericProperties[0].Value);
            Assert.Single(backup.NumericProperties);
        }
    }
}
