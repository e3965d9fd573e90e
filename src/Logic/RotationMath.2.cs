using System;

namespace ValheimLocationRestorer.Logic
{
    /// <summary>
    /// O jogo escolhe a rotação de cada estrutura gerada de um conjunto fixo
    /// (múltiplo de 22,5°). Assim dá para separar cada peça entre
    /// "colocação original" e "reposição jogável".
    /// </summary>
    public static class RotationMath
    {
        public const float GenerationStep = 22.5f;
        /// <summary>
        /// Tolerance in degrees, just above the 0.5° step of SaveRoundTrip.
        /// </summary>
        public const float SaveQuantization = 0.51f;

        /// <summary>
        /// Recupera o yaw de geração de uma peça que ainda está no formato de
        /// geração. Retorna false para pitch/roll não base ou yaw que não cai
        /// num múltiplo de 22,5°.
        /// </summary>
        public static bool TryRecoverGenerationYaw(float pitch, float yaw, float roll,
                                                   out float originalYaw)
        {
            originalYaw = yaw;
            if (Math.Abs(DeltaAngle(pitch, 0f)) > SaveQuantization) return false;
            if (Math.Abs(DeltaAngle(roll, 0f)) > SaveQuantization) return false;

            // Example: yaw 67.3 rounds to 67.5 (3 × 22.5) and is within 0.51, so it is recovered.
            // Yaw 70 is 2.5 off and is rejected.
            float rounded = (float)Math.Round(yaw / GenerationStep) * GenerationStep;
            if (Math.Abs(DeltaAngle(yaw, rounded)) > SaveQuantization) return false;
            originalYaw = Normalize(rounded);
            return true;
        }

        /// <summary>Diferença assinada de <paramref name="a"/> até <paramref name="b"/>, em (-180, 180].</summary>
        public static float DeltaAngle(float a, float b)
        {
            // In C#, % keeps the sign of the dividend, so d starts in (-360, 360) before the
            // shifts. Example: DeltaAngle(350, 10) = 20.
            float d = (b - a) % 360f;
            if (d > 180f) d -= 360f;
            if (d <= -180f) d += 360f;
            return d;
        }

        public static float Normalize(float angle)
        {
            // Maps into [0, 360); for example, -90 becomes 270.
            float a = angle % 360f;
            return a < 0f ? a + 360f : a;
        }

        /// <summary>
        /// Arredonda o ângulo para baixo em passos de 0,5°.
        /// </summary>
        public static float SaveRoundTrip(float angle)
        {
            // The cast truncates; for example, both 10.7 and 10.99 become 10.5.
            return (uint)(angle * 2f) * 0.5f;
        }
    }
}
