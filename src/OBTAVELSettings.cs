namespace OBTAVEL
{
    /// <summary>
    /// The module's settings; every switch is off by default.
    /// </summary>
    public class OBTAVELSettings
    {
        public static readonly OBTAVELSettings settings = new OBTAVELSettings();

        public bool audio_controller_debug = false;
    }
}
