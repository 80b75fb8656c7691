/*
 * Keeps one XML color file open in memory and writes edits made to PrimaryColorFileEntry objects
 * back into it. LoadFile must run first: it parses the file, stores the document and path in
 * shared fields, and turns each ColorDefinition element into an entry. The update, add, duplicate
 * and remove methods then find elements in that same document by the text of their Type child, and
 * each saves the whole document back to the stored path. Definitions are matched through the first
 * element with a given Type, and CheckIfKeywordExists appends a number to new keywords to keep
 * them distinct.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace DentalHelperLib
{
    /// <summary>
    /// Routines for loading/saving color definition files
    /// </summary>
    class ColorFileXMLManager
    {
        /// <summary>
        /// Each definition is a ColorDefinition element whose Type child holds the keyword and
        /// whose Color child holds the main color string.
        /// </summary>
        private const string COLORDEFINITION_IDENTIFIER = "ColorDefinition";
        private const string KEYWORD_IDENTIFIER = "Type";
        private const string MAINCOLOR_IDENTIFIER = "Color";

        /// <summary>
        /// Set by LoadFile and read by every other public method, so those methods need LoadFile to
        /// have run first.
        /// </summary>
        private XDocument _loadedFile;
        private string _filePath;

        /// <summary>
        /// Child element names whose values must parse as colors; one bad value marks the whole
        /// definition invalid.
        /// </summary>
        private readonly HashSet<string> COLOR_PROPERTY_IDENTIFIERS = new HashSet<string>()
        {
            "ColorSpecular", "ColorAmbient", "ColorSceneAmbient", "ColorEmission",
            "SelectedColor", "FreeformColor"
        };
        /// <summary>
        /// Child element names kept as plain text without checking; a child whose name is in
        /// neither set is not placed in the loaded entry.
        /// </summary>
        private readonly HashSet<string> NUMERIC_PROPERTY_IDENTIFIERS = new HashSet<string>()
        {
            "Opacity", "Shine",
            "LightingOverrideDiffuse", "LightingOverrideSpecular", "LightingOverrideAmbient", "LightingOverrideShine",
            "LigthingOverrideMode", "TextureLightingOverrideSettingsBaseType", "TextureWhiteMode",
            "BackSideColorScaling"
        };

        /// <summary>
        /// Returns one entry per valid ColorDefinition anywhere in the document, in document order;
        /// definitions with a missing or unparsable main color or color property are left out, and
        /// their keywords are reported together in one message box.
        /// </summary>
        public List<PrimaryColorFileEntry> LoadFile(string filePath)
        {
            var colorDefinitionEntries = new List<PrimaryColorFileEntry>();
            var invalidColorEntries = new List<string>();

            // PreserveWhitespace keeps the file's existing layout, so later saves change only the
            // edited definitions.
            _loadedFile = XDocument.Load(filePath, LoadOptions.PreserveWhitespace);
            _filePath = filePath;

            foreach (XElement element in _loadedFile.Descendants(COLORDEFINITION_IDENTIFIER))
            {
                var colorProperties = new List<ColorFileEntry>();
                var numericProperties = new List<ColorFileEntry>();
                string? keyword = element.Element(KEYWORD_IDENTIFIER)?.Value;
                string? colorValue = element.Element(MAINCOLOR_IDENTIFIER)?.Value;
                // A missing Color child gives null, which isValidColor rejects.
                bool isInvalid = !isValidColor(colorValue);

                foreach (XElement childElement in element.Elements())
                {
                    if (COLOR_PROPERTY_IDENTIFIERS.Contains(childElement.Name.LocalName))
                    {
                        if (!isValidColor(childElement.Value))
                        {
                            isInvalid = true;
                            // The invalid definition is discarded, so its remaining children need
                            // not be read.
                            break;
                        }

                        colorProperties.Add(new ColorFileEntry(childElement.Value, childElement.Name.LocalName));
                    }
                    // The two name sets share no names, so each child lands in at most one list.
                    if (NUMERIC_PROPERTY_IDENTIFIERS.Contains(childElement.Name.LocalName))
                    {
                        numericProperties.Add(new ColorFileEntry(childElement.Value, childElement.Name.LocalName));
                    }
                }

                if (isInvalid)
                {
                    // The keyword is null when the definition has no Type child; string.Join shows
                    // it as empty text.
                    invalidColorEntries.Add(keyword);
                    continue;
                }

                var colorEntry = new PrimaryColorFileEntry(colorValue, keyword, colorProperties, numericProperties);
                colorDefinitionEntries.Add(colorEntry);
            }

            if (invalidColorEntries.Count > 0)
            {
                DentalConfig.ExoMessageBox.Show("The defintion(s) for\n\"" + string.Join("\",\n\"", invalidColorEntries.ToArray()) + "\ncontain invalid color strings." +
                    "They will not be displayed.");
            }

            return colorDefinitionEntries;
        }

        /// <summary>
        /// Replaces the definition of the changed entry in the underlying XML file
        /// </summary>
        /// <param name="changedEntry"></param>
        /// <param name="itemKeyword">
        /// The keyword the entry possessed BEFORE the change
        /// </param>
        public void UpdateEntryInFile(PrimaryColorFileEntry changedEntry, string itemKeyword)
        {
            // The lookup uses the old keyword because the changed entry may already carry a new
            // one; only the first match is rewritten.
            XElement? targetColorDefinition =
                _loadedFile.Descendants(COLORDEFINITION_IDENTIFIER).FirstOrDefault(
                    cd => cd.Element(KEYWORD_IDENTIFIER)?.Value == itemKeyword
                );

            if (targetColorDefinition == null)
            {
                // With no matching definition the file is neither changed nor saved.
                return;
            }

            // The element is rebuilt from scratch, so attributes and any children the entry does
            // not hold, such as unknown element names, are lost.
            targetColorDefinition.RemoveAll();

            // Newline text nodes put each child on its own line; the written order is Type, Color,
            // color properties, then numeric properties.
            targetColorDefinition.Add(Environment.NewLine);
            targetColorDefinition.Add(new XElement(KEYWORD_IDENTIFIER, changedEntry.Keyword), Environment.NewLine);
            targetColorDefinition.Add(new XElement(MAINCOLOR_IDENTIFIER, changedEntry.Value), Environment.NewLine);

            foreach (ColorFileEntry property in changedEntry.ColorProperties)
            {
                targetColorDefinition.Add(new XElement(property.Keyword, property.Value), Environment.NewLine);
            }
            foreach (ColorFileEntry property in changedEntry.NumericProperties)
            {
                targetColorDefinition.Add(new XElement(property.Keyword, property.Value), Environment.NewLine);
            }

            _loadedFile.Save(_filePath);
        }

        /// <summary>
        /// Appends a definition with black as the main color and a placeholder keyword made
        /// distinct, saves the file and returns the matching entry with empty property lists.
        /// </summary>
        public PrimaryColorFileEntry AddEntry()
        {
            string keyword = "ToothPartType.Undefined";

            keyword = CheckIfKeywordExists(keyword);

            var newEntry = new PrimaryColorFileEntry("#000000", keyword);

            var newColorDef = new XElement(COLORDEFINITION_IDENTIFIER);

            newColorDef.Add(Environment.NewLine);
            newColorDef.Add(new XElement(KEYWORD_IDENTIFIER, newEntry.Keyword), Environment.NewLine);
            newColorDef.Add(new XElement(MAINCOLOR_IDENTIFIER, newEntry.Value), Environment.NewLine);


            // The definition goes at the end of the root element, followed by two newlines that
            // leave a blank line after it.
            _loadedFile.Root.Add(newColorDef, Environment.NewLine, Environment.NewLine);
            _loadedFile.Save(_filePath);

            return newEntry;
        }

        /// <summary>
        /// Duplicates color entry in xml and object
        /// makes sure it has a unique keyword
        /// </summary>
        /// <param name="entryToDuplicate">entry to be duplicated</param>
        public PrimaryColorFileEntry DuplicateEntry(PrimaryColorFileEntry entryToDuplicate)
        {
            XElement? colorDefinition =
                _loadedFile.Descendants(COLORDEFINITION_IDENTIFIER).FirstOrDefault(
                    cd => cd.Element(KEYWORD_IDENTIFIER)?.Value == entryToDuplicate.Keyword
                );
            // The XElement copy constructor copies the whole subtree, so the copy also keeps
            // children that the entry object does not hold.
            XElement newColorDefinition = new XElement(colorDefinition);

            // Example: copying "A" tries "A Copy"; if a definition already has that keyword, the
            // helper turns it into "A Copy1".
            string keyword = entryToDuplicate.Keyword + " Copy";
            keyword = CheckIfKeywordExists(keyword);
            // Only the first Type element in the copy receives the new keyword.
            newColorDefinition.Descendants(KEYWORD_IDENTIFIER).First().Value = keyword;
            // The copy is placed directly after its source, with two newlines between them.
            colorDefinition.AddAfterSelf(Environment.NewLine, Environment.NewLine, newColorDefinition);

            _loadedFile.Save(_filePath);

            // The returned object is cloned from the entry, not read from the XML, and only its
            // keyword is changed to match the new element.
            var clonedEntry = entryToDuplicate.Clone();
            clonedEntry.Keyword = keyword;

            return clonedEntry;
        }

        /// <summary>
        /// Removes supplied entry from xml
        /// </summary>
        /// <param name="entryToDelete">entry to be removed</param>
        public void RemoveEntry(PrimaryColorFileEntry entryToDelete)
        {
            // Only the first definition with this keyword is removed.
            XElement? colorDefinition =
                _loadedFile.Descendants(COLORDEFINITION_IDENTIFIER).FirstOrDefault(
                    cd => cd.Element(KEYWORD_IDENTIFIER)?.Value == entryToDelete.Keyword
                );

            colorDefinition.Remove();

            _loadedFile.Save(_filePath);
        }

        #region Helper Methods

        /// <summary>
        /// Counts definitions whose keyword ends with the given text plus optional digits and
        /// appends that count, or the next unused number if that keyword is taken; with "A Copy"
        /// and "A Copy1" present, "A Copy" becomes "A Copy2".
        /// </summary>
        private string CheckIfKeywordExists(string keyword)
        {
            // The pattern is the keyword followed by optional trailing digits and has no start
            // anchor, so it also matches keywords that merely end with this text.
            var elementsWithEqualKeyword = _loadedFile.Descendants(COLORDEFINITION_IDENTIFIER).Where(
                cd => Regex.Match(cd.Element(KEYWORD_IDENTIFIER)?.Value ?? string.Empty, (keyword + @"\d*$")).Success
                );

            if (elementsWithEqualKeyword.Count() > 0)
            {
                // Numbering starts at the match count: with only "X" present the count is 1 and
                // "X1" is free, giving "X1"; with "X" and "X3" present the count is 2 and "X2" is
                // free, giving "X2".
                int suffix = elementsWithEqualKeyword.Count();
                // Raises the suffix until no definition has exactly keyword plus suffix, which
                // covers gaps and out-of-order numbering.
                while (_loadedFile.Descendants(COLORDEFINITION_IDENTIFIER).Any(
                    cd => cd.Element(KEYWORD_IDENTIFIER)?.Value == keyword + suffix.ToString()))
                {
                    suffix++;
                }
                keyword += suffix.ToString();
            }

            // With no match the keyword is returned unchanged.
            return keyword;
        }

        /// <summary>
        /// A string counts as valid when WPF's ColorConverter accepts it, for example "#FF0000" or
        /// a named color such as "Red"; null is invalid.
        /// </summary>
        private bool isValidColor(string? code)
        {
            if (code == null)
            {
                return false;
            }

            try
            {
                // The converted color is discarded; only whether parsing throws a FormatException
                // matters.
                System.Windows.Media.ColorConverter.ConvertFromString(code);
            }
            catch (FormatException e)
            {
                return false;
            }

            return true;
        }

        #endregion
    }
}
