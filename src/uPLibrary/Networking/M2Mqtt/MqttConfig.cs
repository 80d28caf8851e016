/*
 * Holds one process-wide flag that any code may read or set.
 */
namespace uPLibrary.Networking.M2Mqtt
{
    public class MqttConfig
    {
        /// <summary>
        /// Starts false until some caller sets it.
        /// </summary>
        public static bool IsMqttConnectedAndRunning = false;
    }
}
