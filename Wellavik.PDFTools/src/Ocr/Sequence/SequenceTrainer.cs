namespace Wellavik.PDFTools.Ocr.Sequence
{
    using System;

    /// <summary>
    /// Treiberebene des CRNN/CTC-Trainings: pro Schritt optional eine
    /// deterministische <see cref="LineDegradation.Degrade"/>-Augmentierung und
    /// genau ein <see cref="CrnnConvLineModel.TrainStep"/>-Schritt.
    /// </summary>
    public static class SequenceTrainer
    {
        /// <summary>
        /// Ein Schritt: optional degradieren, dann
        /// <see cref="CrnnConvLineModel.TrainStep"/> aufrufen; gibt den
        /// CTC-Verlust zur&#252;ck.
        /// </summary>
        /// <param name="model">Netz.</param>
        /// <param name="line">Zeilenbild.</param>
        /// <param name="labels">Labels.</param>
        /// <param name="learningRate">Lernrate.</param>
        /// <param name="degradeRng">Bildrauschen-RNG; <see langword="null"/> deaktiviert die Augmentierung.</param>
        /// <returns>CTC-Verlust des Schritts.</returns>
        public static double TrainStep(
            CrnnConvLineModel model,
            double[][] line,
            int[] labels,
            double learningRate,
            DeterministicRandom? degradeRng = null)
        {
            ArgumentNullException.ThrowIfNull(model);
            ArgumentNullException.ThrowIfNull(line);
            ArgumentNullException.ThrowIfNull(labels);
            // Without an rng the model trains on line as given. Degrade works on a copy, and the
            // rng advances each step, so steps sharing one rng get different augmentations.
            double[][] Input = degradeRng is null
                ? line
                : LineDegradation.Degrade(line, degradeRng);
            return model.TrainStep(Input, labels, learningRate);
        }
    }
}
