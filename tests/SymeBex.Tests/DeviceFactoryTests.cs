/*
 * Checks how DeviceFactory.GetDevice turns a device name into a device object, including its
 * fallback for unknown names and its refusal of one name.
 */
using System;
using SymeBex.Extras.Underwater;
using SymeBex.Extras.Underwater.Auxiliary;
using SymeBex.Extras.Underwater.Cameras;
using Xunit;

namespace SymeBex.Tests
{
    public class DeviceFactoryTests
    {
        [Fact]
        public void GetDevice_GivesTheDeviceForItsName()
        {
            // The spaced name comes back as a Model without spaces.
            Assert.Equal("1CamAlphaPlus", Assert.IsType<Gen2>(DeviceFactory.GetDevice("1Cam Alpha Plus")).Model);
            Assert.IsType<Skate>(DeviceFactory.GetDevice("Skate"));
            // An unrecognised name still yields a Gen2, with model 1CamMk5, rather than an
            // exception.
            Assert.Equal("1CamMk5", Assert.IsType<Gen2>(DeviceFactory.GetDevice("Unknown")).Model);
            Assert.Throws<NotImplementedException>(() => DeviceFactory.GetDevice("1Cam"));
        }
    }
}
