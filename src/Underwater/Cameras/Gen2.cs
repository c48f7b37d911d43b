namespace SymeBex.Extras.Underwater.Cameras
{
    /// <summary>
    /// A second generation camera, e.g. a 1Cam Alpha Plus.
    /// </summary>
    public class Gen2 : SoldeNiaDevice
    {
        /// <summary>
        /// Creates a new instance of the <see cref="Gen2"/> class.
        /// </summary>
        /// <param name="model">Model name without spaces, e.g. "1CamAlphaPlus".</param>
        public Gen2(string model)
        {
            Model = model;
        }

        /// <summary>
        /// The camera's model name.
        /// </summary>
        public string Model { get; }
    }
}
