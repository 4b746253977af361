namespace Rendario.Applications.Perseus.Common.ViewModels.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Rendario.Applications.Perseus.Base;
    using Rendario.Applications.Perseus.Base.Types;
    using Rendario.Applications.Perseus.Base.Types.Conversions;
    using Rendario.Applications.Perseus.Host;
    using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
    using Rendario.Types;
    using Xunit;
    using static TestHost;

    /// <summary>
    /// One test for each job of shared/JOBS.md, numbered as there.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void Job01_OpeningALayerRefreshesCountsEditabilityAndDiskSpace()
        {
            TestHost host = new TestHost();
            TileSetEditViewModel viewModel = host.ViewModel;
            Assert.True(viewModel.TilesXYLocked);

            host.Refresh();

            Assert.True(viewModel.IsEditable);
            Assert.Equal(12, viewModel.TotalTiles);
            Assert.Equal(12, viewModel.TilesToAcquire);
            Assert.Equal(12L * 1024 * 768, viewModel.DiskSpaceNeeded.SpaceNeeded);
            Assert.False(viewModel.CanEditAcquisitionParameters);
            Assert.False(viewModel.CanEditDisplayName);
        }
    }
}
