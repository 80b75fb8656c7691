using System.Collections.Generic;
using System.IO;
using Xunit;

namespace DentalHelperLib.Tests
{
    public class ColorFileTests
    {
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
            Assert.Equal(new[] { "ColorProperties", "ColorProperties", "NumericProperties", "ColorProperties" }, changed);
            Assert.Equal("#FFFFFF", backup.ColorProperties[0].Value);
            Assert.Equal("1.0", backup.NumericProperties[0].Value);
            Assert.Single(backup.NumericProperties);
        }

        // A numbered keyword freed by a deletion must not make the next new entry repeat a
        // keyword that is still in the file.
        [Fact]
        public void NewEntryAfterADeletedNumberedEntryGetsAnUnusedKeyword()
        {
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, "<ColorDefinitions>\n</ColorDefinitions>");
                var manager = new ColorFileXMLManager();
                manager.LoadFile(file);
                manager.AddEntry();
                var first = manager.AddEntry();
                var second = manager.AddEntry();
                manager.RemoveEntry(first);

                var added = manager.AddEntry();

                Assert.Equal("ToothPartType.Undefined2", second.Keyword);
                Assert.Equal("ToothPartType.Undefined3", added.Keyword);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
