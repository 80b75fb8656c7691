/*
 * Marker attribute for classes that carries no data, only its presence.
 */
using System;

namespace DentalHelperLib
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ProcessorMustRunInWizardAttribute : System.Attribute
    {
    }
}
