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

        [Fact]
        public void Job10_UseStageRecordsTheMicroscopesZAndTiltAndOffRemovesThem()
        {
            Position stage = new Position(null, null, Mm(3).ToBase(), null, Deg(20).ToBase(), null);
            TestHost host = new TestHost(new MicroscopeManager(stage));
            TileSetEditViewModel viewModel = host.ViewModel;

            viewModel.UseStageZ = true;
            viewModel.UseStageT = true;

            Assert.Equal(3.0, InMm(viewModel.OriginZ), 9);
            Assert.Equal(20.0, viewModel.OriginTilt.GetValue(AngleUnit.Degrees), 9);

            viewModel.UseStageZ = false;
            viewModel.UseStageT = false;

            Assert.False(viewModel.UseStageT);
            Assert.Null(host.Layer.Origin.Z);
            Assert.Null(host.Layer.Origin.AT);
            Assert.NotNull(host.Layer.Origin.X);
        }
    }
}
