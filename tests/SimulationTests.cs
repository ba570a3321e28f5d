/*
 * Runs a short gameplay simulation that only focuses on one skill and checks the report it writes
 * to the save folder's SimulationReports directory: its title line, two ended sessions (the
 * tutorial and a second one) with a summary count that matches, a completed entry, the focused
 * skill at level 3 and the tutorial marked done.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Utils.Skills;
using Xunit;

namespace Tests
{
    public class SimulationTests
    {
        [Fact]
        public void ShortSimulationPlaysTheTutorialAndASecondSessionThenWritesItsReport()
        {
            using var game = new Game(simulate: true);
            var simulation = Object.FindObjectOfType<GameplaySimulation>();
            simulation.focusedSkills = new List<SkillType> { SkillType.MoreSkeletons1 };
            simulation.simulationCount = 1;
            game.Do("run 20");

            var reports = Path.Combine(game.SaveFolder, "SimulationReports");
            // `Single` fails unless exactly one report exists.
            var report = File.ReadAllLines(Directory.GetFiles(reports).Single());
            Assert.Equal("GAMEPLAY SIMULATION REPORT", report[0]);
            var ended = report.Count(l => l.Contains("| Ended #"));
            Assert.Equal(2, ended);
            // The summary line's session count must equal the number of "Ended #" rows counted
            // above.
            Assert.Contains($"Sessions: {ended}", report);
            Assert.Contains(report, l => l.Contains("| Completed |"));
            Assert.Equal(3, SkillType.MoreSkeletons1.GetSkillLevel());
            Assert.True(StateManager.PlayerData.isTutorialDone);
        }
    }
}
