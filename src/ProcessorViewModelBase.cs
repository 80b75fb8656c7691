/*
 * Holds a typed processor and exposes it through the untyped Processor property that the
 * non-generic base declares.
 */
#nullable disable
namespace DentalHelperLib
{
	public abstract class ProcessorViewModelBase<TProcessor> : ProcessorViewModelBaseNonGeneric
		where TProcessor : class, DentalProcessors.Models.Interface.IIProcessor
	{
		public ProcessorViewModelBase(TProcessor processor) {
			m_processor = processor;
		}
		protected TProcessor m_processor {
			get;
			private set;
		}
		public override IProcessor Processor {
			get => m_processor as IProcessor;
			set {
				// A value that is not a TProcessor is stored as null.
				m_processor = value as TProcessor;
			}
		}
	}
}
