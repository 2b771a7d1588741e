/*
 * Immutable on/off flags for four LEDs in one pairing step, set once in the constructor and read
 * back through the four getters.
 */
namespace melmelor
{
    public class LEDSequence
    {
       private bool redOn, yellowOn, orangeOn, blueOn;

        /// <summary>
        /// Flags bind by position in the order red, yellow, orange, blue, so callers must pass them
        /// in that order.
        /// </summary>
        public LEDSequence(bool redOn, bool yellowOn, bool orangeOn, bool blueOn)
        {
            this.redOn = redOn;
            this.yellowOn = yellowOn;
            this.orangeOn = orangeOn;
            this.blueOn = blueOn;
        }

        public bool isBlueOn()
        {
            return blueOn;
        }

        public bool isYellowOn()
        {
            return yellowOn;
        }

        public bool isOrangeOn()
        {
            return orangeOn;
        }

        public bool isRedOn()
        {
            return redOn;
        }
    }
}
