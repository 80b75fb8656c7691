/*
 * Builds a translated message from a ToothProcessorException: the translated main text, the tooth
 * numbers, a period, then each translated reason after a blank line.
 */
using DentalConfig;
using DentalData;
using System.Xml.Serialization;


namespace DentalHelperLib
{
    public static class ErrorI18n
    {
        public static string TranslateError(ToothProcessorException error)
        {
            string message = ConfigBase.Translation[error.WhatWentWrong];
            bool first = true;
            foreach (Tooth t in error.Teeth)
            {
                // The first number follows a space and later ones a comma, so teeth 11 and 12 give
                // "text 11, 12." and no teeth give "text.".
                if (first) { message += " "; }
                else { message += ", "; }
                message += t.ToothNumber.ToString();
                first = false;
            }
            message += ".";

            foreach (string reason in error.Reasons)
            {
                message += "\n\n" + ConfigBase.Translation[reason];
            }
            return message;
        }
    }
}
