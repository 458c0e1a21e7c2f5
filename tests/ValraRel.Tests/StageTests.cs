/*
 * Wires a view model to the simulation stage, then checks that enabling and disabling the stage
 * updates the view model's enabled, position, limits and homed properties and raises change
 * notifications. The test never calls the view model to bring this about.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Xunit;

namespace ValraRel.Tests
{
    public class StageTests
    {
        [Fact]
        public void SimulationStage_ReportsItsStateToTheMainWindowViewModel()
        {
            // Config's constructor checks Windows ACLs, so the test skips it.
            Config config = (Config)FormatterServices.GetUninitializedObject(typeof(Config));
            // GetUninitializedObject leaves every field null or zero, and UserConfig is the only
            // field set here.
            config.UserConfig = new UserConfig();
            Stage_Dummy stage = new Stage_Dummy();
            // As AppManager.Startup joins them: the view model first, then Init.
            ViewModel_Stage viewModel = new ViewModel_Stage(config, stage);
            List<string> changed = new List<string>();
            // Subscribing before Init catches every notification that the stage's changes raise.
            viewModel.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            stage.Init();
            Assert.True(stage.IsInitialized);

            stage.Enable(true);
            Assert.Equal(0, stage.QueryPosition());
            Assert.Equal(Tuple.Create(true, true), stage.QueryLimits());
            Assert.True(viewModel.ViewModel_IsEnabled);
            Assert.Equal(0, viewModel.ViewModel_Position);
            Assert.Equal(Tuple.Create(true, true), viewModel.ViewModel_Limits);
            Assert.Contains(nameof(ViewModel_Stage.ViewModel_Position), changed);

            // Disabling clears the homed flag and makes position and encoder queries return null,
            // on both the stage and the view model.
            stage.Enable(false);
            Assert.False(viewModel.ViewModel_IsHomed);
            Assert.Null(stage.QueryPosition());
            Assert.Null(viewModel.ViewModel_Position);
            Assert.Null(stage.QueryEncoder());
        }
    }
}
