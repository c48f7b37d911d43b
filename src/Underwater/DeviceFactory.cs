/*
 * Maps a device name string to a SoldeNiaDevice instance. Listed second-generation names produce a
 * Gen2 built from the name with its spaces removed, and three names produce their own device
 * types. The bare name 1Cam throws NotImplementedException. Any other name, including null, falls
 * back to a Gen2 for 1CamMk5.
 */
using System;
using SymeBex.Extras.Underwater.Auxiliary;
using SymeBex.Extras.Underwater.Cameras;

namespace SymeBex.Extras.Underwater
{
    /// <summary>
    /// Creates underwater devices based on the device name, usually coming from the SoldeNia file
    /// <see cref="SymeBex.Extras.Underwater.SoldeNiaFileReader"/>
    /// </summary>
    public class DeviceFactory
    {
        public static SoldeNiaDevice GetDevice(string deviceName)
        {
            switch (deviceName)
            {
                case "1Cam Alpha":
                case "1Cam Mk5":
                case "1Cam 3D":
                case "1Cam Alpha Plus":
                case "1Cam Lite":
                case "1Cam 4K":
                case "1Cam Mk6":
                case "Sculpin":
                case "Chimaera":
                case "ChimaeraMkII":
                    // Example: "1Cam Alpha Plus" becomes "1CamAlphaPlus"; names without spaces,
                    // such as Sculpin, pass unchanged.
                    return new Gen2(deviceName.Replace(" ", ""));
                case "1Cam":
                    throw new NotImplementedException("Need to create Gen1");
                case "Aquorea":
                    return new Aquorea();
                case "Skate":
                    return new Skate();
                case "Sixgill":
                    return new Sixgill();
                default:
                    return new Gen2("1CamMk5");
            }
        }
    }
}
