/*
 * Two small mutable holders: DecoderState groups an enable flag, predictor settings and a list of
 * modular transforms; MaxSampleValueHolder carries a limit defaulting to 0xFFFFFF.
 */
namespace Transforms
{
	using App.Vp8Codec;

	internal sealed class DecoderState
	{
		public bool IsEnabled { get; set; }
		public PredictorParameters Config { get; set; } = new PredictorParameters();
		public System.Collections.Generic.List<ModularTransform> Items { get; } = new System.Collections.Generic.List<ModularTransform>();
	}

	internal sealed class MaxSampleValueHolder
	{
		public int Limit { get; set; } = 0xFF_FFFF;
	}
}
