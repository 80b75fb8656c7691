/*
 * Marker attribute for classes; it has no members, so only its presence matters.
 */
using System;

namespace DentalHelperLib
{
    [AttributeUsage(System.AttributeTargets.Class)]
    public class ProcessorMustRunInWizardAttribute : System.Attribute
    {
    }
}
