/*
 * Recovers a location's generation yaw from a saved rotation by checking that its tilt is within
 * save rounding and that its yaw sits near a 22.5° step.
 */
using System;

namespace ValheimLocationRestorer.Logic
{
    // Recupera a rotação de geração de um local a partir da rotação gravada no mundo:
    // a geração só gira em torno de Y, em passos fixos, e o save arredonda os ângulos.
    public static class RotationMath
    {
        public const float GenerationStep = 22.5f;
        public const float SaveQuantization = 0.51f;

        /// <summary>
        /// Fails and leaves the raw yaw when pitch or roll is off by more than 0.51°. For example,
        /// yaw 45.3 divided by 22.5 rounds to step 2 and snaps to 45; it is off by 0.3, so the
        /// method returns 45.
        /// </summary>
        public static bool TryRecoverGenerationYaw(float pitch, float yaw, float roll, out float originalYaw)
        {
            originalYaw = yaw;
            if (Math.Abs(DeltaAngle(pitch, 0f)) > SaveQuantization
                || Math.Abs(DeltaAngle(roll, 0f)) > SaveQuantization)
            {
                return false;
            }

            float snapped = (float)Math.Round(yaw / GenerationStep) * GenerationStep;
            if (Math.Abs(DeltaAngle(yaw, snapped)) > SaveQuantization)
            {
                return false;
            }

            originalYaw = Normalize(snapped);
            return true;
        }

        public static float DeltaAngle(float a, float b)
        {
            // C# remainder keeps the sign of the dividend, so both corrections are needed.
            // DeltaAngle(350, 10) first gives -340, then 20.
            float delta = (b - a) % 360f;
            if (delta > 180f)
            {
                delta -= 360f;
            }

            if (delta <= -180f)
            {
                delta += 360f;
            }

            return delta;
        }

        public static float Normalize(float angle)
        {
            float result = angle % 360f;
            return result < 0f ? result + 360f : result;
        }

        public static float SaveRoundTrip(float angle)
        {
            // Truncates to a half degree, so 33.7 becomes 33.5.
            return (uint)(angle * 2f) * 0.5f;
        }
    }
}
