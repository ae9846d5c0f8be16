using System;
using Misaria.Norterel.Standalone.Common.Environment;
using Xunit;

namespace Misaria.Norterel.Standalone.Common.Tests
{
    public class EnvironmentTests
    {
        // App kill mode, not an administrator: the tool restarts itself elevated and waits.
        [Fact]
        public void RunElevatedWaitsAndTellsExitCodeZeroFromOthers()
        {
            Assert.True(EnvironmentUtils.RunElevated("/bin/sh", "-c \"exit 0\"", true));
            Assert.False(EnvironmentUtils.RunElevated("/bin/sh", "-c \"exit 3\"", true));
        }

        // Initialize mode starts the service; clear mode stops it (sc is stubs/sc here).
        [Fact]
        public void ServiceStartsOnceAndStops()
        {
            if (StandaloneServiceController.Running)
            {
                StandaloneServiceController.Stop();
            }

            StandaloneServiceController.SetWakeupAutomaticStart();
            StandaloneServiceController.Start();
            Assert.True(StandaloneServiceController.Running);
            Assert.Throws<InvalidOperationException>(() => StandaloneServiceController.Start());

            StandaloneServiceController.Stop();
            Assert.False(StandaloneServiceController.Running);
        }
    }
}
