/*
 * Exposes ToothPart extension methods that pass their arguments unchanged to the matching
 * RenderEffectProvider TruSmile calls.
 */
using DentalData;

namespace DentalHelperLib
{
	public static class RenderEffectsExtensions
	{
		public static void ApplyTruSmile(
			this ToothPart tp,
			bool forceUpdateOfValueSettings,
			bool forceRedraw) {
			RenderEffectProvider.ApplyTruSmile(tp, forceUpdateOfValueSettings, forceRedraw);
		}

		public static void ClearTruSmile(this ToothPart tp) {
			RenderEffectProvider.ClearTruSmile(tp);
		}
	}
}
