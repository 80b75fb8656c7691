/*
 * Reads a named setting from the shared Config.ApplicationSettings object so that XAML markup can
 * use it as a value. The member name is looked up by reflection on ApplicationSettingsProviderCAD,
 * first as a field and then as a property, so a field wins when both share the name. Every failed
 * check ends in an exception from ProvideValue rather than a default value.
 */
using DentalData;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;

namespace DentalHelperLib
{
    public class ApplicationSettingCADExtension : MarkupExtension
    {
        /// <summary>
        /// Name of the member to read. It is set only through the constructor, which lets markup
        /// pass it as a positional argument.
        /// </summary>
        private string Key { get; set; }

        public ApplicationSettingCADExtension(string key)
        {
            this.Key = key;
        }

        /// <summary>
        /// The checks run in a fixed order: provider, key, member lookup, then settings instance.
        /// The first one that fails throws.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            try
            {
                // A provider without IProvideValueTarget means the call did not come from the XAML
                // parser's context, so it is rejected before any reflection work.
                if (!(serviceProvider is IProvideValueTarget))
                {
                    throw new Exception("ApplicationSettingCADExtension: serviceProvider isn't IProvideValueTarget!");
                }

                if (string.IsNullOrEmpty(Key))
                {
                    throw new Exception("ApplicationSettingCADExtension: Key isn't set!");
                }

                // GetField and GetProperty without binding flags only find public members. A
                // non-public setting therefore ends in the "doesn't contain field" exception.
                MemberInfo settingMemberInfo = typeof(ApplicationSettingsProviderCAD).GetField(Key);

                if (settingMemberInfo == null)
                {
                    settingMemberInfo = typeof(ApplicationSettingsProviderCAD).GetProperty(Key);
                }

                if (settingMemberInfo == null)
                {
                    throw new Exception("ApplicationSettingCADExtension: ApplicationSettings doesn't contain field\"" + Key + "\"");
                }

                if (Config.ApplicationSettings == null)
                {
                    throw new Exception("ApplicationSettingCADExtension: ApplicationSettings instance isn't initialized");
                }

                if (settingMemberInfo != null)
                {
                    if (Config.ApplicationSettings != null)
                    {
                        if (settingMemberInfo is FieldInfo)
                        {
                            return (settingMemberInfo as FieldInfo).GetValue(Config.ApplicationSettings);
                        }
                        else
                        {
                            return (settingMemberInfo as PropertyInfo).GetValue(Config.ApplicationSettings);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Every exception from the checks and from reflection comes here, including the
                // ones thrown above. With a debugger attached the original is rethrown with its
                // stack; otherwise the caller sees only the generic message below.
                if (Debugger.IsAttached)
                {
                    throw;
                }

                throw new Exception("ApplicationSettings are inconsistent. It is strongly recommended to stop working and to resolve the issue!");
            }

            IProvideValueTarget ipvt = serviceProvider as IProvideValueTarget;

            if (ipvt != null)
            {
                // DependencyProperties are not initializing. Attaching properties are initializing.
                if (ipvt.TargetProperty as DependencyProperty != null)
                {
                    return DependencyProperty.UnsetValue;
                }
            }

            return null;
        }
    }
}
