/*
 * Exception raised when a tooth part is saved with inconsistent production save options; its
 * message is fixed text.
 */
using System;

namespace DentalData
{
    public class ConstructionInfoFileXMLInconsistencyException : System.Exception
    {
        public ConstructionInfoFileXMLInconsistencyException(ToothPart tp) : base("ConstructionInfoWriter was called with inconsistent SaveToFileForProductionOptions of saved tooth part.")
        {
        }
    }
}
