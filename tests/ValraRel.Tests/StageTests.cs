using System;
using Xunit;

namespace ValraRel.Tests
{
    public class StageTests
    {
        [Fact]
        public void SimulationStage_EnableGivesPositionZero_DisableForgetsIt()
        {
            Stage_Dummy stage = new Stage_Dummy();
            int? reported = -1;
            stage.OnPositionChanged += position => reported = position;

            stage.Init();
            Assert.True(stage.IsInitialized);

            stage.Enable(true);
            Assert.Equal(0, stage.QueryPosition());
            Assert.Equal(0, reported);

            stage.Enable(false);
            Assert.Null(stage.QueryPosition());
            Assert.False(stage.IsHomed);
            Assert.Equal(Tuple.Create(true, true), stage.QueryLimits());
            Assert.Null(stage.QueryEncoder());
        }
    }
}
