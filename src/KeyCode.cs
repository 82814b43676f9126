/*
 * Numeric codes for the (key, action, param) triples that the key module callback delivers and
 * that KeyFilter reads and re-emits. The first group picks the key kind, and the later groups give
 * per-kind action codes, button and LED numbers, and device statuses. These groups reuse the same
 * small numbers, so a value only has a meaning together with its argument position and key kind.
 */
namespace KeyControl
{
    public class KeyDefs
    {
        // unit mark
        public const uint KEY_NOP = 0;
        public const uint KEY_DEVICE = 1;
        public const uint KEY_ROTATE = 2;
        public const uint KEY_BUTTON = 3;
        public const uint KEY_LED = 4;
        public const uint KEY_TIMER = 5;

        // device
        public const uint KEY_DEVICE_STATUS = 1;

        // rotate
        public const uint KEY_ROTATE_UP = 1;
        public const uint KEY_ROTATE_DOWN = 2;

        // button
        public const uint KEY_BUTTON_PRESSED = 1;
        public const uint KEY_BUTTON_RELEASED = 2;

        // LED
        public const uint KEY_LED_ON = 1;
        public const uint KEY_LED_OFF = 2;

        // button no
        public const uint KEY_BUTTON_1 = 1;
        public const uint KEY_BUTTON_2 = 2;
        public const uint KEY_BUTTON_3 = 3;
        public const uint KEY_BUTTON_4 = 4;
        public const uint KEY_BUTTON_5 = 5;
        public const uint KEY_BUTTON_6 = 6;
        public const uint KEY_BUTTON_7 = 7;
        public const uint KEY_BUTTON_8 = 8;
        public const uint KEY_BUTTON_9 = 9;
        public const uint KEY_BUTTON_10 = 10;
        /// <summary>
        /// The rotary push button shares number 1 with the first button.
        /// </summary>
        public const uint KEY_BUTTON_ROTATE = KEY_BUTTON_1;

        // LED no
        public const uint KEY_LED_1 = 1;
        public const uint KEY_LED_2 = 2;
        public const uint KEY_LED_3 = 3;
        public const uint KEY_LED_4 = 4;
        public const uint KEY_LED_5 = 5;
        public const uint KEY_LED_TP_OFF = KEY_LED_1;
        public const uint KEY_LED_MEASURING = KEY_LED_2;
        public const uint KEY_LED_STANDBY = KEY_LED_3;
        public const uint KEY_LED_POWER_ON = KEY_LED_4;
        public const uint KEY_LED_HIVOL_ON = KEY_LED_5;

        // device status
        public const uint KEY_DEVICE_OPENED = 1;
        public const uint KEY_DEVICE_LOST = 2;
        public const uint KEY_DEICEV_ERROR = 3;
    }

    public class KeyEventButton
    {
    }

    public class KeyEventRotate
    {
    }

}
