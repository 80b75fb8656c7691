/*
 * Checks how RenderEffectProvider picks a render-effect preset for a tooth part from a folder of
 * .renderEffect files. The folder holds a general file per part type, a copy inside a
 * material-named subfolder, a tooth-colour file and a full-anatomy file. The choice depends on the
 * part type, the material name with ignored suffixes such as HT removed, the milling-colour flag
 * and the draw mode. Further tests cover which draw modes the settings allow, how effect file
 * names are parsed, and how smile-design colours are found.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using DentalData;
using Xunit;

namespace DentalHelperLib.Tests
{
    public class RenderEffectProviderTests
    {
        // One folder for the whole class: the provider lists the effect files of RenderEffectsDir once.
        private static readonly string Dir = MakeEffectsDir();

        /// <summary>
        /// Each file is saved with a distinct effect name: TSD, Zirconia, Enamel and Plaster. An
        /// assertion on RenderEffectName therefore shows which file was chosen.
        /// </summary>
        private static string MakeEffectsDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "part9-effects-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "Zirconia"));
            DentalConfig.RenderEffectSettings.RenderEffectSettings.Save(new DentalConfig.RenderEffectSettings.RenderEffectSettings("TSD"), Path.Combine(dir, "CrownAnatomic.renderEffect"));
            DentalConfig.RenderEffectSettings.RenderEffectSettings.Save(new DentalConfig.RenderEffectSettings.RenderEffectSettings("Zirconia"), Path.Combine(dir, "Zirconia", "CrownAnatomic.renderEffect"));
            DentalConfig.RenderEffectSettings.RenderEffectSettings.Save(new DentalConfig.RenderEffectSettings.RenderEffectSettings("Enamel"), Path.Combine(dir, "Enamel_A2.renderEffect"));
            DentalConfig.RenderEffectSettings.RenderEffectSettings.Save(new DentalConfig.RenderEffectSettings.RenderEffectSettings("Plaster"), Path.Combine(dir, "Fullanatomy.renderEffect"));
            return dir + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// xUnit builds a new instance for every test, so these settings are set again before each
        /// one. The HT suffix is what lets ZirconiaHT reach the Zirconia folder.
        /// </summary>
        public RenderEffectProviderTests()
        {
            Config.ApplicationSettings.RenderEffectsDir = Dir;
            Config.ApplicationSettings.RenderEffectMaterialNameFolderIgnoredSuffixes = new List<string> { "HT" };
        }

        // The host asks for the preset of a part; the material's folder wins over the general one.
        [Fact]
        public void PartGetsThePresetOfItsMaterialFolderElseTheGeneralOne()
        {
            var crown = new ToothPart { PartType = ToothPartType.CrownAnatomic };

            // ZirconiaHT without HT names the Zirconia folder, whose CrownAnatomic file wins. Gold
            // has no folder, so the general CrownAnatomic file (TSD) is used. Gingiva has no file
            // and gives null.
            Assert.Equal("Zirconia", RenderEffectProvider.GetRenderEffectSettings(crown, new List<int> { 11 }, "ZirconiaHT").RenderEffectName);
            Assert.Equal("TSD", RenderEffectProvider.GetRenderEffectSettings(crown, new List<int> { 11 }, "Gold").RenderEffectName);
            Assert.Null(RenderEffectProvider.GetRenderEffectSettings(new ToothPart { PartType = ToothPartType.Gingiva }, new List<int>()));
        }

        // The draw mode chooses the preset: AllPlaster switches a plaster-mode part to the plaster
        // preset, IgnoreMaterials leaves the material folder out; milling material colours take
        // the material's folder only.
        [Fact]
        public void DrawModeAndMillingColoursChooseThePreset()
        {
            // The plaster-mode part list is static and is put back in finally.
            var plasterParts = ToothPartTypeCollection.TruSmileAllPlasterModeParts;
            try
            {
                ToothPartTypeCollection.TruSmileAllPlasterModeParts = new ToothPartTypeCollection(ToothPartType.CrownAnatomic);
                var crown = new ToothPart { PartType = ToothPartType.CrownAnatomic };
                var teeth = new List<int> { 11 };

                // AllPlaster yields Plaster even with material ZirconiaHT and colour A2.
                // IgnoreMaterials skips the Zirconia folder and falls back to TSD. With the
                // milling-colour flag true, Zirconia comes from its folder, but Gold gives null
                // instead of the general file.
                Assert.Equal("Plaster", RenderEffectProvider.GetRenderEffectSettings(crown, teeth, "ZirconiaHT", "A2", null, RenderEffectDrawMode.AllPlaster).RenderEffectName);
                Assert.Equal("TSD", RenderEffectProvider.GetRenderEffectSettings(crown, teeth, "ZirconiaHT", null, null, RenderEffectDrawMode.IgnoreMaterials).RenderEffectName);
                Assert.Equal("Zirconia", RenderEffectProvider.GetRenderEffectSettings(crown, teeth, "ZirconiaHT", null, true, RenderEffectDrawMode.Default).RenderEffectName);
                Assert.Null(RenderEffectProvider.GetRenderEffectSettings(crown, teeth, "Gold", null, true, RenderEffectDrawMode.Default));
            }
            finally
            {
                ToothPartTypeCollection.TruSmileAllPlasterModeParts = plasterParts;
            }
        }

        [Fact]
        public void AllowedDrawModesFollowTheSettingsAndPutIgnoreMaterialsAfterDefault()
        {
            // With plaster, natural and ignore-materials allowed, the expected list is Default,
            // then IgnoreMaterials, then AllPlaster and AllNatural. Passing true as the second
            // argument drops AllNatural, since its smile-design setting is off.
            var s = Config.ApplicationSettings;
            s.TruSmileAllowAllPlaster = true;
            s.TruSmileAllowAllCeramic = false;
            s.TruSmileAllowAllNatural = true;
            s.TruSmileAllowAllNaturalInSmileDesign = false;
            s.TruSmileAllowAllDistinguished = false;
            s.TruSmileAllowIgnoreMaterials = true;

            Assert.Equal(new[] { RenderEffectDrawMode.Default, RenderEffectDrawMode.IgnoreMaterials, RenderEffectDrawMode.AllPlaster, RenderEffectDrawMode.AllNatural },
                RenderEffectProvider.GetAllowedRenderEffectDrawModes(false, false).ToArray());
            Assert.DoesNotContain(RenderEffectDrawMode.AllNatural, RenderEffectProvider.GetAllowedRenderEffectDrawModes(false, true));

            // AllDistinguished is switched off above, so the start mode falls back to Default.
            s.TruSmileDefaultDrawModeOnStart = "AllDistinguished";
            Assert.Equal(RenderEffectDrawMode.Default, RenderEffectProvider.GetTruSmileDefaultDrawModeOnStart());
        }

        [Fact]
        public void EffectFileNamesAreParsedAndAToothColourFindsItsFile()
        {
            // The name splits at underscores. Enamel is the name, colorA2 yields colour A2, and
            // the lite suffix marks a lite effect and is left out of NameWithColor. An empty file
            // name throws ArgumentException.
            var info = new RenderEffectProvider.RenderEffectFileNameInfo("Enamel_colorA2_lite.renderEffect");
            Assert.Equal(("Enamel", "A2", "Enamel_colorA2", true), (info.Name, info.ToothColorName, info.NameWithColor, info.IsLiteEffect));
            Assert.Throws<ArgumentException>(() => new RenderEffectProvider.RenderEffectFileNameInfo(""));

            // The colour lookup ignores case, so a2 finds Enamel_A2.renderEffect. B3 has no file
            // and gives null.
            Assert.Equal("Enamel_A2.renderEffect", RenderEffectProvider.FindRenderEffectFileNameByToothColorRenderEffectName("a2"));
            Assert.Null(RenderEffectProvider.FindRenderEffectFileNameByToothColorRenderEffectName("B3"));
            // The candidates are the full material name, then the name with a matching suffix
            // removed. TX does not end ZirconiaHT and adds nothing.
            Assert.Equal(new[] { "ZirconiaHT", "Zirconia" }, RenderEffectProvider.GetPossibleMaterialFolderNames("ZirconiaHT", new[] { "HT", "T" + "X" }));
        }

        [Fact]
        public void SmileDesignColoursComeFromHtmlCodesTheJawOrTheHostColours()
        {
            // A name may be an HTML colour code, a key in the jaw's smile-design colours, or a key
            // in the host's ColorParams table. For the HTML case, colours are compared by ARGB
            // value only.
            var jaw = new Jaw { smileDesignSettings = new Jaw.SmileDesignSettings { colors = new Dictionary<string, Color> { ["Lip"] = Color.Red } } };

            Assert.Equal(Color.FromArgb(0x12, 0x34, 0x56).ToArgb(), RenderEffectProvider.GetSmileDesignColor("#123456", jaw).Value.ToArgb());
            Assert.Equal(Color.Red, RenderEffectProvider.GetSmileDesignColor("Lip", jaw));
            // Adds a test-only key to the shared host colour table.
            DentalConfig.ColorParams.Colors["TestSmileDesignTeeth"] = Color.Blue;
            Assert.Equal(Color.Blue, RenderEffectProvider.GetSmileDesignColor("TestSmileDesignTeeth", jaw));
            Assert.Null(RenderEffectProvider.GetSmileDesignColor("", jaw));
        }
    }
}
