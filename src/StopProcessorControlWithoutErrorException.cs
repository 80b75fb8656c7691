/*
 * Exceptions that stop a processor control without treating the stop as an error; they derive from
 * the tool-window stop exception.
 */
namespace DentalHelperLib {
    public class StopProcessorControlWithoutErrorException : StopDentalToolWindowException {
        public StopProcessorControlWithoutErrorException() {
        }

        public StopProcessorControlWithoutErrorException(string reason) : base(reason) {
        }
    }

    /// <summary>
    /// The license variant always carries the fixed reason "SoftwareLicenseBlocked".
    /// </summary>
    public class StopProcessorControlWithoutErrorExceptionDueToLicenseBlocked : StopProcessorControlWithoutErrorException {
        public StopProcessorControlWithoutErrorExceptionDueToLicenseBlocked() : base("SoftwareLicenseBlocked") {
        }
    }
}
