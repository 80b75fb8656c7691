/*
 * Checks ApplicationSettingCADExtension.ProvideValue, which should read the setting named in its
 * constructor from Config.ApplicationSettings and throw when that name is unknown or the service
 * provider is null.
 */
using System;
using System.Windows.Markup;
using DentalData;
using Xunit;

namespace DentalHelperLib.Tests
{
    /// <summary>
    /// The XAML markup extension that reads a CAD setting.
    /// </summary>
    public class XamlHelperTests
    {
        /// <summary>
        /// Answers every GetService request with itself, so a lookup for IProvideValueTarget
        /// succeeds while the target object and property stay null.
        /// </summary>
        private class Target : IServiceProvider, IProvideValueTarget
        {
            public object TargetObject => null;

            public object TargetProperty => null;

            public object GetService(Type serviceType) => this;
        }

        [Fact]
        public void SettingNamedInXamlIsReadFromTheApplicationSettings()
        {
            Config.ApplicationSettings.ShowHideObjectsWithMouseButtonDisplayString = "Ctrl+Right";

            var value = new ApplicationSettingCADExtension("ShowHideObjectsWithMouseButtonDisplayString").ProvideValue(new Target());

            Assert.Equal("Ctrl+Right", value);
        }

        [Fact]
        public void UnknownSettingOrMissingTargetIsReportedAsInconsistentSettings()
        {
            // Assert.Throws in xUnit matches the exact type, so both failures must throw a plain
            // Exception rather than a subclass.
            var unknown = Assert.Throws<Exception>(() => new ApplicationSettingCADExtension("NoSuchSetting").ProvideValue(new Target()));
            var noTarget = Assert.Throws<Exception>(() => new ApplicationSettingCADExtension("AppDir").ProvideValue(null));

            Assert.StartsWith("ApplicationSettings are inconsistent", unknown.Message);
            Assert.StartsWith("ApplicationSettings are inconsistent", noTarget.Message);
        }
    }
}
