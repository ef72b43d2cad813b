namespace Sony.RaldaVo.ExternalVideoDevice
{
    // What an external video device is used for; each mode keeps its settings on the layer of its value.
    public enum DeviceMode
    {
        Preview = 1,
        Print = 2,
        /// <summary>
        /// Pages compare modes with ==, so combined flags select no layout.
        /// </summary>
        Capture = 4
    };
}
