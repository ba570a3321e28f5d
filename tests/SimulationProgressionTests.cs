/*
 * Runs one automated gameplay simulation focused on a chain of unlock skills and checks its
 * written report for a Silver-earning session, the Rusty Mines unlock and a session started there,
 * and an expedition with the Barbarian assigned and completed. The simulation reads
 * `focusedSkills` and `simulationCount` from its component, so both are set before any simulated
 * time passes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Utils.Coins;
using Utils.Skills;
using Xunit;

namespace Tests
{
    public class SimulationProgressionTests
    {
        [Fact]
        public void SimulationEarnsSilverInTheFirstRoomThenPlaysTheMinesAndSendsAnExpedition()
        {
            using var game = new Game(simulate: true);
            var simulation = Object.FindObjectOfType<GameplaySimulation>();
            simulation.focusedSkills = new List<SkillType> { SkillType.MoreSkeletons1, SkillType.UnlockPartySlot1, SkillType.UnlockHero_Barbarian,
                SkillType.UnlockCoin_Silver, SkillType.UnlockRoom_RustyMines, SkillType.UnlockExpeditions };
            simulation.simulationCount = 1;
            // The first 5 seconds let the simulation start before the balance is changed.
            game.Do("run 5");
            // The Bronze balance is raised to 1000 mid-run, giving the remaining 300 seconds coins
            // to spend on the focused skills.
            CoinType.Bronze.SetCoinBalance(1000);
            game.Do("run 300");

            // `Single` also asserts that exactly one report file was written.
            var report = File.ReadAllLines(Directory.GetFiles(Path.Combine(game.SaveFolder, "SimulationReports")).Single());
            // Report lines are table rows, so each check matches a row's label and one of its
            // cells by substring.
            Assert.Contains(report, l => l.Contains("| Ended #") && l.Contains("Silver:"));
            Assert.Contains(report, l => l.Contains("| Room       |") && l.Contains("| Unlocked | RustyMines"));
            Assert.Contains(report, l => l.Contains("| Started #") && l.Contains("Room=RustyMines"));
            Assert.Contains(report, l => l.Contains("| Expedition |") && l.Contains("| Hero Assigned | Barbarian"));
            Assert.Contains(report, l => l.Contains("| Completed |"));
            // Expeditions, the last focused skill, must have reached its maximum level.
            Assert.True(SkillType.UnlockExpeditions.IsMaxLevel());
        }
    }
}
